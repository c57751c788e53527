/*
 * Keeps the password-length box to digits and at most two characters. Typed text is refused unless
 * every character is a digit. Pasted text is stripped to its digits and cut so the box stays
 * within two characters, then put back into the paste as plain Unicode text. A paste with no
 * string data, or with no digits left, is cancelled.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BankingBrowser.ViewModel.ViewModels;

namespace BankingBrowser.View.Views
{
    public partial class PasswordGeneratorView : System.Windows.Controls.UserControl
    {
        public PasswordGeneratorView()
        {
            InitializeComponent();
        }

        private void LengthBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled drops the whole typed chunk when any character in it is not a digit.
            e.Handled = !e.Text.All(char.IsDigit);
        }

        private void LengthBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string pastedText = (string)e.DataObject.GetData(typeof(string));
                string digitsOnly = new string(pastedText?.Where(char.IsDigit).ToArray() ?? new char[0]);

                if (string.IsNullOrEmpty(digitsOnly))
                {
                    e.CancelCommand();
                    return;
                }

                var textBox = (TextBox)sender;
                string existingText = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength);
                string combined = existingText.Insert(textBox.SelectionStart, digitsOnly);

                // Worked case: the box holds "5" with no selection and "123" is pasted, so
                // combined is "1235" and the digits are cut to 2 - 1 = 1 character, "1". With "12"
                // in the box the cut leaves nothing and the paste is cancelled below.
                if (combined.Length > 2)
                {
                    digitsOnly = digitsOnly.Substring(0, 2 - existingText.Length);
                }

                if (string.IsNullOrEmpty(digitsOnly))
                {
                    e.CancelCommand();
                    return;
                }

                var dataObject = new DataObject(DataFormats.UnicodeText, digitsOnly);
                e.DataObject = dataObject;
            }
            else
            {
                e.CancelCommand();
            }
        }
    }
}
