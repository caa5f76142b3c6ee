// Stand-in for the SharpDX.DirectInput package and the DirectInput device layer beneath it, which
// neither this registry nor these machines have. It holds only the members that src/DRADEREX
// calls. No machine here has a controller, so the only devices it enumerates are those attached in
// code through DirectInput.Attached; with nothing attached it enumerates none.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SharpDX.DirectInput
{
    public enum DeviceClass { GameControl }

    public enum DeviceEnumerationFlags { AttachedOnly }

    public enum DeviceAxisMode { Absolute }

    /// <summary>Object kinds; each value only has to differ from the others.</summary>
    public static class ObjectGuid
    {
        public static readonly Guid XAxis = Guid.NewGuid();
        public static readonly Guid YAxis = Guid.NewGuid();
        public static readonly Guid ZAxis = Guid.NewGuid();
        public static readonly Guid RxAxis = Guid.NewGuid();
        public static readonly Guid RyAxis = Guid.NewGuid();
        public static readonly Guid RzAxis = Guid.NewGuid();
        public static readonly Guid Slider = Guid.NewGuid();
        public static readonly Guid Button = Guid.NewGuid();
        public static readonly Guid PovController = Guid.NewGuid();
    }

    public class JoystickState
    {
        public bool[] Buttons = new bool[128];
        public int[] PointOfViewControllers = { -1, -1, -1, -1 }; // -1 is centred
        public int[] Sliders = new int[2];
        public int X, Y, Z, RotationX, RotationY, RotationZ;

        internal JoystickState Copy()
        {
            JoystickState copy = (JoystickState)MemberwiseClone();
            copy.Buttons = (bool[])Buttons.Clone();
            copy.PointOfViewControllers = (int[])PointOfViewControllers.Clone();
            copy.Sliders = (int[])Sliders.Clone();
            return copy;
        }
    }

    public class DeviceObjectId
    {
        public int InstanceNumber;
    }

    public class DeviceObjectInstance
    {
        public Guid ObjectType;
        public string Name;
        public int Offset;
        public DeviceObjectId ObjectId;

        public DeviceObjectInstance(Guid objectType, int instanceNumber, string name)
        {
            ObjectType = objectType;
            ObjectId = new DeviceObjectId { InstanceNumber = instanceNumber };
            Name = name;
        }
    }

    public class DeviceInstance
    {
        public Guid InstanceGuid;
        public string InstanceName;
    }

    /// <summary>A controller plugged in from code, with its objects and its current state.</summary>
    public class AttachedController
    {
        public readonly DeviceInstance Information;
        public readonly DeviceObjectInstance[] Objects;
        readonly JoystickState state = new JoystickState();

        public AttachedController(string name, params DeviceObjectInstance[] objects)
        {
            Information = new DeviceInstance { InstanceGuid = Guid.NewGuid(), InstanceName = name };
            Objects = objects;
        }

        /// <summary>Changes the state in one step, as the poller sees it.</summary>
        public void Update(Action<JoystickState> change)
        {
            lock (state) change(state);
        }

        internal JoystickState Read()
        {
            lock (state) return state.Copy();
        }
    }

    public class DirectInput : IDisposable
    {
        public static readonly List<AttachedController> Attached = new List<AttachedController>();

        internal bool IsDisposed;

        public IList<DeviceInstance> GetDevices(DeviceClass deviceClass, DeviceEnumerationFlags flags)
        {
            return Attached.Select(c => c.Information).ToList();
        }

        public void Dispose()
        {
            IsDisposed = true;
        }
    }

    public class DeviceProperties
    {
        public DeviceAxisMode AxisMode;
        public string InstanceName;
    }

    public class Joystick
    {
        readonly DirectInput directInput;
        readonly AttachedController controller;
        bool acquired;
        bool disposed;

        public DeviceInstance Information { get { return controller.Information; } }
        public DeviceProperties Properties { get; private set; }

        /// <summary>A device is released by Dispose or with the DirectInput that opened it.</summary>
        public bool IsDisposed { get { return disposed || directInput.IsDisposed; } }

        public Joystick(DirectInput directInput, Guid instanceGuid)
        {
            this.directInput = directInput;
            controller = DirectInput.Attached.First(c => c.Information.InstanceGuid == instanceGuid);
            Properties = new DeviceProperties { InstanceName = controller.Information.InstanceName };
        }

        public void Acquire() { acquired = true; }

        public void Unacquire() { acquired = false; }

        public void Dispose() { disposed = true; }

        public IList<DeviceObjectInstance> GetObjects()
        {
            return controller.Objects;
        }

        public JoystickState GetCurrentState()
        {
            if (!acquired || IsDisposed) throw new InvalidOperationException("The device is not acquired.");
            return controller.Read();
        }
    }
}
