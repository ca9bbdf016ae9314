/*
 * A read-only indicator showing a label and a green image for on or a white image for off.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using 卡轨式温湿度上位机;

namespace TalleRel.UC
{
    /// <summary>
    /// UCSwitchIn.xaml 的交互逻辑
    /// </summary>
    public partial class UCSwitchIn : UserControl
    {
        public UCSwitchIn()
        {
            InitializeComponent();
        }
        public void SetLabel(string lb)
        {
            LB.Content = lb;
        }
        public void SetStatus(bool IsOn)
        {
            if (IsOn)
            {
                // Builds a new BitmapImage each call from Common.resourcePath plus a relative
                // path, which must form an absolute URI.
                img.Source = new BitmapImage(new Uri(Common.resourcePath + "imgs/switch/switch_green.png"));

            }
            else
            {
                img.Source = new BitmapImage(new Uri(Common.resourcePath + "imgs/switch/switch_white.png"));
            }
        }
    }
}
