/*
 * A tile in the main window that, when its image is clicked, swaps the window's main grid content
 * for one of four module pages chosen by the tile's label text. Pages are created on first use and
 * cached in fields of the owning MainWindow, so every tile shares them and a revisited page keeps
 * its state. Hovering changes the image stretch as a visual cue.
 */
namespace TalleRel.UC
{
    using TalleRel.SubScene2;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using 卡轨式温湿度上位机;

    public partial class MainItem : UserControl
    {
        /// <summary>
        /// Owning window; supplies MainGrid and the shared page cache fields.
        /// </summary>
        MainWindow _MW;
        public MainItem(MainWindow mW)
        {
            InitializeComponent();
            _MW = mW;
        }
        private void image_MouseEnter(object sender, MouseEventArgs e)
        {
            // Fill stretches the image to the control's bounds, ignoring its aspect ratio; Uniform
            // on leave restores it.
            image.Stretch = Stretch.Fill;
        }

        private void image_MouseLeave(object sender, MouseEventArgs e)
        {
            image.Stretch = Stretch.Uniform;
        }

        private void image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The grid is cleared before the label is matched, so a label matching none of the
            // four texts leaves the grid empty.
            _MW.MainGrid.Children.Clear();
            // Matching is by exact label text, so the label set in XAML must equal one of these
            // four strings.
            if (label1.Content.ToString() == "温湿度采集模块")
            {
                // The page is created only once and then reused from the window field.
                if (_MW._page21 == null)
                {
                    _MW._page21 = new SubScene2.TandH();
                }
                _MW.MainGrid.Children.Add(_MW._page21);
                // Stretch makes the page fill the grid cell.
                _MW._page21.HorizontalAlignment = HorizontalAlignment.Stretch;
                _MW._page21.VerticalAlignment = VerticalAlignment.Stretch;
            }
            else if (label1.Content.ToString() == "PT100、K型采集模块")
            {
                if (_MW._page22 == null)
                {
                    _MW._page22 = new SubScene2.Temperature();
                }
                _MW.MainGrid.Children.Add(_MW._page22);
                _MW._page22.HorizontalAlignment = HorizontalAlignment.Stretch;
                _MW._page22.VerticalAlignment = VerticalAlignment.Stretch;
            }
            else if (label1.Content.ToString() == "开关量输入输出模块")
            {
                if (_MW._page23 == null)
                {
                    _MW._page23 = new SubScene2.Switch();
                }
                _MW.MainGrid.Children.Add(_MW._page23);
                _MW._page23.HorizontalAlignment = HorizontalAlignment.Stretch;
                _MW._page23.VerticalAlignment = VerticalAlignment.Stretch;
            }
            else if (label1.Content.ToString() == "模拟量输入输出模块")
            {
                if (_MW._page24 == null)
                {
                    _MW._page24 = new SubScene2.AIAO();
                }
                _MW.MainGrid.Children.Add(_MW._page24);
                _MW._page24.HorizontalAlignment = HorizontalAlignment.Stretch;
                _MW._page24.VerticalAlignment = VerticalAlignment.Stretch;
            }
        }
    }
}
