using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Forms;
using GamepadLauncher.Models;
using Newtonsoft.Json;
using MessageBox = System.Windows.Forms.MessageBox;
using Application = System.Windows.Application;

namespace GamepadLauncher.Services
{
    public class ConfigService
    {
        /// <summary>
        /// Once the pattern-matched backups exceed this count, the oldest by creation time are
        /// deleted on the next startup backup.
        /// </summary>
        private const int MAX_BACKUP_FILES = 30; // Maximum files kept
        private readonly string configPath;
        private readonly string configBackupDirectory;
        public AppConfig? Config { get; private set; }
        public bool WasBackupRestored { get; private set; } = false;
        /// <summary>
        /// Order matters: LoadConfig may write a default config.json, and the startup backup then
        /// copies whatever file is on disk.
        /// </summary>
        public ConfigService()
        {
            // Build relative to the ApplicationData subfolder
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            configPath = Path.Combine(appData, "GamepadLauncher", "config.json");
            configBackupDirectory = Path.Combine(appData, "GamepadLauncher", "Backups");
            
            // Create backup folder if it doesn't exist
            Directory.CreateDirectory(configBackupDirectory);
            
            // LoadConfig already does validation
            LoadConfig();
            
            // Create a backup only at launch, after successful validation
            CreateConfigBackup(isStartup: true);
        }

        // Calculate the SHA256 hash of a file
        private string CalculateFileHash(string filePath)
        {
            if (!File.Exists(filePath)) return string.Empty;

            using (var sha256 = SHA256.Create())
            using (var stream = File.OpenRead(filePath))
            {
                // Produces 64 lowercase hex characters, e.g. "A1-B2-..." becomes "a1b2..."; an
                // absent file gives an empty string instead.
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        // Manage backup files according to retention rules
        private void ManageBackupFiles()
        {
            try 
            {
                // List all backup files sorted by ascending creation date
                var backupFiles = Directory.GetFiles(configBackupDirectory, "config_backup_*.json")
                    .Select(f => new FileInfo(f))
                    .OrderBy(f => f.CreationTime)
                    .ToList();

                // Remove old files beyond the limit
                while (backupFiles.Count > MAX_BACKUP_FILES)
                {
                    try 
                    {
                        // Index 0 is always the oldest remaining file, so deletion and list
                        // removal must stay in step.
                        File.Delete(backupFiles[0].FullName);
                        backupFiles.RemoveAt(0);
                    }
                    catch 
                    {
                        // Silent error, skip this file
                        break;
                    }
                }
            }
            catch 
            {
                // Silent error management
            }
        }

        // Manage configuration backups only at launch
        public void CreateConfigBackup(bool isStartup = false)
        {
            try 
            {
                // No config file means nothing to back up; non-startup calls are no-ops too.
                if (!File.Exists(configPath)) return;

                // Create a backup only if isStartup is true
                // This avoids accumulating too many backup files
                if (!isStartup)
                {
                    return;
                }

                // Create a timestamped backup
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // Second-resolution timestamps: two startups within one second overwrite the same
                // backup because Copy is told to overwrite.
                string backupPath = Path.Combine(
                    configBackupDirectory, 
                    $"config_backup_{timestamp}.json"
                );

                // Simply copy the current configuration without any validation
                // This ensures that all configuration entries are preserved
                File.Copy(configPath, backupPath, true);
                ManageBackupFiles();
            }
            catch 
            {
                // Silent error management
            }
        }
        
        /// <summary>
        /// Either side null counts as different. Apps and mappings are compared by position, so the
        /// same entries in another order compare unequal; only GamepadId is compared for mappings.
        /// </summary>
        private bool AreConfigurationsEqual(AppConfig? config1, AppConfig? config2)
        {
            if (config1 == null || config2 == null) return false;
            
            // Compare basic settings
            if (config1.StartWithWindows != config2.StartWithWindows ||
                config1.StartMinimized != config2.StartMinimized ||
                config1.EnableStartSound != config2.EnableStartSound)
            {
                return false;
            }
            
            // Compare LaunchableApps
            if (config1.LaunchableApps.Count != config2.LaunchableApps.Count)
                return false;
            
            for (int i = 0; i < config1.LaunchableApps.Count; i++)
            {
                var app1 = config1.LaunchableApps[i];
                var app2 = config2.LaunchableApps[i];
                
                if (app1.Name != app2.Name ||
                    app1.Path != app2.Path ||
                    app1.DelaySeconds != app2.DelaySeconds ||
                    app1.IsEnabled != app2.IsEnabled)
                {
                    return false;
                }
            }
            
            // Compare GamepadMappings
            if (config1.GamepadMappings.Count != config2.GamepadMappings.Count)
                return false;
            
            for (int i = 0; i < config1.GamepadMappings.Count; i++)
            {
                var mapping1 = config1.GamepadMappings[i];
                var mapping2 = config2.GamepadMappings[i];
                
                if (mapping1.GamepadId != mapping2.GamepadId)
                    return false;
            }
            
            return true;
        }

        /// <summary>
        /// Every path leaves Config non-null: a missing or blank file falls back to defaults, which
        /// are also written over config.json; unparsable or invalid JSON is restored from the
        /// newest backup that parses, else from defaults.
        /// </summary>
        public void LoadConfig()
        {
            try
            {
                // no file, create default configuration
                if (!File.Exists(configPath))
                {
                    CreateDefaultConfiguration();
                    return;
                }
                
                var json = File.ReadAllText(configPath);
                
                // Check for empty file
                if (string.IsNullOrWhiteSpace(json))
                {
                    CreateDefaultConfiguration();
                    return;
                }
                
                try
                {
                    // JSON "null" deserializes to null, which IsValidConfig rejects.
                    Config = JsonConvert.DeserializeObject<AppConfig>(json);
                    
                    // Check for corrupted or null configuration
                    if (!IsValidConfig(Config))
                    {
                        RestoreFromBackup();
                    }
                }
                catch (JsonException)
                {
                    RestoreFromBackup();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Error loading configuration: {ex.Message}", "Configuration Error", MessageBoxButton.OK, MessageBoxImage.Error);
                CreateDefaultConfiguration();
            }
        }
        
        // Create configuration defaults
        private void CreateDefaultConfiguration()
        {
            Config = new AppConfig
            {
                LaunchableApps = new List<LaunchableApp>(),
                GamepadMappings = new List<GamepadMapping>(),
                StartWithWindows = true,
                StartMinimized = true,
                EnableStartSound = true
            };
            
            // Save the default configuration
            SaveConfig();
        }
        
        // validate the configuration
        private bool IsValidConfig(AppConfig? config)
        {
            // Besides checking null, this fills in missing collections on the object it is given,
            // so a successful call mutates the config.
            if (config == null) return false;
            
            // Ensure the collections are initialized
            if (config.LaunchableApps == null)
                config.LaunchableApps = new List<LaunchableApp>();
            
            if (config.GamepadMappings == null)
                config.GamepadMappings = new List<GamepadMapping>();
                
            // Applications is separate from LaunchableApps; the launch sequence reads
            // Applications.
            if (config.Applications == null)
                config.Applications = new System.Collections.ObjectModel.ObservableCollection<LaunchableApp>();
                
            return true;
        }
        
        /// <summary>
        /// Tries backups newest first and takes the first that parses and is non-null; any that
        /// fail to read or parse are skipped.
        /// </summary>
        private void RestoreFromBackup()
        {
            try 
            {
                // Get a list of all backup files, sorted from newest to oldest
                var backupFiles = Directory.GetFiles(configBackupDirectory, "config_backup_*.json")
                    .Select(f => new FileInfo(f))
                    .OrderByDescending(f => f.CreationTime)
                    .ToList();

                foreach (var backupFile in backupFiles)
                {
                    try 
                    {
                        // Attempt to read and validate backup
                        var backupJson = File.ReadAllText(backupFile.FullName);
                        var backupConfig = JsonConvert.DeserializeObject<AppConfig>(backupJson);

                        // Check if the backup is valid
                        if (IsValidConfig(backupConfig))
                        {
                            // Copy the valid backup to the configuration file
                            File.Copy(backupFile.FullName, configPath, true);
                            
                            // Reload the configuration
                            Config = backupConfig;
                            // Set just before RestartApplication, which starts a new process that
                            // will not see this flag.
                            WasBackupRestored = true;
                            
                            // Automatically restart the application
                            RestartApplication();
                            
                            return;
                        }
                    }
                    catch 
                    {
                        // Continue to next backup in case of error
                        continue;
                    }
                }

                // if no valid backup, create default configuration
                CreateDefaultConfig();
            }
            catch 
            {
                // Last resort: create default configuration
                CreateDefaultConfig();
            }
        }

        /// <summary>
        /// Builds the same defaults as CreateDefaultConfiguration except Applications is left
        /// unset.
        /// </summary>
        private void CreateDefaultConfig()
        {
            Config = new AppConfig
            {
                StartWithWindows = true,
                StartMinimized = true,
                EnableStartSound = true,
                LaunchableApps = new List<LaunchableApp>(),
                GamepadMappings = new List<GamepadMapping>()
            };
            SaveConfig();
        }

        // Restore configuration from a specific backup file
        public bool RestoreFromBackupFile(string backupFilePath)
        {
            try
            {
                if (!File.Exists(backupFilePath))
                {
                    System.Windows.Forms.MessageBox.Show("Backup file not found.", "Restoration Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return false;
                }

                // Read and validate the backup
                var backupJson = File.ReadAllText(backupFilePath);
                // The file is copied verbatim below; Config itself holds the normalized object,
                // and the following SaveConfig overwrites the copy with that serialized form.
                var backupConfig = JsonConvert.DeserializeObject<AppConfig>(backupJson);

                // Check the validity of the configuration
                if (!IsValidConfig(backupConfig))
                {
                    System.Windows.Forms.MessageBox.Show("Invalid backup configuration.", "Restoration Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return false;
                }

                // Copy the backup to the configuration file
                File.Copy(backupFilePath, configPath, true);

                // Update the configuration
                this.Config = backupConfig;

                // Save explicitly to ensure data is committed
                this.SaveConfig();

                // Restart the application
                RestartApplication();

                return true;
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show($"Error restoring backup: {ex.Message}", "Restoration Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return false;
            }
        }

        // Method to restore a specific backup
        public bool RestoreSpecificBackup(string backupFilePath)
        {
            try 
            {
                // Unlike RestoreFromBackupFile, the backup content is not validated before it
                // replaces config.json; LoadConfig then falls back to defaults if it is bad.
                if (!File.Exists(backupFilePath))
                {
                    System.Windows.Forms.MessageBox.Show("Backup file not found.", "Restore Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return false;
                }

                // Copy the backup to the main configuration file
                File.Copy(backupFilePath, configPath, true);
                
                // Reload the configuration
                LoadConfig();
                
                // Restart the application to apply changes
                System.Windows.Forms.Application.Restart();
                // Restart schedules a new instance; the WPF shutdown is still needed to end this
                // process.
                System.Windows.Application.Current.Shutdown();
                
                return true;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show($"Error restoring backup: {ex.Message}", "Restore Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return false;
            }
        }

        // Method to restart the application
        private void RestartApplication()
        {
            try 
            {
                // Get the path to the current executable
                var currentExecutablePath = Process.GetCurrentProcess().MainModule.FileName;
                
                // Start a new instance of the application
                Process.Start(currentExecutablePath);
                
                // Close the current application
                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    $"Could not restart the application: {ex.Message}", 
                    "Restart Error", 
                    System.Windows.Forms.MessageBoxButtons.OK, 
                    System.Windows.Forms.MessageBoxIcon.Warning
                );
            }
        }

        public void SaveConfig()
        {
            try
            {
                // Recreates the folder in case it was removed after construction; write failures
                // are swallowed, so callers cannot tell if the save happened.
                Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);
                var json = JsonConvert.SerializeObject(Config, Formatting.Indented);
                File.WriteAllText(configPath, json);
            }
            catch
            {
                // Silent error management
            }
        }
        
        // Methods to manage backups via the settings window
        public bool DeleteBackup(string backupFilePath)
        {
            try 
            {
                if (!File.Exists(backupFilePath))
                {
                    System.Windows.Forms.MessageBox.Show("Backup file not found.", "Deletion Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return false;
                }

                File.Delete(backupFilePath);
                System.Windows.Forms.MessageBox.Show("Backup deleted successfully.", "Backup Deleted", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return true;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show($"Error deleting backup: {ex.Message}", "Deletion Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return false;
            }
        }

        public bool RenameBackup(string backupFilePath, string newFileName)
        {
            try 
            {
                if (!File.Exists(backupFilePath))
                {
                    System.Windows.Forms.MessageBox.Show("Backup file not found.", "Rename Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return false;
                }

                // Verify that the new name is valid
                string invalidChars = new string(Path.GetInvalidFileNameChars());
                // Only file-name characters are checked, so names lacking the .json suffix or the
                // config_backup_ prefix are accepted and leave the backup list.
                if (newFileName.Any(c => invalidChars.Contains(c)))
                {
                    System.Windows.Forms.MessageBox.Show("Invalid filename. Please use only valid characters.", "Rename Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return false;
                }

                // Create the new complete path
                string newFilePath = Path.Combine(
                    Path.GetDirectoryName(backupFilePath)!, 
                    newFileName
                );

                // Verify that a file with this name does not already exist
                if (File.Exists(newFilePath))
                {
                    System.Windows.Forms.MessageBox.Show("A file with this name already exists.", "Rename Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return false;
                }

                // Rename the file
                File.Move(backupFilePath, newFilePath);

                System.Windows.Forms.MessageBox.Show("Backup renamed successfully.", "Backup Renamed", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return true;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show($"Error renaming backup: {ex.Message}", "Rename Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return false;
            }
        }

        public List<string> GetBackupFiles()
        {
            try 
            {
                // Returns full paths, newest creation time first; an unreadable folder yields an
                // empty list.
                return Directory.GetFiles(configBackupDirectory, "config_backup_*.json")
                    .OrderByDescending(f => new FileInfo(f).CreationTime)
                    .ToList();
            }
            catch 
            {
                return new List<string>();
            }
        }
    }
}
