/*
 * Keeps a two-way table between WPF keys and short string names, and converts between the "VK_"
 * style names and display text. It also finds the game controllers attached at start-up through
 * SharpDX DirectInput, records their buttons and axes, and starts a polling thread. That thread
 * reports button changes, and any axis move of at least a minimum delta, through two optional
 * callbacks. InitializeInputMappingSystem must run before the maps or Joysticks are read, and
 * CleanupInputMappingSystem stops the thread before the devices are released. All state is held in
 * static fields that the caller's thread and the polling thread share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Microsoft.Win32;
using System.Threading;
using System.Runtime.InteropServices;

using Input = System.Windows.Input;
using SharpDX.DirectInput;


namespace DRADEREX
{

    [Obsolete("This has been replaced by InputMappingSystem2 to allow support for the POV switch.")]
    class InputMappingSystem
    {

        /// <summary>
        /// Milliseconds the polling thread sleeps after each full pass over all devices; copied
        /// from SleepTime, default 200.
        /// </summary>
        static int PollSleepTime;
        /// <summary>
        /// An axis is reported only when its reading differs from its last reported value by at
        /// least this amount; copied from MinimumDelta, default 1024.
        /// </summary>
        static int MinimumAxisDelta;
        /*  Description: Maps windows keys (Microsoft OS) to a human readable key.
         *  
         *  Example:
         *  KeyToStringMap[Input.Key.Escape] = "Esc"
         *  
         *  Conflicts are possible (Ctrl vs. Right Ctrl). */
        public static Dictionary<Input.Key, string> KeyToStringMap;
        /// <summary>
        /// Built from KeyToStringMap in InitializeInputMappingSystem. Where several keys share one
        /// string (Shift, Ctrl), the pair the enumeration yields first is the one kept.
        /// </summary>
        public static Dictionary<string, Input.Key> StringToKeyMap;

        /// <summary>
        /// Fills both key maps, then stores the settings and handlers, and only then enumerates
        /// devices and starts polling. A null handler means that kind of event is never reported.
        /// </summary>
        public static void InitializeInputMappingSystem(void_int_int_bool JsEventHandler = null, void_int_string_int jsAxisHandler = null, int SleepTime = 200,int MinimumDelta = 1024)
        {
            /*  Populate Strings for keys and axis  */
            KeyToStringMap = new Dictionary<Input.Key, string>();
            // Letter keys map to lower-case strings and digit keys to bare digits; these strings
            // pass unchanged through both conversion methods below.
            KeyToStringMap[Input.Key.A] = "a";
            KeyToStringMap[Input.Key.B] = "b";
            KeyToStringMap[Input.Key.C] = "c";
            KeyToStringMap[Input.Key.D] = "d";
            KeyToStringMap[Input.Key.E] = "e";
            KeyToStringMap[Input.Key.F] = "f";
            KeyToStringMap[Input.Key.G] = "g";
            KeyToStringMap[Input.Key.H] = "h";
            KeyToStringMap[Input.Key.I] = "i";
            KeyToStringMap[Input.Key.J] = "j";
            KeyToStringMap[Input.Key.K] = "k";
            KeyToStringMap[Input.Key.L] = "l";
            KeyToStringMap[Input.Key.M] = "m";
            KeyToStringMap[Input.Key.N] = "n";
            KeyToStringMap[Input.Key.O] = "o";
            KeyToStringMap[Input.Key.P] = "p";
            KeyToStringMap[Input.Key.Q] = "q";
            KeyToStringMap[Input.Key.R] = "r";
            KeyToStringMap[Input.Key.S] = "s";
            KeyToStringMap[Input.Key.T] = "t";
            KeyToStringMap[Input.Key.U] = "u";
            KeyToStringMap[Input.Key.V] = "v";
            KeyToStringMap[Input.Key.W] = "w";
            KeyToStringMap[Input.Key.X] = "x";
            KeyToStringMap[Input.Key.Y] = "y";
            KeyToStringMap[Input.Key.Z] = "z";
            KeyToStringMap[Input.Key.D1] = "1";
            KeyToStringMap[Input.Key.D2] = "2";
            KeyToStringMap[Input.Key.D3] = "3";
            KeyToStringMap[Input.Key.D4] = "4";
            KeyToStringMap[Input.Key.D5] = "5";
            KeyToStringMap[Input.Key.D6] = "6";
            KeyToStringMap[Input.Key.D7] = "7";
            KeyToStringMap[Input.Key.D8] = "8";
            KeyToStringMap[Input.Key.D9] = "9";
            KeyToStringMap[Input.Key.D0] = "0";
            // Numpad, operator and punctuation keys use "VK_" names, which
            // ConvertVKeyToHumanReadableKey turns into display text.
            KeyToStringMap[Input.Key.NumPad0] = "VK_NUMPAD0";
            KeyToStringMap[Input.Key.NumPad1] = "VK_NUMPAD1";
            KeyToStringMap[Input.Key.NumPad2] = "VK_NUMPAD2";
            KeyToStringMap[Input.Key.NumPad3] = "VK_NUMPAD3";
            KeyToStringMap[Input.Key.NumPad4] = "VK_NUMPAD4";
            KeyToStringMap[Input.Key.NumPad5] = "VK_NUMPAD5";
            KeyToStringMap[Input.Key.NumPad6] = "VK_NUMPAD6";
            KeyToStringMap[Input.Key.NumPad7] = "VK_NUMPAD7";
            KeyToStringMap[Input.Key.NumPad8] = "VK_NUMPAD8";
            KeyToStringMap[Input.Key.NumPad9] = "VK_NUMPAD9";
            KeyToStringMap[Input.Key.Capital] = "Caps_Lock";
            KeyToStringMap[Input.Key.Divide] = "VK_DIVIDE";
            KeyToStringMap[Input.Key.Multiply] = "VK_MULTIPLY";
            KeyToStringMap[Input.Key.Subtract] = "VK_SUBTRACT";
            KeyToStringMap[Input.Key.Add] = "VK_ADD";
            KeyToStringMap[Input.Key.Decimal] = "Num_del";
            KeyToStringMap[Input.Key.Back] = "Backspace";
            KeyToStringMap[Input.Key.Tab] = "Tab";
            KeyToStringMap[Input.Key.Pause] = "VK_PAUSE";
            KeyToStringMap[Input.Key.Oem4] = "VK_LBRACKET";
            KeyToStringMap[Input.Key.Oem6] = "VK_RBRACKET";
            KeyToStringMap[Input.Key.OemPlus] = "VK_PLUS";
            KeyToStringMap[Input.Key.OemPeriod] = "VK_PERIOD";
            KeyToStringMap[Input.Key.Oem3] = "VK_TILDE";
            KeyToStringMap[Input.Key.OemComma] = "VK_COMMA";
            KeyToStringMap[Input.Key.Oem1] = "VK_SEMICOLON";
            KeyToStringMap[Input.Key.Oem7] = "VK_QUOTE";
            KeyToStringMap[Input.Key.Return] = "Enter";
            // Left and right Shift share one string, as do left and right Ctrl, so a stored string
            // cannot tell which side was meant.
            KeyToStringMap[Input.Key.LeftShift] = "Shift";
            KeyToStringMap[Input.Key.RightShift] = "Shift";
            KeyToStringMap[Input.Key.LeftCtrl] = "Ctrl";
            KeyToStringMap[Input.Key.RightCtrl] = "Ctrl";
            KeyToStringMap[Input.Key.Oem102] = "VK_BACKSLASH";
            KeyToStringMap[Input.Key.Oem2] = "VK_SLASH";
            KeyToStringMap[Input.Key.OemMinus] = "VK_MINUS";
            KeyToStringMap[Input.Key.Scroll] = "Scroll_Lock";
            KeyToStringMap[Input.Key.Return] = "Enter";
            KeyToStringMap[Input.Key.Escape] = "Esc";
            KeyToStringMap[Input.Key.F1] = "F1";
            KeyToStringMap[Input.Key.F2] = "F2";
            KeyToStringMap[Input.Key.F3] = "F3";
            KeyToStringMap[Input.Key.F4] = "F4";
            KeyToStringMap[Input.Key.F5] = "F5";
            KeyToStringMap[Input.Key.F6] = "F6";
            KeyToStringMap[Input.Key.F7] = "F7";
            KeyToStringMap[Input.Key.F8] = "F8";
            KeyToStringMap[Input.Key.F9] = "F9";
            KeyToStringMap[Input.Key.F10] = "F10";
            KeyToStringMap[Input.Key.F11] = "F11";
            KeyToStringMap[Input.Key.F12] = "F12";
            KeyToStringMap[Input.Key.Space] = "Space";

            /* Reverse reference the dictionary for lookup (key string value to Input.Key) */
            StringToKeyMap = new Dictionary<string, Input.Key>();
            // The ContainsKey check stops Add from throwing on the shared values, leaving one key
            // per string.
            foreach (KeyValuePair<Input.Key, string> pair in KeyToStringMap)
                if (!StringToKeyMap.ContainsKey(pair.Value)) StringToKeyMap.Add(pair.Value, pair.Key);

            // These fields are set before InitializeDirectInput because the thread it starts reads
            // them on its first pass.
            PollSleepTime = SleepTime;
            JoystickEventHandler = JsEventHandler;
            JoystickAxisHandler = jsAxisHandler;
            MinimumAxisDelta = MinimumDelta;
            InitializeDirectInput();
        }


        /* Some of the strings differ from windows names and this solution was the best working solution. */
        public static string ConvertVKeyToHumanReadableKey(string Key)
        {
            // Each Replace works on substrings and runs in order, so the whole string is
            // rewritten. For example, "VK_NUMPAD5" becomes "Num_5" and "VK_PLUS" becomes "=".
            // Strings with no "VK_" name, such as "Caps_Lock" or "a", come back unchanged.
            Key = Key.Replace("VK_MINUS", "-");
            Key = Key.Replace("VK_BACKSLASH", "\\");
            Key = Key.Replace("VK_SLASH", "/");
            Key = Key.Replace("VK_QUOTE", "'");
            Key = Key.Replace("VK_SEMICOLON", ";");
            Key = Key.Replace("VK_COMMA", ",");
            Key = Key.Replace("VK_TILDE", "`");
            Key = Key.Replace("VK_PERIOD", ".");
            Key = Key.Replace("VK_PLUS", "=");
            Key = Key.Replace("VK_RBRACKET", "]");
            Key = Key.Replace("VK_LBRACKET", "[");
            Key = Key.Replace("VK_PAUSE", "pause");
            Key = Key.Replace("VK_ADD", "add");
            Key = Key.Replace("VK_SUBTRACT", "subtract");
            Key = Key.Replace("VK_DIVIDE", "divide");
            Key = Key.Replace("VK_NUMPAD0", "Num_0");
            Key = Key.Replace("VK_NUMPAD1", "Num_1");
            Key = Key.Replace("VK_NUMPAD2", "Num_2");
            Key = Key.Replace("VK_NUMPAD3", "Num_3");
            Key = Key.Replace("VK_NUMPAD4", "Num_4");
            Key = Key.Replace("VK_NUMPAD5", "Num_5");
            Key = Key.Replace("VK_NUMPAD6", "Num_6");
            Key = Key.Replace("VK_NUMPAD7", "Num_7");
            Key = Key.Replace("VK_NUMPAD8", "Num_8");
            Key = Key.Replace("VK_NUMPAD9", "Num_9");

            return Key;
        }

        /// <summary>
        /// Reverses ConvertVKeyToHumanReadableKey; "add" becomes "VK_ADD" and "Num_3" becomes
        /// "VK_NUMPAD3". The inserted names are upper-case, and String.Replace compares ordinally
        /// and case-sensitively, so later lower-case patterns such as "add" never match text an
        /// earlier step produced. Strings like "Num_del" match no pattern and pass through.
        /// </summary>
        public static string ConvertHumanReadableKeyToVKey(string Key)
        {
            Key = Key.Replace( "-", "VK_MINUS"); 
            Key = Key.Replace("\\", "VK_BACKSLASH");
            Key = Key.Replace("/", "VK_SLASH");
            Key = Key.Replace("'", "VK_QUOTE");
            Key = Key.Replace( ";", "VK_SEMICOLON");
            Key = Key.Replace( ",", "VK_COMMA");
            Key = Key.Replace( "`", "VK_TILDE");
            Key = Key.Replace( ".", "VK_PERIOD");
            Key = Key.Replace( "=", "VK_PLUS");
            Key = Key.Replace( "]", "VK_RBRACKET");
            Key = Key.Replace( "[", "VK_LBRACKET");
            Key = Key.Replace( "pause", "VK_PAUSE");
            Key = Key.Replace( "add", "VK_ADD");
            Key = Key.Replace( "subtract", "VK_SUBTRACT");
            Key = Key.Replace( "divide", "VK_DIVIDE");
            Key = Key.Replace( "Num_0", "VK_NUMPAD0");
            Key = Key.Replace( "Num_1", "VK_NUMPAD1");
            Key = Key.Replace( "Num_2", "VK_NUMPAD2");
            Key = Key.Replace( "Num_3", "VK_NUMPAD3");
            Key = Key.Replace("Num_4", "VK_NUMPAD4");
            Key = Key.Replace("Num_5", "VK_NUMPAD5");
            Key = Key.Replace("Num_6", "VK_NUMPAD6");
            Key = Key.Replace("Num_7", "VK_NUMPAD7");
            Key = Key.Replace("Num_8", "VK_NUMPAD8");
            Key = Key.Replace("Num_9", "VK_NUMPAD9");



            return Key;
        }



        /// <summary>
        /// Needs InitializeInputMappingSystem to have run first, since CleanupDirectInput iterates
        /// Joysticks.
        /// </summary>
        public static void CleanupInputMappingSystem()
        {
            CleanupDirectInput();
        }

        /// <summary>
        /// Turns a DirectInput object-type GUID into the key used in JoystickObject.Axes and passed
        /// to the axis handler. Any other type, buttons included, gives "", which the enumeration
        /// loop uses to skip the object.
        /// </summary>
        static string AxisGuidToString(Guid guid)
        {
            if (guid == ObjectGuid.XAxis) return "XAxis";
            else if (guid == ObjectGuid.Slider) return "slider";
            else if (guid == ObjectGuid.YAxis) return "YAxis";
            else if (guid == ObjectGuid.ZAxis) return "ZAxis";
            else if (guid == ObjectGuid.RxAxis) return "RxAxis";
            else if (guid == ObjectGuid.RyAxis) return "RyAxis";
            else if (guid == ObjectGuid.RzAxis) return "RzAxis";
            else return "";
        }

        /// <summary>
        /// One button of a device. PreviousState is the last pressed state the poller reported, and
        /// each poll compares against it.
        /// </summary>
        public class Button
        {
            public string Name;
            public bool PreviousState;
            public int Offset;
            public void SetState(bool State)
            {
                PreviousState = State;
            }
        };

        /// <summary>
        /// One axis of a device. PreviousState is the last value reported, not the last value read,
        /// so a slow drift builds up until it crosses MinimumAxisDelta.
        /// </summary>
        public class Axis
        {
            public string Name;
            public int Offset;
            public int PreviousState;
            public void SetState(int State)
            {
                PreviousState = State;
            }
        };

        
        /// <summary>
        /// Buttons is keyed by the object's instance number, which the poll loop matches against
        /// indexes into JoystickState.Buttons. Axes is keyed by the name from AxisGuidToString.
        /// </summary>
        public class JoystickObject
        {
            public Joystick JoystickDevice;
            public Dictionary<int, Button> Buttons;
            public Dictionary<string /* Axis Guid */, Axis> Axes;
            
            public JoystickObject()
            {
                Buttons = new Dictionary<int, Button>();
                Axes = new Dictionary<string /* Axis Guid */, Axis>();
            }
            /// <summary>
            /// Runs on the finalizer thread, and only unacquires a device that has not already been
            /// disposed by CleanupDirectInput.
            /// </summary>
            ~JoystickObject()
            {
                if (JoystickDevice != null && !JoystickDevice.IsDisposed)
                JoystickDevice.Unacquire();
            }
        };




        static DirectInput directinput;
        /// <summary>
        /// One entry per attached controller. The list index is the device number passed to both
        /// handlers.
        /// </summary>
        public static List<JoystickObject> Joysticks;

        static void InitializeDirectInput()
        {
            directinput = new DirectInput();

            Joysticks = new List<JoystickObject>();

            // AttachedOnly lists only controllers present now; one plugged in later is not polled
            // until initialization runs again.
            foreach (DeviceInstance deviceInstance in directinput.GetDevices(DeviceClass.GameControl, DeviceEnumerationFlags.AttachedOnly))
            {
                JoystickObject _joystick = new JoystickObject();
                _joystick.JoystickDevice = new Joystick(directinput, deviceInstance.InstanceGuid);
                // Absolute mode makes each state value a position rather than a change since the
                // last read, which the delta test in jsproc relies on.
                _joystick.JoystickDevice.Properties.AxisMode = DeviceAxisMode.Absolute;
                
                
                // The device is acquired before GetCurrentState is called to read the start-up
                // values.
                _joystick.JoystickDevice.Acquire();

                JoystickState startState = _joystick.JoystickDevice.GetCurrentState();

                // Counts button objects in the order GetObjects returns them, to index the
                // start-up state. The dictionary key, by contrast, is the instance number.
                int buttonIndex = 0;
                foreach (var deviceObject in _joystick.JoystickDevice.GetObjects())
                {
                    // Check if button              
                    if (deviceObject.ObjectType == ObjectGuid.Button)
                    {
                        var _tempButton = new Button();
                        _tempButton.Name = deviceObject.Name;
                        _tempButton.Offset = deviceObject.Offset;
                        // The starting pressed state is captured so that a button held at start-up
                        // does not fire on the first poll.
                        _tempButton.PreviousState = startState.Buttons[buttonIndex++];
                        _joystick.Buttons[deviceObject.ObjectId.InstanceNumber] = _tempButton;
                    }

                    // Check if axis
                    string _ax = AxisGuidToString(deviceObject.ObjectType);
                    // Only the first object of each axis type is kept, so a second slider is
                    // ignored; polling reads Sliders[0] alone.
                    if (_ax != "" && !_joystick.Axes.ContainsKey(_ax))
                    {
                        var axis = new Axis();
                        axis.Name = deviceObject.Name;
                        // Axes start at 0 rather than their real reading. With the default delta
                        // 1024, an axis resting at 5000 differs by 5000 and is reported on the
                        // first pass.
                        axis.PreviousState = 0;
                        axis.Offset = deviceObject.Offset;
                        _joystick.Axes[_ax] = axis;
                    }
                }
                Joysticks.Add(_joystick);
            }
            // Start thread
            jsthread = new Thread(jsproc);
            // The thread is a foreground thread because IsBackground is left false, so it keeps
            // the process alive until CleanupDirectInput stops it.
            jsthread.Start();
        }

        static Thread jsthread;
        /// <summary>
        /// Checked only between passes, so stopping can take up to one pass plus one sleep.
        /// </summary>
        static bool endjsthread = false;

        static void jsproc()
        {
            while (!endjsthread)
            {
                // The device count is read once per pass from the same list that
                // CleanupDirectInput clears.
                int joystickCount = Joysticks.Count;
                for (int i = 0; i < joystickCount; i++)
                {
                    // The try wraps each device separately. An exception, such as from an
                    // unplugged controller, skips the rest of that device for this pass, and the
                    // device is tried again on the next pass.
                    try
                    {
                        JoystickState jsState = Joysticks[i].JoystickDevice.GetCurrentState();
                    
                         /* BUTTONS CHECKING */
                        int buttonCount = jsState.Buttons.Length;

                        for (int currButton = 0; currButton < buttonCount; currButton++)
                        {
                            // State indexes with no recorded Button are skipped.
                            if (!Joysticks[i].Buttons.ContainsKey(currButton)) continue;
                            // The handler runs before SetState, inside the try. If the handler
                            // throws, the stored state is not updated, and the same change is
                            // reported again on the next pass.
                            if (jsState.Buttons[currButton] != Joysticks[i].Buttons[currButton].PreviousState)
                            {
                                if (JoystickEventHandler != null)
                                    JoystickEventHandler(i, currButton, jsState.Buttons[currButton]);
                                Joysticks[i].Buttons[currButton].SetState(jsState.Buttons[currButton]);
                            }
                        }

                        /* AXIS CHECKING */
                        foreach (KeyValuePair<string, Axis> entry in Joysticks[i].Axes)
                        {
                            bool changed = false;
                            int newState = 0;
                            switch (entry.Key)
                            {
                                case "RxAxis":

                                    // The test uses the absolute difference from the last reported
                                    // value. With a delta of 1024 and PreviousState 0, a reading
                                    // of 800 is ignored, while 1100 is reported and becomes the
                                    // new baseline.
                                    if (Math.Abs(jsState.RotationX - entry.Value.PreviousState) >= MinimumAxisDelta)
                                    {
                                        changed = true;
                                        newState = jsState.RotationX;
                                    }
                                    break;

                                case "RyAxis":
                                    if (Math.Abs(jsState.RotationY - entry.Value.PreviousState) >= MinimumAxisDelta)
                                    {
                                        changed = true;
                                        newState = jsState.RotationY;
                                    }
                                    break;

                                case "RzAxis":
                                    if (Math.Abs(jsState.RotationZ - entry.Value.PreviousState) >= MinimumAxisDelta)
                                    {
                                        changed = true;
                                        newState = jsState.RotationZ;
                                    }
                                    break;

                                case "XAxis":
                                    if (Math.Abs(jsState.X - entry.Value.PreviousState) >= MinimumAxisDelta)
                                    {
                                        changed = true;
                                        newState = jsState.X;
                                    }
                                    break;
                                case "YAxis":
                                    if (Math.Abs(jsState.Y - entry.Value.PreviousState) >= MinimumAxisDelta)
                                    {
                                        changed = true;
                                        newState = jsState.Y;
                                    }
                                    break;

                                case "ZAxis":
                                    if (Math.Abs(jsState.Z - entry.Value.PreviousState) >= MinimumAxisDelta)
                                    {
                                        changed = true;
                                        newState = jsState.Z;
                                    }
                                    break;

                                case "slider":
                                    // Only the first slider value is read, matching the single
                                    // "slider" entry kept during enumeration.
                                    if (Math.Abs(jsState.Sliders[0] - entry.Value.PreviousState) >= MinimumAxisDelta)
                                    {
                                        changed = true;
                                        newState = jsState.Sliders[0];
                                    }
                                    break;
                            }

                            if (changed)
                            {
                                // Unlike buttons, the axis state is stored before the handler
                                // runs, so a handler that throws does not cause the change to be
                                // reported again.
                                entry.Value.SetState(newState);
                                if (JoystickAxisHandler != null)
                                    JoystickAxisHandler(i, entry.Key, newState);
                            }
                        }

                    }
                    catch
                    {
                        // Device is lost
                    }
                }

                // The sleep follows each full pass over all devices, not each device.
                Thread.Sleep(PollSleepTime);
            }
        }

        /// <summary>
        /// The thread is stopped before the devices are released, the list cleared and DirectInput
        /// disposed, so the poller never reads a released device. Join can wait up to one sleep period.
        /// </summary>
        static void CleanupDirectInput()
        {
            if (jsthread != null && jsthread.IsAlive)
            {
                // The flag is set and the thread joined before any device is touched.
                endjsthread = true;
                jsthread.Join();
                // The flag is reset so that a thread started by a later initialization does not
                // exit at once.
                endjsthread = false;
            }

            foreach (JoystickObject jo in Joysticks)
            {
                // Each device is unacquired before it is disposed; disposing marks it as disposed,
                // so the JoystickObject finalizer later skips it.
                jo.JoystickDevice.Unacquire();
                jo.JoystickDevice.Dispose();
            }
            Joysticks.Clear();

            if (directinput != null)
                directinput.Dispose();
        }


        /// <summary>
        /// Button handler arguments are the device index into Joysticks, the button index, and the
        /// new pressed state. It is called on the polling thread, not the caller's thread.
        /// </summary>
        public delegate void void_int_int_bool(int arg1, int arg2, bool arg3);
        /// <summary>
        /// Axis handler arguments are the device index, the axis name from AxisGuidToString, and
        /// the new absolute value. It is also called on the polling thread.
        /// </summary>
        public delegate void void_int_string_int(int arg1, string arg2, int arg3);

        static void_int_int_bool JoystickEventHandler;
        static void_int_string_int JoystickAxisHandler;



    }

}
