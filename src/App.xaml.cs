using System.Windows;

namespace GamepadLauncher
{
    public partial class App : Application
    {
    }
}
