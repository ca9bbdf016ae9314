/*
 * Code-behind for a view whose content comes entirely from its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace TalleRel.SubScene
{
    /// <summary>
    /// 页面2.xaml 的交互逻辑
    /// </summary>
    public partial class Page2 : UserControl
    {
        public Page2()
        {
            InitializeComponent();
        }
    }
}
