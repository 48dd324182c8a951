/*
 * A radio button with two extra string dependency properties, Hint and Hint2, so templates, styles
 * and bindings can attach up to two more text values to each option.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lantero.Mobile.WindowsPhone.Control
{
    public class DPRadioButton : RadioButton
    {
        public string Hint
        {
            get { return (string)GetValue(HintProperty); }
            set { SetValue(HintProperty, value); }
        }

        /// <summary>
        /// Registered with null metadata, so both hints default to null until set.
        /// </summary>
        public static readonly DependencyProperty HintProperty =
            DependencyProperty.Register("Hint", typeof(string), typeof(DPRadioButton), null);

        public string Hint2
        {
            get { return (string)GetValue(Hint2Property); }
            set { SetValue(Hint2Property, value); }
        }

        public static readonly DependencyProperty Hint2Property =
            DependencyProperty.Register("Hint2", typeof(string), typeof(DPRadioButton), null);

        public DPRadioButton()
        {
        }
    }
}
