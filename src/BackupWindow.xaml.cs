/*
 * Shows the saved configuration backups that ConfigService reports and lets the user restore,
 * rename or delete the selected one. Each action works on the FileInfo held in the list and hands
 * its full path to ConfigService. Rename and delete then rebuild the list from disk so it matches
 * the backup folder, while restore leaves the list untouched because ConfigService handles
 * everything after that.
 */
using System.IO;
using System.Linq;
using System.Windows;
using GamepadLauncher.Services;

namespace GamepadLauncher
{
    public partial class BackupWindow : Window
    {
        private readonly ConfigService configService;

        /// <summary>
        /// The list is filled here in the constructor, so the ConfigService passed in must already
        /// be ready to list backups.
        /// </summary>
        public BackupWindow(ConfigService configService)
        {
            InitializeComponent();
            this.configService = configService;
            LoadBackups();
        }

        /// <summary>
        /// GetBackupFiles gives full paths, newest first; the list shows their file names.
        /// </summary>
        private void LoadBackups()
        {
            BackupsList.ItemsSource = configService.GetBackupFiles().Select(f => new FileInfo(f)).ToList();
        }

        private void Restore_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected the click does nothing, and the same holds for rename and
            // delete.
            if (BackupsList.SelectedItem is FileInfo backup)
            {
                // ConfigService shows every message and restarts the program on success.
                configService.RestoreFromBackupFile(backup.FullName);
            }
        }

        private void Rename_Click(object sender, RoutedEventArgs e)
        {
            if (BackupsList.SelectedItem is FileInfo backup)
            {
                // The dialog starts from the current file name, and setting Owner keeps it above
                // this window.
                var dialog = new RenameBackupDialog(backup.Name) { Owner = this };
                if (dialog.ShowDialog() == true)
                {
                    configService.RenameBackup(backup.FullName, dialog.NewFileName);
                    LoadBackups();
                }
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (BackupsList.SelectedItem is FileInfo backup)
            {
                // No confirmation is asked before the backup is deleted.
                configService.DeleteBackup(backup.FullName);
                LoadBackups();
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
