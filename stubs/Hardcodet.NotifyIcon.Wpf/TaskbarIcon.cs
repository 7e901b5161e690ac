// Stand-in for the Hardcodet.NotifyIcon.Wpf package, which is not served here: just what
// MainWindow.xaml uses (ToolTipText, TrayLeftMouseDown and the inherited ContextMenu), shown
// through a Windows Forms NotifyIcon.
using System.Drawing;
using System.Windows;
using System.Windows.Markup;
using Forms = System.Windows.Forms;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : FrameworkElement
    {
        private readonly Forms.NotifyIcon notifyIcon;

        public event RoutedEventHandler TrayLeftMouseDown;

        /// <summary>
        /// The icon is shown at once, not on Loaded: a window that starts minimized is never
        /// loaded, and the tray icon is then the only way back to it.
        /// </summary>
        public TaskbarIcon()
        {
            notifyIcon = new Forms.NotifyIcon { Icon = SystemIcons.Application, Visible = true };
            notifyIcon.MouseDown += NotifyIcon_MouseDown;
            notifyIcon.MouseClick += NotifyIcon_MouseClick;
            Dispatcher.ShutdownStarted += (sender, e) => notifyIcon.Dispose();
        }

        public string ToolTipText
        {
            get => notifyIcon.Text;
            set => notifyIcon.Text = value;
        }

        private void NotifyIcon_MouseDown(object sender, Forms.MouseEventArgs e)
        {
            if (e.Button == Forms.MouseButtons.Left)
                TrayLeftMouseDown?.Invoke(this, new RoutedEventArgs());
        }

        private void NotifyIcon_MouseClick(object sender, Forms.MouseEventArgs e)
        {
            if (e.Button == Forms.MouseButtons.Right && ContextMenu != null)
                ContextMenu.IsOpen = true;
        }
    }
}
