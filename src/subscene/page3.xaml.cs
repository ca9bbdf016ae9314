/*
 * Code-behind for a view that only loads the content defined in its XAML.
 */
using TalleRel.UC;
using System.Windows;
using System.Windows.Controls;
using 卡轨式温湿度上位机;

namespace TalleRel.SubScene
{
    /// <summary>
    /// 页面3.xaml 的交互逻辑
    /// </summary>
    public partial class Page3 : UserControl
    {
        public Page3()
        {
            InitializeComponent();
        }

        

    }
}
