using System;
using System.Collections.Generic;
using System.IO;
using GamepadLauncher.Models;
using GamepadLauncher.Services;
using Xunit;

namespace GamepadLauncher.Tests
{
    public class LaunchServiceTests : IDisposable
    {
        private readonly string appData;

        /// <summary>
        /// On Linux ApplicationData is $XDG_CONFIG_HOME; point it at a temp folder that exists, so
        /// nothing is written into the real home folder.
        /// </summary>
        public LaunchServiceTests()
        {
            appData = Path.Combine(Path.GetTempPath(), "GamepadLauncherTests_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(appData);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
        }

        public void Dispose()
        {
            Directory.Delete(appData, true);
        }

        // ConfigService can't be built here (LoadConfig names WPF's MessageBox), and LaunchService
        // only stores it on these paths, so null is passed.
        [Fact]
        public void UpdateLaunchableApps_SavesAppsThatANewServiceLoadsBack()
        {
            new LaunchService(null).UpdateLaunchableApps(new List<LaunchableApp>
            {
                new LaunchableApp { Name = "First", Path = @"C:\Apps\first.exe", DelaySeconds = 2 },
                new LaunchableApp { Name = "Second", Path = @"C:\Apps\second.exe", IsEnabled = false }
            });

            Assert.True(File.Exists(Path.Combine(appData, "GamepadLauncher", "launchable_apps.json")));
            var loaded = new LaunchService(null).LaunchableApps;
            Assert.Equal(2, loaded.Count);
            Assert.Equal("First", loaded[0].Name);
            Assert.Equal(2, loaded[0].DelaySeconds);
            Assert.Equal(@"C:\Apps\second.exe", loaded[1].Path);
            Assert.False(loaded[1].IsEnabled);
        }

        [Fact]
        public void LaunchableAppsFileHoldingNull_LoadsAsEmptyList()
        {
            Directory.CreateDirectory(Path.Combine(appData, "GamepadLauncher"));
            File.WriteAllText(Path.Combine(appData, "GamepadLauncher", "launchable_apps.json"), "null");

            Assert.Empty(new LaunchService(null).LaunchableApps);
        }
    }
}
