using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GamepadLauncher.Views
{
    public partial class DelayConfigDialog : Window
    {
        /// <summary>
        /// Only set when OK parses the text; stays 0 after Cancel, so read it only when ShowDialog
        /// returned true.
        /// </summary>
        public int DelaySeconds { get; private set; }

        public DelayConfigDialog(int currentDelay)
        {
            InitializeComponent();
            DelayTextBox.Text = currentDelay.ToString();
        }

        private void DelayTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Each typed fragment must contain a digit, so minus signs and letters are rejected;
            // pasted text does not raise this event and is caught by the parse in OK instead.
            e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(e.Text, "[0-9]");
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Also fails for an empty box, a digit string beyond int range or a pasted negative
            // number, which keeps the dialog open with an error.
            if (int.TryParse(DelayTextBox.Text, out int delay) && delay >= 0)
            {
                DelaySeconds = delay;
                DialogResult = true;
            }
            else
            {
                MessageBox.Show("Please enter a valid number.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
