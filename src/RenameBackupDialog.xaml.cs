/*
 * Modal prompt for a backup's new file name. Both boxes start with the current name. OK trims the
 * input, rejects an empty name, appends ".json" when missing, then sets NewFileName and closes
 * with DialogResult true. Cancel closes with false.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace GamepadLauncher
{
    public partial class RenameBackupDialog : Window
    {
        public string NewFileName { get; private set; }

        public RenameBackupDialog(string currentFileName)
        {
            InitializeComponent();
            txtCurrentName.Text = currentFileName;
            txtNewName.Text = currentFileName;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            string newName = txtNewName.Text.Trim();
            
            // Validate filename
            if (string.IsNullOrEmpty(newName))
            {
                MessageBox.Show("Please enter a new filename.", "Invalid Filename", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            
            // Ensure the filename has .json extension
            if (!newName.EndsWith(".json"))
            {
                newName += ".json";
            }
            
            NewFileName = newName;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
