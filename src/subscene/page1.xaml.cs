/*
 * Fills a panel with six fixed tiles and filters them by a search text. Each tile is a MainItem
 * built with the main window. The filter can first swap the typed term for a mapped value from the
 * shared Common.json lookup. It then matches the term against each tile's Name and its label text,
 * so either string can find a tile.
 */
using TalleRel.UC;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using 卡轨式温湿度上位机;

namespace TalleRel.SubScene
{
    /// <summary>
    /// 页面1.xaml 的交互逻辑
    /// </summary>
    public partial class Page1 : UserControl
    {
        /// <summary>
        /// Passed to every tile created in the constructor; the page itself uses it nowhere else.
        /// </summary>
        MainWindow _MW;
        public Page1(MainWindow mW)
        {
            InitializeComponent();
            _MW = mW;
            // Every tile is 205 wide by 225 high and loads its picture from Common.resourcePath
            // plus a relative path under imgs/items.
            MainItem mainItem1 = new MainItem(_MW);
            mainItem1.Height = 225;
            mainItem1.Width = 205;
            mainItem1.Name = "温湿度采集模块";
            mainItem1.label1.Content = "温湿度采集模块";
            mainItem1.image.Source = new BitmapImage(new Uri(Common.resourcePath + "imgs/items/图片1.png"));
            MainPanel.Children.Add(mainItem1);
            MainItem mainItem2 = new MainItem(_MW);
            mainItem2.Height = 225;
            mainItem2.Width = 205;
            // This tile's Name and label text are not the same string, which is why the search
            // tests both.
            mainItem2.Name = "PT100K型采集模块";
            mainItem2.label1.Content = "PT100、K型采集模块";
            mainItem2.image.Source = new BitmapImage(new Uri(Common.resourcePath + "imgs/items/图片2.png"));
            MainPanel.Children.Add(mainItem2);
            MainItem mainItem3= new MainItem(_MW);
            mainItem3.Height = 225;
            mainItem3.Width = 205;
            mainItem3.Name = "开关量输入输出模块";
            mainItem3.label1.Content = "开关量输入输出模块";
            mainItem3.image.Source = new BitmapImage(new Uri(Common.resourcePath + "imgs/items/图片3.png"));
            MainPanel.Children.Add(mainItem3);
            // The tile with image 5 is added before the one with image 4, so the panel shows the
            // images in the order 1, 2, 3, 5, 4, 6.
            MainItem mainItem5 = new MainItem(_MW);
            mainItem5.Height = 225;
            mainItem5.Width = 205;
            mainItem5.Name = "模拟量输入输出模块";
            mainItem5.label1.Content = "模拟量输入输出模块";
            mainItem5.image.Source = new BitmapImage(new Uri(Common.resourcePath + "imgs/items/图片5.png"));
            MainPanel.Children.Add(mainItem5);
            MainItem mainItem4 = new MainItem(_MW);
            mainItem4.Height = 225;
            mainItem4.Width = 205;
            mainItem4.Name = "称重采集模块";
            mainItem4.label1.Content = "称重采集模块";
            mainItem4.image.Source = new BitmapImage(new Uri(Common.resourcePath + "imgs/items/图片4.png"));
            MainPanel.Children.Add(mainItem4);
            MainItem mainItem6= new MainItem(_MW);
            mainItem6.Height = 225;
            mainItem6.Width = 205;
            mainItem6.Name = "PT100K型采集模块盛瑟";
            mainItem6.label1.Content = "PT100K型采集模块盛瑟";
            mainItem6.image.Source = new BitmapImage(new Uri(Common.resourcePath + "imgs/items/图片6.png"));
            MainPanel.Children.Add(mainItem6);
        }

      

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
           
        }

        /// <summary>
        /// Filters the tiles by the trimmed text box contents, collapsing those that do not match
        /// so the panel's layout closes the gaps.
        /// </summary>
        private void Border_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            string searchTxt = textBox.Text.Trim();
            // A non-empty term that is a key in Common.json is replaced by its mapped value before
            // matching. When the lookup is null or lacks the key, the typed text is used as is.
            if (searchTxt != "" && Common.json != null && Common.json.ContainsKey(searchTxt))
            {
                searchTxt = Common.json[searchTxt].ToString();
            }
            for (int i = 0; i < MainPanel.Children.Count; i++)
            {
                // Matching is a case-sensitive substring test. An empty term is contained in every
                // string, so searching with a blank box makes all tiles visible again.
                if ((MainPanel.Children[i] as MainItem).Name.Contains(searchTxt) || (MainPanel.Children[i] as MainItem).label1.Content.ToString().Contains(searchTxt))
                {
                    (MainPanel.Children[i] as MainItem).Visibility = Visibility.Visible;
                }
                else
                {
                    (MainPanel.Children[i] as MainItem).Visibility = Visibility.Collapsed;
                }
            }

        }
    }
}
