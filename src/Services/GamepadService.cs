using System;
using System.Linq;
using System.Threading.Tasks;
using SharpDX.DirectInput;
using System.Windows;

namespace GamepadLauncher.Services
{
    public class GamepadService : IDisposable
    {
        private DirectInput directInput;
        private Joystick joystick;
        /// <summary>
        /// Set after a press and cleared 30 s later, so a held or repeated key fires ButtonPressed
        /// at most once per window.
        /// </summary>
        private bool isButtonLocked;
        private DateTime lastPressTime;
        private bool isDisposed;

        public event EventHandler<bool> GamepadStatusChanged;
        public event EventHandler ButtonPressed;

        /// <summary>
        /// True once a device is acquired; cleared whenever polling or reinitialization fails.
        /// </summary>
        public bool IsGamepadConnected => joystick != null;

        public GamepadService()
        {
            try
            {
                // Initialize DirectInput
                directInput = new DirectInput();
                
                // Search for the Ignition Key Cysara gamepad
                InitializeGamepad();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"Erreur lors de l'initialisation du service : {ex.Message}", "Erreur", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        private void InitializeGamepad()
        {
            try
            {
                // Null when construction of DirectInput failed or after Dispose.
                if (directInput == null) return;

                // Search for Ignition Key Cysara gamepad or joystick
                var gamepad = directInput.GetDevices(DeviceClass.GameControl, DeviceEnumerationFlags.AttachedOnly)
                    .FirstOrDefault(d => d.ProductName == "Ignition Key Cysara");

                if (gamepad != null)
                {
                    // Release the old joystick if it exists
                    if (joystick != null)
                    {
                        try
                        {
                            joystick.Unacquire();
                            joystick.Dispose();
                        }
                        catch { /* Ignore errors during cleanup */ }
                        joystick = null;
                    }

                    // Create and configure the new joystick
                    joystick = new Joystick(directInput, gamepad.InstanceGuid);
                    joystick.Acquire();
                    
                    // Notify that the gamepad is connected
                    GamepadStatusChanged?.Invoke(this, true);
                }
                else
                {
                    // If no gamepad is found, free the existing resources
                    if (joystick != null)
                    {
                        try
                        {
                            joystick.Unacquire();
                            joystick.Dispose();
                        }
                        catch { /* Ignore errors during cleanup */ }
                        joystick = null;
                    }
                    
                    // Notify that the gamepad is disconnected
                    GamepadStatusChanged?.Invoke(this, false);
                }
            }
            catch (Exception)
            {
                // Release resources in case of error
                if (joystick != null)
                {
                    try
                    {
                        joystick.Unacquire();
                        joystick.Dispose();
                    }
                    catch { /* Ignore errors during cleanup */ }
                    joystick = null;
                }
                
                // Notify that the gamepad is disconnected
                GamepadStatusChanged?.Invoke(this, false);
            }
        }

        /// <summary>
        /// Runs until Dispose; a missing device is retried once per second, a present one is polled
        /// every 100 ms.
        /// </summary>
        public async Task StartPolling()
        {
            // Initial delay to allow the system to fully initialize
            await Task.Delay(100);

            // Attempt an initial initialization of the gamepad
            InitializeGamepad();

            while (!isDisposed)
            {
                try
                {
                    // If the gamepad is not initialized, attempt to reinitialize it
                    if (joystick == null)
                    {
                        InitializeGamepad();
                        await Task.Delay(1000);
                        continue;
                    }

                    // Poll the device to get the current state
                    joystick.Poll();
                    var state = joystick.GetCurrentState();
                    
                    // Check if button 1 was pressed
                    if (state.Buttons != null && state.Buttons.Length > 0 && state.Buttons[0])
                    {
                        // Execute applications only if the lock is not active
                        if (!isButtonLocked)
                        {
                            // Lock to prevent multiple triggers
                            isButtonLocked = true;
                            // Recorded but never read.
                            lastPressTime = DateTime.Now;
                            
                            // Notify that the button was pressed
                            ButtonPressed?.Invoke(this, EventArgs.Empty);
                            
                            // Keep the lock for 30 seconds to prevent multiple launches
                            await Task.Delay(30000);
                            isButtonLocked = false;
                        }
                    }
                }
                catch (Exception)
                {
                    // If the gamepad is disconnected, free resources and notify
                    if (joystick != null)
                    {
                        // Guarded like the other releases, so a lost device that also fails to
                        // unacquire does not end the polling loop.
                        try
                        {
                            joystick.Unacquire();
                            joystick.Dispose();
                        }
                        catch { /* Ignore errors during cleanup */ }
                        joystick = null;
                    }
                    
                    GamepadStatusChanged?.Invoke(this, false);
                    // Wait a bit before the next reconnection attempt
                    await Task.Delay(1000);
                }
                await Task.Delay(100); // Polling interval
            }
        }

        public void Dispose()
        {
            if (!isDisposed)
            {
                // Set first so the polling loop exits on its next check.
                isDisposed = true;

                if (joystick != null)
                {
                    try
                    {
                        joystick.Unacquire();
                        joystick.Dispose();
                    }
                    catch
                    {
                        // Silent error management
                    }
                    joystick = null;
                }

                if (directInput != null)
                {
                    try
                    {
                        directInput.Dispose();
                    }
                    catch
                    {
                        // Silent error management
                    }
                    directInput = null;
                }
            }
        }
    }
}
