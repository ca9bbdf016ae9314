/*
 * Wraps a slider with a text box that shows the value followed by a unit suffix, plus two mouse
 * handlers that raise read and set callbacks with the control itself. Init sets the title, range
 * and unit; GetTextBox strips the unit back off.
 */
namespace TalleRel.UC
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    /// <summary>
    /// Slider.xaml 的交互逻辑
    /// </summary>
    public partial class Slider : UserControl
    {
        public Slider()
        {
            InitializeComponent();
            textBox.Text = "";
        }
        public void Init(string title,int min,int max,string dw)
        {
            // A blank title leaves the label as it is and resets the value and text instead.
            if (title.Trim() != "")
            {
                名称.Content = title;
            }
            else
            {
                slider.Value = 0;
                textBox.Text = "";
            }

            slider.Minimum = min;
            slider.Maximum = max;
            // The unit is stored last, so text written by value changes during Init still uses the
            // previous unit.
            DW = dw;
        }
        private string DW = "";
        private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Value 23.46 with unit "%" shows "23.5 %".
            this.textBox.Text = slider.Value.ToString("0.0") + " " + DW;
        }
        public void SetTextBox(string msg)
        {
            textBox.Text = msg + " " + DW;
        }
        public string GetTextBox()
        {
            string text = textBox.Text;
            // Keeps the part before the first space, so "23.5 %" gives "23.5"; empty or
            // non-numeric text yields "0".
            text = text.Trim().Split(' ')[0];
            try
            {
                Convert.ToDecimal(text);
            }
            catch
            {
                return "0";
            }
            return text;
        }
        public void UpdateTips(string msg)
        {
            提示.Content = msg;
        }

        public ReadUp onReadUp;
        public SetUp onSetUp;
        public delegate void ReadUp(Slider slider);
        public delegate void SetUp(Slider slider);
        /// <summary>
        /// Passing this lets one handler serve several sliders.
        /// </summary>
        private void readup(object sender, MouseButtonEventArgs e)
        {
            if (onReadUp != null)
            {
                onReadUp(this);
            }
        }

        private void setup(object sender, MouseButtonEventArgs e)
        {
            if (onSetUp != null)
            {
                onSetUp(this);
            }
        }
    }
}
