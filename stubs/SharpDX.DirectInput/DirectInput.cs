// Stand-in for the SharpDX.DirectInput package, which is not served here: just the members that
// GamepadService calls. A game controller is a device, so none is ever attached: GetDevices gives
// an empty list and GamepadService keeps looking. On Windows the real package takes this
// project's place.
using System;
using System.Collections.Generic;

namespace SharpDX.DirectInput
{
    public enum DeviceClass
    {
        GameControl
    }

    public enum DeviceEnumerationFlags
    {
        AttachedOnly
    }

    public class DeviceInstance
    {
        public string ProductName { get; set; }
        public Guid InstanceGuid { get; set; }
    }

    public class DirectInput : IDisposable
    {
        public IList<DeviceInstance> GetDevices(DeviceClass deviceClass, DeviceEnumerationFlags flags)
        {
            return new List<DeviceInstance>();
        }

        public void Dispose()
        {
        }
    }

    public class JoystickState
    {
        public bool[] Buttons { get; } = new bool[128];
    }

    public class Joystick : IDisposable
    {
        public Joystick(DirectInput directInput, Guid instanceGuid)
        {
        }

        public void Acquire()
        {
        }

        public void Unacquire()
        {
        }

        public void Poll()
        {
        }

        public JoystickState GetCurrentState()
        {
            return new JoystickState();
        }

        public void Dispose()
        {
        }
    }
}
