/*
 * An integer input kept within 1 to 1000, with two clickable borders acting as increment and
 * decrement buttons and GetNum reading the value. Every text change is normalized in place, so the
 * box never holds out-of-range or non-numeric text for long.
 */
namespace TalleRel.UC
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    /// <summary>
    /// NumericUpDown.xaml 的交互逻辑
    /// </summary>
    public partial class NumericUpDown : UserControl
    {
        public NumericUpDown()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Returns 1, the minimum, when the text is not a valid Int32.
        /// </summary>
        public int GetNum()
        {
            try
            {
                return Convert.ToInt32(textbox1.Text);
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// Examples: "1500" becomes "1000", "0" becomes "1", and "abc", empty text or a value too
        /// large for Int32 becomes "1".
        /// </summary>
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                int val = Convert.ToInt32(textbox1.Text);
                if (val < 1)
                {
                    textbox1.Text = "1";
                }
                else if(val > 1000)
                {
                    textbox1.Text = "1000";
                }
                else
                {
                    // Writing the parsed value back normalizes the text, e.g. "007" becomes "7".
                    textbox1.Text = val.ToString();
                }
            }
            catch
            {
                textbox1.Text = "1";
            }
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                int val = Convert.ToInt32(textbox1.Text);
                // Increment caps at 1000, so 999 or 1000 both give 1000.
                if (val + 1 >= 1000)
                {
                    textbox1.Text = "1000";
                }
                else
                {
                    textbox1.Text = (val + 1).ToString();
                }
            }
            catch
            {
                textbox1.Text = "1";
            }
        }

        private void Border_MouseLeftButtonDown_1(object sender, MouseButtonEventArgs e)
        {
            try
            {
                int val = Convert.ToInt32(textbox1.Text);
                // Decrement floors at 1, so 2 or 1 both give 1.
                if (val - 1 <= 1)
                {
                    textbox1.Text = "1";
                }
                else
                {
                    textbox1.Text = (val - 1).ToString();
                }
            }
            catch
            {
                textbox1.Text = "1";
            }
        }
    }
}
