/*
 * Main window of a tray-resident launcher that runs a configured list of applications when a
 * gamepad button or the Launch button is pressed, then blocks further launches for 30 seconds. The
 * shared field remainingSeconds is the gate: both launch paths return early while it is above
 * zero, and StartCountdown and the timer tick move it back down to zero. Each edit to the app list
 * follows the same order: change configService.Config.Applications, call SaveConfig, then call
 * RefreshAppsList. Closing or minimizing only hides the window. The tray Quit item is the only
 * handler here that disposes the gamepad service and shuts the application down.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.Collections.Generic;
using System.IO;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Win32;
using System.Windows.Input;
using System.Linq;
using System.Windows.Controls;
using System.Security.Cryptography;
using GamepadLauncher.Services;
using GamepadLauncher.Models;
using GamepadLauncher.Views;
using System.Drawing;
using GamepadLauncher.Helpers;
using Newtonsoft.Json;

namespace GamepadLauncher
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The gamepad service raises status and button events. Both handlers marshal onto the
        /// Dispatcher before touching controls.
        /// </summary>
        private readonly GamepadService gamepadService;
        private readonly ConfigService configService;
        private readonly LaunchService launchService;
        /// <summary>
        /// Ticks once a second on the UI thread. Its Tick handler is attached once in
        /// InitializeCountdownTimer.
        /// </summary>
        private DispatcherTimer countdownTimer;
        /// <summary>
        /// Seconds left in the launch lockout. It starts at zero, so the first launch is allowed;
        /// any value above zero makes both launch paths return early.
        /// </summary>
        private int remainingSeconds;

        public MainWindow()
        {
            InitializeComponent();

            // configService is created first because LaunchService takes it. RefreshAppsList then
            // loads the config before StartMinimized is read below.
            configService = new ConfigService();
            gamepadService = new GamepadService();
            launchService = new LaunchService(configService);

            RefreshAppsList();

            // Handlers are attached before StartPolling, so no event that polling raises is
            // missed.
            gamepadService.GamepadStatusChanged += OnGamepadStatusChanged;
            gamepadService.ButtonPressed += OnGamepadButtonPressed;

            InitializeCountdownTimer();
            InitializeStartupSettings();

            // Hide() removes the window from the taskbar. The tray icon handlers bring it back.
            if (configService.Config.StartMinimized)
            {
                WindowState = WindowState.Minimized;
                Hide();
            }

            gamepadService.StartPolling();

            // Runs last, after the config is loaded and the checkboxes are initialised, so the
            // restored values overwrite the ones set above.
            CheckBackupRestoration();
        }

        private void InitializeCountdownTimer()
        {
            countdownTimer = new DispatcherTimer();
            countdownTimer.Interval = TimeSpan.FromSeconds(1);
            countdownTimer.Tick += CountdownTimer_Tick;
        }

        /// <summary>
        /// Each tick subtracts one and repaints. When the count reaches zero, the timer stops, the
        /// text is hidden and the button is enabled again. StartCountdown(30) therefore unlocks
        /// after 30 ticks, about 30 seconds.
        /// </summary>
        private void CountdownTimer_Tick(object sender, EventArgs e)
        {
            remainingSeconds--;
            UpdateCountdownDisplay();

            if (remainingSeconds <= 0)
            {
                countdownTimer.Stop();
                CountdownText.Visibility = Visibility.Collapsed;
                LaunchButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Shows the full value at once, before the first tick a second later. It also disables the
        /// Launch button for the length of the lockout.
        /// </summary>
        private void StartCountdown(int seconds)
        {
            remainingSeconds = seconds;
            UpdateCountdownDisplay();
            CountdownText.Visibility = Visibility.Visible;
            LaunchButton.IsEnabled = false;
            countdownTimer.Start();
        }

        /// <summary>
        /// Colour bands: 11 and above is green, 6 to 10 is orange, 5 and below is red. For example,
        /// 10 shows orange and 5 shows red.
        /// </summary>
        private void UpdateCountdownDisplay()
        {
            CountdownText.Text = $"Protection active : {remainingSeconds} seconds";

            if (remainingSeconds <= 5)
            {
                CountdownText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
            }
            else if (remainingSeconds <= 10)
            {
                CountdownText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Orange);
            }
            else
            {
                CountdownText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
            }
        }

        private void InitializeStartupSettings()
        {
            // Reads the current user's Run key. The checkbox reflects only whether the value
            // exists, not whether it points at this executable. If the key cannot be opened, rk is
            // null and the box is unchecked.
            using (var rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
            {
                var isEnabled = rk?.GetValue("KeyStartAppManager") != null;
                StartWithWindowsCheckBox.IsChecked = isEnabled;
            }

            StartMinimizedCheckBox.IsChecked = configService.Config.StartMinimized;
            EnableStartSoundCheckBox.IsChecked = configService.Config.EnableStartSound;
        }

        private void StartWithWindows_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // Checking the box writes the running executable's full path under the Run value.
            // Unchecking it deletes the value with throwOnMissingValue false, so deleting a value
            // that is not there is not an error. If the key is null, nothing happens.
            using (var rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
            {
                if (rk != null)
                {
                    if (StartWithWindowsCheckBox.IsChecked == true)
                    {
                        var exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                        rk.SetValue("KeyStartAppManager", exePath);
                    }
                    else
                    {
                        rk.DeleteValue("KeyStartAppManager", false);
                    }
                }
            }
        }

        private void StartMinimized_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (configService.Config != null)
            {
                // IsChecked == true maps an indeterminate (null) state to false. The setting is
                // saved to disk at once.
                configService.Config.StartMinimized = StartMinimizedCheckBox.IsChecked == true;
                configService.SaveConfig();
            }
        }

        private void EnableStartSound_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (configService.Config != null)
            {
                // Same pattern as StartMinimized: the flag is stored and saved immediately.
                configService.Config.EnableStartSound = EnableStartSoundCheckBox.IsChecked == true;
                configService.SaveConfig();
            }
        }

        private void RefreshAppsList()
        {
            // The config is reloaded through LoadConfig before the list is rebound, so the list
            // shows what ConfigService holds after loading.
            configService.LoadConfig();

            // Conserver la sélection actuelle
            int selectedIndex = AppsList.SelectedIndex;

            // Mettre à jour la liste
            AppsList.ItemsSource = null;
            // Setting ItemsSource to null first forces the ListBox to re-read items even when
            // Applications is the same collection instance.
            AppsList.ItemsSource = configService.Config.Applications;

            // Restaurer la sélection si valide
            if (selectedIndex >= 0 && selectedIndex < configService.Config.Applications.Count)
            {
                // The index is restored only if it still exists. For example, index 3 after a
                // removal that leaves 3 items is dropped and nothing is selected.
                AppsList.SelectedIndex = selectedIndex;
            }
        }

        private void OnGamepadStatusChanged(object sender, bool isConnected)
        {
            // Invoke (synchronous) is used because the event may arrive off the UI thread, and
            // Fill and Text must be set on the dispatcher.
            Dispatcher.Invoke(() =>
            {
                GamepadStatus.Fill = new System.Windows.Media.SolidColorBrush(
                    isConnected ? System.Windows.Media.Colors.Green : System.Windows.Media.Colors.Red);
                StatusText.Text = isConnected ? "Ignition Key Cysara connected" : "Ignition Key Cysara not detected";
            });
        }

        private async void OnGamepadButtonPressed(object sender, EventArgs e)
        {
            // The gate check runs on the UI thread, the same thread the timer decrements on. This
            // keeps the read consistent with the countdown and with LaunchButton_Click.
            await Dispatcher.InvokeAsync(async () =>
            {
                if (remainingSeconds > 0)
                    return;

                // Utiliser LaunchService pour lancer les applications
                await launchService.LaunchApplications();
                StartCountdown(30);
            });
        }

        private void AddAppButton_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Applications (*.exe)|*.exe|All files (*.*)|*.*"
            };

            if (openFileDialog.ShowDialog() == true)
            {
                var appPath = openFileDialog.FileName;
                // The display name is the file name without its extension, for example
                // "C:\Tools\foo.exe" becomes "foo". A new entry starts enabled with no delay.
                var appName = System.IO.Path.GetFileNameWithoutExtension(appPath);

                // Returns null if the icon cannot be extracted or saved, and the app is still
                // added.
                var iconPath = ExtractIconFromExe(appPath);

                var newApp = new LaunchableApp
                {
                    Name = appName,
                    Path = appPath,
                    DelaySeconds = 0,
                    IconPath = iconPath,
                    IsEnabled = true
                };

                configService.Config.Applications.Add(newApp);
                // The change is saved before the refresh, so the reload inside RefreshAppsList
                // includes the new entry.
                configService.SaveConfig();

                RefreshAppsList();
            }
        }

        private void EditAppButton_Click(object sender, RoutedEventArgs e)
        {
            // The row button's Tag carries the bound LaunchableApp. Any other sender or Tag is
            // ignored.
            if (sender is Button button && button.Tag is LaunchableApp app)
            {
                EditApplication(app);
            }
        }

        private void RemoveAppButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is LaunchableApp app)
            {
                if (MessageBox.Show($"Do you really want to remove the application {app.Name}?", 
                    "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // Removes by reference, so this is the same instance the row was bound to.
                    configService.Config.Applications.Remove(app);
                    configService.SaveConfig();
                    RefreshAppsList();
                }
            }
        }

        private void AppsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (AppsList.SelectedItem is LaunchableApp app)
            {
                EditApplication(app);
            }
        }

        private void EditApplication(LaunchableApp app)
        {
            // A modal dialog seeded with the current delay. Only an OK result changes the delay
            // and saves; Cancel leaves the app untouched.
            var delayDialog = new DelayConfigDialog(app.DelaySeconds);
            
            if (delayDialog.ShowDialog() == true)
            {
                app.DelaySeconds = delayDialog.DelaySeconds;
                configService.SaveConfig();
                RefreshAppsList();
            }
        }

        private string ExtractIconFromExe(string exePath)
        {
            try
            {
                // The icon is written as a file under the user's AppData folder, named after the
                // exe's base name. Two executables with the same base name share one file, and the
                // later one overwrites it.
                using var icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
                var iconPath = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "KeyStartAppManager",
                    "Icons",
                    $"{System.IO.Path.GetFileNameWithoutExtension(exePath)}.png"
                );

                // CreateDirectory does nothing if the folder already exists.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(iconPath));
                using (var bitmap = icon.ToBitmap())
                {
                    bitmap.Save(iconPath);
                }

                return iconPath;
            }
            catch
            {
                // Any failure, whether extraction, folder creation or saving, yields null instead
                // of an exception.
                return null;
            }
        }

        private async void LaunchButton_Click(object sender, RoutedEventArgs e)
        {
            // Same lockout gate as the gamepad path. After launching, a new 30-second countdown
            // starts.
            if (remainingSeconds > 0)
                return;

            // Utiliser LaunchService pour lancer les applications
            await launchService.LaunchApplications();
            StartCountdown(30);
        }

        private void WebsiteButton_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute = true lets the shell open the URL in the default browser rather
            // than treating it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://cysara.com") 
            { 
                UseShellExecute = true 
            });
        }

        // Gestionnaires d'événements pour le menu contextuel
        private void OpenMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Show() is needed first because the window may be hidden. Restoring to Normal and
            // calling Activate bring it to the front.
            Show();
            WindowState = WindowState.Normal;
            Activate();
        }

        private void TrayIcon_TrayLeftMouseDown(object sender, RoutedEventArgs e)
        {
            Show();
            WindowState = WindowState.Normal;
            Activate();
        }

        private async void LaunchMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Launches without checking remainingSeconds and without starting a countdown.
            await launchService.LaunchApplications();
        }

        private void QuitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The gamepad service is disposed before shutdown, so polling stops before the
            // application exits.
            gamepadService.Dispose();
            Application.Current.Shutdown();
        }

        protected override void OnStateChanged(EventArgs e)
        {
            // Minimizing hides the window, so it lives only in the tray until it is restored.
            if (WindowState == WindowState.Minimized)
                Hide();

            base.OnStateChanged(e);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling turns every close request into a hide. Exiting goes through
            // QuitMenuItem_Click.
            e.Cancel = true;
            Hide();
            base.OnClosing(e);
        }

        private void AppEnabled_CheckedChanged(object sender, RoutedEventArgs e)
        {
            // Only saves the whole config. The matched app is not read, so the checkbox value must
            // already be on the object when this runs.
            if (sender is CheckBox checkBox && checkBox.DataContext is LaunchableApp app)
            {
                configService.SaveConfig();
            }
        }

        private void btnOpenConfig_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The path is built here from AppData, the GamepadLauncher folder and config.json,
                // independently of ConfigService.
                string configPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "GamepadLauncher",
                    "config.json");

                if (File.Exists(configPath))
                {
                    // Opens the file in Notepad only if it exists; otherwise a warning is shown.
                    System.Diagnostics.Process.Start("notepad.exe", configPath);
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show(
                        "Config file not found.",
                        "File Not Found",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Error opening config file: " + ex.Message,
                    "Error",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        private void btnCopyEmail_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies whatever the email text box currently shows. Clipboard failures are
                // reported in a message box.
                System.Windows.Clipboard.SetText(txtContactEmail.Text);
                System.Windows.Forms.MessageBox.Show(
                    $"Email address {txtContactEmail.Text} copied to clipboard.",
                    "Email Copied",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Error copying email address: " + ex.Message,
                    "Error",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        private void btnShowBackups_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Owner is set so the modal backup window stays above and centres on this window.
                var backupWindow = new BackupWindow(configService);
                backupWindow.Owner = this;
                backupWindow.ShowDialog();
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show($"Error showing backups: {ex.Message}", "Backup Error", 
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// The settings check boxes are looked up by their XAML names, and each update is guarded.
        /// </summary>
        private void ApplyRestoredConfiguration()
        {
            try
            {
                // Application des paramètres de démarrage
                var cbStartWithWindows = this.FindName("StartWithWindowsCheckBox") as CheckBox;
                var cbStartMinimized = this.FindName("StartMinimizedCheckBox") as CheckBox;
                var cbEnableStartSound = this.FindName("EnableStartSoundCheckBox") as CheckBox;
                
                // Each box is updated only if FindName found it, so a missing control is skipped
                // rather than throwing.
                if (cbStartWithWindows != null)
                    cbStartWithWindows.IsChecked = configService.Config.StartWithWindows;
                    
                if (cbStartMinimized != null)
                    cbStartMinimized.IsChecked = configService.Config.StartMinimized;
                    
                if (cbEnableStartSound != null)
                    cbEnableStartSound.IsChecked = configService.Config.EnableStartSound;
                
                // Application des applications au démarrage
                if (configService.Config.LaunchableApps != null)
                {
                    launchService.UpdateLaunchableApps(configService.Config.LaunchableApps); 
                }
                
                // Sauvegarde immédiate des modifications
                configService.SaveConfig();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    $"Could not fully apply the restored configuration: {ex.Message}",
                    "Configuration Application Error",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Acts only when ConfigService reports a restore. It shows a warning, then reapplies the
        /// settings to the UI.
        /// </summary>
        private void CheckBackupRestoration()
        {
            if (configService.WasBackupRestored)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Your configuration was restored from a backup due to a loading issue.",
                    "Configuration Restored",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                
                // Apply settings from the restored configuration
                ApplyRestoredConfiguration();
            }
        }

        // Méthodes pour la gestion des délais
        private void IncreaseDelay_Click(object sender, RoutedEventArgs e)
        {
            // Walks up from the button to the nearest StackPanel, takes its first TextBox
            // descendant and uses the panel's DataContext as the app. If any step fails, the
            // handler returns silently. The change is not saved here.
            var button = sender as Button;
            if (button == null) return;

            var parentPanel = UIHelper.FindParent<StackPanel>(button);
            if (parentPanel == null) return;

            var delayValueTextBox = UIHelper.FindChild<TextBox>(parentPanel);
            if (delayValueTextBox == null) return;

            var app = parentPanel.DataContext as LaunchableApp;
            if (app == null) return;

            // Incrémente la valeur
            app.DelaySeconds++;
            delayValueTextBox.Text = app.DelaySeconds.ToString();
        }

        private void DecreaseDelay_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null) return;

            var parentPanel = UIHelper.FindParent<StackPanel>(button);
            if (parentPanel == null) return;

            var delayValueTextBox = UIHelper.FindChild<TextBox>(parentPanel);
            if (delayValueTextBox == null) return;

            var app = parentPanel.DataContext as LaunchableApp;
            if (app == null) return;

            // Décrémente la valeur mais pas en dessous de 0
            if (app.DelaySeconds > 0)
            {
                app.DelaySeconds--;
                delayValueTextBox.Text = app.DelaySeconds.ToString();
            }
        }

        private void txtDelay_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Keeps DelaySeconds in step with typed text, and the value is never negative. "7"
            // gives 7, "-3" gives 0 and resets the text, and "abc" or an empty box gives 0.
            var textBox = sender as TextBox;
            if (textBox == null) return;

            // Trouve le LaunchableApp parent pour mettre à jour sa propriété
            var parentPanel = UIHelper.FindParent<StackPanel>(textBox);
            if (parentPanel == null) return;

            var app = parentPanel.DataContext as LaunchableApp;
            if (app == null) return;

            // Met à jour la valeur dans l'objet métier
            if (int.TryParse(textBox.Text, out int newValue))
            {
                app.DelaySeconds = Math.Max(0, newValue); // Empêche les valeurs négatives
                
                // Force l'affichage à 0 si la valeur saisie est négative
                if (newValue < 0)
                    textBox.Text = "0";
            }
            else
            {
                // Si le texte n'est pas un nombre valide, remet à 0
                textBox.Text = "0";
                app.DelaySeconds = 0;
            }
        }
    }
}
