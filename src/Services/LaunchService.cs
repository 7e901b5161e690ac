/*
 * Plays a start sound and then starts the user's enabled programs one after another, ordered by
 * their delay; it also loads and saves its own list of programs in launchable_apps.json under the
 * roaming AppData GamepadLauncher folder. LaunchApplications takes the programs to start from the
 * shared ConfigService's Config.Applications, not from LaunchableApps, so the JSON list kept here
 * is not what gets launched. A program is skipped when a process with the same file name is
 * already running. It is started elevated through the shell when its path contains a system folder
 * name. Launch and sound errors appear in message boxes, while errors reading or writing the file
 * are swallowed.
 */
using GamepadLauncher.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.ComponentModel;

namespace GamepadLauncher.Services
{
    public class LaunchService
    {
        private readonly ConfigService configService;

        /// <summary>
        /// Starts empty and stays empty when the file is missing; UpdateLaunchableApps changes this
        /// same instance in place, so other code holding a reference to it sees the new contents.
        /// </summary>
        public List<LaunchableApp> LaunchableApps { get; private set; } = new List<LaunchableApp>();
        /// <summary>
        /// True for the whole run of LaunchApplications, delays included, so a second call made
        /// during that time returns at once without launching anything.
        /// </summary>
        private bool isLaunching;

        /// <summary>
        /// PlaySound returns nonzero on success and zero on failure, which PlayStartEngineSound
        /// uses to decide on its fallback.
        /// </summary>
        [DllImport("winmm.dll")]
        private static extern int PlaySound(string lpszSoundName, IntPtr hmod, uint dwFlags);

        /// <summary>
        /// Both LaunchApplications and PlayStartEngineSound read configService.Config without a
        /// null check, so the ConfigService must already have loaded Config, as its constructor
        /// does.
        /// </summary>
        public LaunchService(ConfigService configService)
        {
            this.configService = configService;
            LoadLaunchableApps();
        }

        private void LoadLaunchableApps()
        {
            try
            {
                var filePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "GamepadLauncher",
                    "launchable_apps.json");

                if (File.Exists(filePath))
                {
                    var json = File.ReadAllText(filePath);
                    // A file holding the JSON literal null deserializes to null; the ?? keeps the
                    // list non-null, and any read or parse error also leaves an empty list.
                    LaunchableApps = JsonConvert.DeserializeObject<List<LaunchableApp>>(json)
                        ?? new List<LaunchableApp>();
                }
            }
            catch
            {
                LaunchableApps = new List<LaunchableApp>();
            }
        }

        public void SaveLaunchableApps()
        {
            try
            {
                var folderPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "GamepadLauncher"
                );
                // Creating the folder first lets the first save succeed on a fresh profile;
                // because errors are swallowed, the caller cannot tell when a save failed.
                Directory.CreateDirectory(folderPath);

                var filePath = Path.Combine(folderPath, "launchable_apps.json");
                var json = JsonConvert.SerializeObject(LaunchableApps, Formatting.Indented);
                File.WriteAllText(filePath, json);
            }
            catch
            {
                // Silent error management
            }
        }

        /// <summary>
        /// Delays add up rather than being measured from the button press. Apps with delays 5, 0
        /// and 2 sort to 0, 2, 5: the first starts right after the sound, the second 2 s later and
        /// the third a further 5 s later, about 7 s in. PlaySound is synchronous and runs before
        /// the first await, so nothing launches until the sound has finished.
        /// </summary>
        public async Task LaunchApplications()
        {
            // Prevent multiple simultaneous launches
            if (isLaunching) return;
            isLaunching = true;

            // The finally clears the flag even when Config is null or a launch throws, so a failed
            // run does not block later presses.
            try
            {
                // Filter and sort enabled applications by delay
                var enabledApps = configService.Config.Applications
                    .Where(a => a.IsEnabled)
                    .OrderBy(a => a.DelaySeconds)
                    .ToList();

                // Play startup sound before launching applications
                PlayStartEngineSound();

                // Launch each enabled application in order
                for (int i = 0; i < enabledApps.Count; i++)
                {
                    // Apply the specified delay
                    var currentApp = enabledApps[i];
                    // A zero or negative delay skips the wait; otherwise the value is taken as
                    // seconds and turned into milliseconds for Task.Delay.
                    if (currentApp.DelaySeconds > 0)
                    {
                        await Task.Delay(currentApp.DelaySeconds * 1000);
                    }

                    // Awaiting each launch keeps the sorted order. The awaited task ends once the
                    // process has been asked to start, not when that program exits.
                    await LaunchApplication(currentApp);
                }
            }
            finally
            {
                // Release the lock at the end of launches
                isLaunching = false;
            }
        }

        private async Task LaunchApplication(LaunchableApp app)
        {
            // The already-running test compares only file names without extension, so any running
            // process whose executable has the same name causes this app to be skipped.
            if (!IsApplicationRunning(app.Path))
            {
                try
                {
                    // Check if elevated permissions are required
                    if (RequiresElevation(app.Path))
                    {
                        // Launch with elevated permissions
                        await Task.Run(() => LaunchApplicationWithElevation(app.Path));
                    }
                    else
                    {
                        // Standard launch without elevation
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = app.Path,
                            WorkingDirectory = Path.GetDirectoryName(app.Path)
                        });
                    }
                }
                catch (Exception ex)
                {
                    // The message box is sent through the UI dispatcher because after the awaits
                    // the catch may run off the UI thread. The elevated path reports its own
                    // errors and returns false, and that value is not used here.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        System.Windows.Forms.MessageBox.Show($"Error launching {app.Name}: {ex.Message}\nPath: {app.Path}",
                            "Error",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Error);
                    });
                }
            }
        }

        /// <summary>
        /// Returns false when the process list cannot be read at all, which means the app will be
        /// launched.
        /// </summary>
        private bool IsApplicationRunning(string path)
        {
            try
            {
                string fileName = Path.GetFileNameWithoutExtension(path);
                return Process.GetProcesses().Any(p =>
                {
                    try
                    {
                        return string.Equals(
                            Path.GetFileNameWithoutExtension(p.MainModule?.FileName ?? ""),
                            fileName,
                            StringComparison.OrdinalIgnoreCase
                        );
                    }
                    catch
                    {
                        // Reading MainModule of another process can throw, for example for
                        // protected or elevated processes; treating such a process as no match
                        // lets the scan go on through the rest.
                        return false;
                    }
                });
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The runas verb only takes effect with UseShellExecute set to true, and it makes the
        /// shell ask for administrator rights. Unlike the standard launch, no working directory is
        /// set, and every failure ends in a message box and a false result.
        /// </summary>
        private bool LaunchApplicationWithElevation(string applicationPath, string arguments = "")
        {
            try
            {
                // Configure process start with specific permissions
                Process.Start(new ProcessStartInfo
                {
                    FileName = applicationPath,
                    Arguments = arguments,
                    UseShellExecute = true,
                    Verb = "runas"  // Request administrative permissions
                });
                return true;
            }
            catch (Win32Exception win32Ex)
            {
                // Handle cases where elevation is canceled or impossible
                if (win32Ex.NativeErrorCode == 1223)
                {
                    // User canceled the elevation
                    System.Windows.MessageBox.Show(
                        "Elevation was cancelled. The application cannot be launched.",
                        "Launch Cancelled",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                }
                else
                {
                    // Other context-specific errors
                    System.Windows.MessageBox.Show(
                        $"Error launching application: {win32Ex.Message}",
                        "Launch Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                }
                return false;
            }
            catch (Exception ex)
            {
                // Catch-all for other unexpected errors
                System.Windows.MessageBox.Show(
                    $"Unexpected error launching application: {ex.Message}",
                    "Launch Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                return false;
            }
        }

        private bool RequiresElevation(string applicationPath)
        {
            // Check specific paths that require elevated permissions
            string[] protectedPaths = new string[] {
                "Program Files",
                "Program Files (x86)",
                "Windows\\System32",
                "Windows\\SysWOW64"
            };

            // This is a case-insensitive substring match anywhere in the path: "C:\Program
            // Files\App\app.exe" matches, and so does "D:\Program Files Mods\x.exe", so both are
            // launched with elevation.
            return protectedPaths.Any(path => 
                applicationPath.IndexOf(path, StringComparison.OrdinalIgnoreCase) >= 0
            );
        }

        /// <summary>
        /// Returns early when EnableStartSound is off. Otherwise the sound file is looked for in
        /// AppContext's base directory, then the AppDomain base directory, then the current working
        /// directory, then a fixed absolute path, and the first one that exists is used.
        /// </summary>
        private void PlayStartEngineSound()
        {
            // Helper function to log both console and trace messages
            void LogMessage(string message)
            {
                Console.WriteLine($"[LaunchService] {message}");
                System.Diagnostics.Trace.WriteLine($"[LaunchService] {message}");
            }

            if (!configService.Config.EnableStartSound)
            {
                LogMessage("Start sound is disabled in configuration.");
                return;
            }

            try
            {
                // List of possible locations for the sound file
                var possiblePaths = new[]
                {
                    Path.Combine(AppContext.BaseDirectory, "Resources", "startEngine.wav"),
                    Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Resources", "startEngine.wav"),
                    Path.Combine(Environment.CurrentDirectory, "Resources", "startEngine.wav"),
                    // Absolute path as a fallback option
                    @"c:/Users/devuser/CascadeProjects/GamepadLauncher/GamepadLauncher/Resources/startEngine.wav"
                };

                // Find the first valid path
                string? validSoundPath = possiblePaths.FirstOrDefault(File.Exists);

                // A missing sound only warns and returns; LaunchApplications still goes on and
                // launches the programs.
                if (string.IsNullOrEmpty(validSoundPath))
                {
                    // Log the missing file
                    LogMessage("Sound file not found in any of the possible locations.");
                    
                    System.Windows.Forms.MessageBox.Show("Sound file 'startEngine.wav' not found in any of the expected locations.", 
                        "Sound Playback Error", 
                        System.Windows.Forms.MessageBoxButtons.OK, 
                        System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }

                // Log the used sound path
                LogMessage($"Sound path: {validSoundPath}");
                LogMessage($"Sound file exists: {File.Exists(validSoundPath)}");

                // Use PlaySound with flags for a more robust playback
                const uint SND_FILENAME = 0x00020000;
                const uint SND_SYNC = 0x00000000;
                
                // SND_FILENAME makes the first argument a file path, and SND_SYNC blocks until
                // playback ends, which holds back the first launch for the length of the sound.
                int result = PlaySound(validSoundPath, IntPtr.Zero, SND_FILENAME | SND_SYNC);
                
                // Log the playback result
                LogMessage($"PlaySound result: {result}");

                // Check if playback was successful
                if (result == 0)
                {
                    // Fallback: use SoundPlayer if PlaySound fails
                    try
                    {
                        using (var soundPlayer = new System.Media.SoundPlayer(validSoundPath))
                        {
                            // SoundPlayer.Play returns without waiting for the sound, so unlike
                            // PlaySound this fallback does not delay the launches.
                            soundPlayer.Play();
                            LogMessage("Sound played using SoundPlayer");
                        }
                    }
                    catch (Exception fallbackEx)
                    {
                        // Log the fallback playback error
                        LogMessage($"SoundPlayer error: {fallbackEx.Message}");
                        
                        System.Windows.Forms.MessageBox.Show(
                            $"SoundPlayer error: {fallbackEx.Message}", 
                            "Sound Playback Error", 
                            System.Windows.Forms.MessageBoxButtons.OK, 
                            System.Windows.Forms.MessageBoxIcon.Error
                        );
                    }
                }
            }
            catch (Exception ex)
            {
                // Log the overall error
                LogMessage($"Unexpected sound playback error: {ex.Message}");
                LogMessage($"Stack Trace: {ex.StackTrace}");
                
                System.Windows.Forms.MessageBox.Show($"Unexpected sound playback error: {ex.Message}", "Sound Playback Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        public void UpdateLaunchableApps(List<LaunchableApp> newLaunchableApps)
        {
            try
            {
                // The argument must be a different list from LaunchableApps itself, since clearing
                // first would empty it before anything is copied; a null argument leaves the list
                // empty.
                LaunchableApps.Clear();
                if (newLaunchableApps != null)
                {
                    foreach (var app in newLaunchableApps)
                    {
                        LaunchableApps.Add(app);
                    }
                }
                // Persists the replaced list right away; a failure here is swallowed like the
                // save's own errors, so the in-memory list can differ from the file.
                SaveLaunchableApps();
            }
            catch
            {
                // Silent error management
            }
        }
    }
}
