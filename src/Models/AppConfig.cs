/*
 * Plain settings objects: a collection of applications, three startup flags that default to true,
 * and lists of gamepad mappings and apps.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace GamepadLauncher.Models
{
    public class AppConfig
    {
        public ObservableCollection<LaunchableApp> Applications { get; set; }
        public bool StartWithWindows { get; set; } = true;
        public bool StartMinimized { get; set; } = true;
        public bool EnableStartSound { get; set; } = true;
        public List<GamepadMapping> GamepadMappings { get; set; } = new List<GamepadMapping>();
        /// <summary>
        /// LaunchableApps is a separate list from Applications; nothing here keeps the two in step.
        /// </summary>
        public List<LaunchableApp> LaunchableApps { get; set; } = new List<LaunchableApp>();

        public AppConfig()
        {
            // Applications has no initializer, so this always starts it as an empty collection; a
            // setter can still replace it afterwards.
            if (Applications == null)
                Applications = new ObservableCollection<LaunchableApp>();
        }
    }

    public class LaunchableApp
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public bool IsEnabled { get; set; } = true;
        public int DelaySeconds { get; set; }
        public string IconPath { get; set; }
    }
} 
