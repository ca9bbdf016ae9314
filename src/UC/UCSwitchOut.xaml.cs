/*
 * A clickable output switch whose SetStatus stores the state in IsBo and shows an on or off image.
 * A click does not change the state itself; it reports the current state to uCSwitchOutClick, and
 * the receiver is expected to call SetStatus to show any change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using 卡轨式温湿度上位机;

namespace TalleRel.UC
{
    /// <summary>
    /// UCSwitchOut.xaml 的交互逻辑
    /// </summary>
    public partial class UCSwitchOut : UserControl
    {
        /// <summary>
        /// Last state passed to SetStatus; false until the first call.
        /// </summary>
        public bool IsBo = false;
        public UCSwitchOut()
        {
            InitializeComponent();
        }
        public void SetLabel(string lb)
        {
            LB.Content = lb;
        }
        public void SetStatus(bool IsOn)
        {
            IsBo = IsOn;
            if (IsOn)
            {
                img.Source = new BitmapImage(new Uri(Common.resourcePath + "imgs/switch/switch_on.png"));

            }
            else
            {
                img.Source = new BitmapImage(new Uri(Common.resourcePath + "imgs/switch/switch_off.png"));
            }
        }
        public delegate void UCSwitchOutClick(UCSwitchOut uc, bool IsOn);
        public UCSwitchOutClick uCSwitchOutClick;
        private void img_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (uCSwitchOutClick != null)
            {
                // Passes the state held before the click, not a toggled one.
                uCSwitchOutClick(this, IsBo);
            }
        }
    }
}
