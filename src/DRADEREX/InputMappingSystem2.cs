/*
 * Polls the attached DirectInput game controllers on a background thread and reports button,
 * point-of-view hat and axis changes through callbacks supplied by the caller. It also keeps a
 * table between WPF keys and key-name strings, with two converters between those names and
 * readable words. InitializeInputMappingSystem must run first: it fills the key tables, stores the
 * callbacks and thresholds, then enumerates and acquires the controllers, seeds each control's
 * last-known state and starts the polling thread. The thread compares each fresh device state with
 * the stored PreviousState fields and calls a callback only when a control has changed.
 * CleanupInputMappingSystem stops the thread, then releases the devices. All state is static, and
 * the polling thread reads it while the caller's thread can change the poll interval and threshold
 * through SetPollDelta.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Collections.Generic;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Threading;
using System.Windows.Interop;
using SharpDX.DirectInput;

namespace DRADEREX
{
    internal class InputMappingSystem2
    {
        /// <summary>
        /// Last known pressed state of one controller button; the poll loop compares each new
        /// reading against PreviousState to find presses and releases.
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
        }

        /// <summary>
        /// Last value reported for one axis, stored under a name from AxisGuidToString; changes
        /// smaller than MinimumAxisDelta from this value are not reported.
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
        }

        /// <summary>
        /// Last value read from one point-of-view hat; any difference from this value is reported.
        /// </summary>
        public class POV
        {
            public string Name;
            public int Offset;
            public int PreviousState;

            public void SetState(int State)
            {
                PreviousState = State;
            }
        }

        /// <summary>
        /// One acquired controller and its controls. Buttons and POVs are keyed by DirectInput
        /// instance number, which the poll loop matches against positions in the state arrays. Axes
        /// are keyed by axis name, one entry per name.
        /// </summary>
        public class JoystickObject
        {
            public Joystick Device;
            public Dictionary<int, Button> Buttons;
            public Dictionary<int, POV> POVs;
            public Dictionary<string, Axis> Axes;

            public JoystickObject()
            {
                Buttons = new Dictionary<int, Button>();
                Axes = new Dictionary<string, Axis>();
                POVs = new Dictionary<int, POV>();
            }

            /// <summary>
            /// The finalizer releases a device that was never disposed; after CleanupDirectInput
            /// has disposed the device, the IsDisposed check skips the Unacquire.
            /// </summary>
            ~JoystickObject()
            {
                if (Device != null && !Device.IsDisposed) Device.Unacquire();
            }
        }

        /// <summary>
        /// Milliseconds the poll thread sleeps between full passes over all controllers.
        /// </summary>
        static int PollSleepTime;
        /// <summary>
        /// Smallest absolute change from the last reported axis value that counts as movement.
        /// </summary>
        static int MinimumAxisDelta;

        /// <summary>
        /// WPF key to key-name string. Several keys can share one name, so the mapping is not
        /// one-to-one.
        /// </summary>
        public static Dictionary<Key, string> KeyToStringMap;
        public static Dictionary<string, Key> StringToKeyMap;

        /// <summary>
        /// Created by InitializeDirectInput and disposed by CleanupDirectInput.
        /// </summary>
        static DirectInput directinput = null;
        public static List<JoystickObject> Joysticks = null;

        /// <summary>
        /// endjsthread is the stop flag that the poll loop checks once per pass; CleanupDirectInput
        /// sets it and clears it again after the join.
        /// </summary>
        static Thread jsthread = null;
        static bool endjsthread = false;


        /// <summary>
        /// Callback arguments are the controller's index in Joysticks, then the button or hat index
        /// (or the axis name), then the new value.
        /// </summary>
        public delegate void void_int_int_int(int arg1, int arg2, int arg3);
        public delegate void void_int_string_int(int arg1, string arg2, int arg3);

        /// <summary>
        /// Null handlers are allowed; the poll loop still updates the stored state but calls
        /// nothing.
        /// </summary>
        static void_int_int_int JoystickButtonHandler = null;
        static void_int_int_int JoystickPovHandler = null;
        static void_int_string_int JoystickAxisHandler = null;

        
        /// <summary>
        /// Must run before any polling or conversion. It builds both key tables, stores the
        /// callbacks and the poll settings, then opens the devices and starts the thread. The
        /// defaults poll every 200 ms and ignore axis moves under 1024.
        /// </summary>
        public static void InitializeInputMappingSystem(void_int_int_int JsEventHandler = null, void_int_int_int jsPovHandler = null, void_int_string_int jsAxisHandler = null, int SleepTime = 200, int MinimumDelta = 1024)
        {
            KeyToStringMap = new Dictionary<Key, string>();
            KeyToStringMap[Key.A] = "A";
            KeyToStringMap[Key.B] = "B";
            KeyToStringMap[Key.C] = "C";
            KeyToStringMap[Key.D] = "D";
            KeyToStringMap[Key.E] = "E";
            KeyToStringMap[Key.F] = "F";
            KeyToStringMap[Key.G] = "G";
            KeyToStringMap[Key.H] = "H";
            KeyToStringMap[Key.I] = "I";
            KeyToStringMap[Key.J] = "J";
            KeyToStringMap[Key.K] = "K";
            KeyToStringMap[Key.L] = "L";
            KeyToStringMap[Key.M] = "M";
            KeyToStringMap[Key.N] = "N";
            KeyToStringMap[Key.O] = "O";
            KeyToStringMap[Key.P] = "P";
            KeyToStringMap[Key.Q] = "Q";
            KeyToStringMap[Key.R] = "R";
            KeyToStringMap[Key.S] = "S";
            KeyToStringMap[Key.T] = "T";
            KeyToStringMap[Key.U] = "U";
            KeyToStringMap[Key.V] = "V";
            KeyToStringMap[Key.W] = "W";
            KeyToStringMap[Key.X] = "X";
            KeyToStringMap[Key.Y] = "Y";
            KeyToStringMap[Key.Z] = "Z";
            KeyToStringMap[Key.D1] = "1";
            KeyToStringMap[Key.D2] = "2";
            KeyToStringMap[Key.D3] = "3";
            KeyToStringMap[Key.D4] = "4";
            KeyToStringMap[Key.D5] = "5";
            KeyToStringMap[Key.D6] = "6";
            KeyToStringMap[Key.D7] = "7";
            KeyToStringMap[Key.D8] = "8";
            KeyToStringMap[Key.D9] = "9";
            KeyToStringMap[Key.D0] = "0";
            // Numeric keypad digits get VK_NUMPAD names, which keeps them apart from the
            // navigation keys below that use the Num_ names.
            KeyToStringMap[Key.NumPad0] = "VK_NUMPAD0";
            KeyToStringMap[Key.NumPad1] = "VK_NUMPAD1";
            KeyToStringMap[Key.NumPad2] = "VK_NUMPAD2";
            KeyToStringMap[Key.NumPad3] = "VK_NUMPAD3";
            KeyToStringMap[Key.NumPad4] = "VK_NUMPAD4";
            KeyToStringMap[Key.NumPad5] = "VK_NUMPAD5";
            KeyToStringMap[Key.NumPad6] = "VK_NUMPAD6";
            KeyToStringMap[Key.NumPad7] = "VK_NUMPAD7";
            KeyToStringMap[Key.NumPad8] = "VK_NUMPAD8";
            KeyToStringMap[Key.NumPad9] = "VK_NUMPAD9";
            KeyToStringMap[Key.Capital] = "Caps_Lock";
            KeyToStringMap[Key.Divide] = "VK_DIVIDE";
            KeyToStringMap[Key.Multiply] = "VK_MULTIPLY";
            KeyToStringMap[Key.Subtract] = "VK_SUBTRACT";
            KeyToStringMap[Key.Add] = "VK_ADD";
            KeyToStringMap[Key.Decimal] = "VK_DECIMAL";
            KeyToStringMap[Key.Back] = "Backspace";
            KeyToStringMap[Key.Tab] = "Tab";
            KeyToStringMap[Key.Pause] = "VK_PAUSE";
            KeyToStringMap[Key.Oem4] = "VK_LBRACKET";
            KeyToStringMap[Key.Oem6] = "VK_RBRACKET";
            KeyToStringMap[Key.OemPlus] = "VK_PLUS";
            KeyToStringMap[Key.OemPeriod] = "VK_PERIOD";
            KeyToStringMap[Key.Oem3] = "VK_TILDE";
            KeyToStringMap[Key.OemComma] = "VK_COMMA";
            KeyToStringMap[Key.Oem1] = "VK_SEMICOLON";
            KeyToStringMap[Key.Oem7] = "VK_QUOTE";
            KeyToStringMap[Key.Return] = "Enter";
            // Left and right modifier keys share one name, so the reverse table can return only
            // one of each pair.
            KeyToStringMap[Key.LeftShift] = "Shift";
            KeyToStringMap[Key.RightShift] = "Shift";
            KeyToStringMap[Key.LeftCtrl] = "Ctrl";
            KeyToStringMap[Key.RightCtrl] = "Ctrl";
            KeyToStringMap[Key.LeftAlt] = "Alt";
            KeyToStringMap[Key.RightAlt] = "Alt";
            KeyToStringMap[Key.Oem102] = "VK_BACKSLASH";
            KeyToStringMap[Key.Oem2] = "VK_SLASH";
            KeyToStringMap[Key.OemMinus] = "VK_MINUS";
            KeyToStringMap[Key.Scroll] = "Scroll_Lock";
            KeyToStringMap[Key.Return] = "Enter";
            KeyToStringMap[Key.Escape] = "Esc";
            KeyToStringMap[Key.F1] = "F1";
            KeyToStringMap[Key.F2] = "F2";
            KeyToStringMap[Key.F3] = "F3";
            KeyToStringMap[Key.F4] = "F4";
            KeyToStringMap[Key.F5] = "F5";
            KeyToStringMap[Key.F6] = "F6";
            KeyToStringMap[Key.F7] = "F7";
            KeyToStringMap[Key.F8] = "F8";
            KeyToStringMap[Key.F9] = "F9";
            KeyToStringMap[Key.F10] = "F10";
            KeyToStringMap[Key.F11] = "F11";
            KeyToStringMap[Key.F12] = "F12";
            KeyToStringMap[Key.Space] = "Space";
            // Arrow and navigation keys map to numeric keypad names such as Num_4;
            // ConvertVKeyToHumanReadableKey turns these back into words such as leftarrow.
            KeyToStringMap[Key.Left] = "Num_4";
            KeyToStringMap[Key.Right] = "Num_6";
            KeyToStringMap[Key.Up] = "Num_8";
            KeyToStringMap[Key.Down] = "Num_2";
            KeyToStringMap[Key.Insert] = "Num_0";
            KeyToStringMap[Key.Delete] = "Num_del";
            KeyToStringMap[Key.Home] = "Num_7";
            KeyToStringMap[Key.End] = "Num_1";
            KeyToStringMap[Key.Prior] = "Num_9";
            KeyToStringMap[Key.Next] = "Num_3";

            StringToKeyMap = new Dictionary<string, Key>();
            // Builds the reverse table. A name shared by several keys is added once, for whichever
            // pair enumeration yields first, and the later duplicates are skipped so Add never
            // throws.
            foreach (KeyValuePair<Key, string> i in KeyToStringMap)
            {
                if (!StringToKeyMap.ContainsKey(i.Value)) StringToKeyMap.Add(i.Value, i.Key);
            }

            // The settings and callbacks are stored before InitializeDirectInput, because the
            // seeding pass there already uses MinimumAxisDelta and the thread it starts reads all
            // of them.
            PollSleepTime = SleepTime;
            JoystickButtonHandler = JsEventHandler;
            JoystickPovHandler = jsPovHandler;
            JoystickAxisHandler = jsAxisHandler;
            MinimumAxisDelta = MinimumDelta;

            InitializeDirectInput();
        }

        /// <summary>
        /// Turns stored key names into readable text through case-sensitive substring replacements
        /// done in sequence, so the order decides the result. The Num_ navigation names become
        /// words before the VK_NUMPAD names are turned into Num_ names. For example, "VK_NUMPAD7"
        /// passes the Num_7 step unchanged and ends as "Num_7", while a stored "Num_7" becomes
        /// "home".
        /// </summary>
        public static string ConvertVKeyToHumanReadableKey(string Key)
        {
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
            Key = Key.Replace("Num_7", "home");
            Key = Key.Replace("Num_1", "end");
            Key = Key.Replace("Num_9", "pageup");
            Key = Key.Replace("Num_3", "pagedown");
            Key = Key.Replace("Num_0", "insert");
            Key = Key.Replace("Num_del", "delete");
            Key = Key.Replace("Num_8", "uparrow");
            Key = Key.Replace("Num_2", "downarrow");
            Key = Key.Replace("Num_4", "leftarrow");
            Key = Key.Replace("Num_6", "rightarrow");
            // These must come after the Num_ to word steps; if they came first, a numpad "Num_7"
            // would go on to become "home".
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
        /// Reverses ConvertVKeyToHumanReadableKey with the same kind of ordered substring
        /// replacements. The uppercase VK_ text produced by early steps is not matched again by the
        /// later lowercase patterns such as "add" or "divide", because Replace is case-sensitive.
        /// </summary>
        public static string ConvertHumanReadableKeyToVKey(string Key)
        {
            Key = Key.Replace("-", "VK_MINUS");
            Key = Key.Replace("\\", "VK_BACKSLASH");
            Key = Key.Replace("/", "VK_SLASH");
            Key = Key.Replace("'", "VK_QUOTE");
            Key = Key.Replace(";", "VK_SEMICOLON");
            Key = Key.Replace(",", "VK_COMMA");
            Key = Key.Replace("`", "VK_TILDE");
            Key = Key.Replace(".", "VK_PERIOD");
            Key = Key.Replace("=", "VK_PLUS");
            Key = Key.Replace("]", "VK_RBRACKET");
            Key = Key.Replace("[", "VK_LBRACKET");
            Key = Key.Replace("pause", "VK_PAUSE");
            Key = Key.Replace("add", "VK_ADD");
            Key = Key.Replace("subtract", "VK_SUBTRACT");
            Key = Key.Replace("divide", "VK_DIVIDE");
            // The Num_ digits become VK_NUMPAD names before the words become Num_ names, so "home"
            // ends as "Num_7", not "VK_NUMPAD7", while a typed "Num_7" ends as "VK_NUMPAD7".
            Key = Key.Replace("Num_0", "VK_NUMPAD0");
            Key = Key.Replace("Num_1", "VK_NUMPAD1");
            Key = Key.Replace("Num_2", "VK_NUMPAD2");
            Key = Key.Replace("Num_3", "VK_NUMPAD3");
            Key = Key.Replace("Num_4", "VK_NUMPAD4");
            Key = Key.Replace("Num_5", "VK_NUMPAD5");
            Key = Key.Replace("Num_6", "VK_NUMPAD6");
            Key = Key.Replace("Num_7", "VK_NUMPAD7");
            Key = Key.Replace("Num_8", "VK_NUMPAD8");
            Key = Key.Replace("Num_9", "VK_NUMPAD9");
            Key = Key.Replace("home", "Num_7");
            Key = Key.Replace("end", "Num_1");
            Key = Key.Replace("pageup", "Num_9");
            Key = Key.Replace("pagedown", "Num_3");
            Key = Key.Replace("insert", "Num_0");
            Key = Key.Replace("delete", "Num_del");
            Key = Key.Replace("uparrow", "Num_8");
            Key = Key.Replace("downarrow", "Num_2");
            Key = Key.Replace("leftarrow", "Num_4");
            Key = Key.Replace("rightarrow", "Num_6");
            return Key;
        }
        
        /// <summary>
        /// Stops polling and releases the devices. The key tables stay filled.
        /// </summary>
        public static void CleanupInputMappingSystem()
        {
            CleanupDirectInput();
        }

        /// <summary>
        /// Takes effect on the poll thread's next pass, because the loop reads both fields on every
        /// iteration.
        /// </summary>
        public static void SetPollDelta(int poll, int delta)
        {
            PollSleepTime = poll;
            MinimumAxisDelta = delta;
        }


        /// <summary>
        /// Gives the name used as a key in JoystickObject.Axes and passed to the axis callback. The
        /// empty string marks an object that is not one of the seven handled axis types, and
        /// callers skip it.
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
            return "";
        }

        private static void InitializeDirectInput()
        {
            directinput = new DirectInput();
            Joysticks = new List<JoystickObject>();

            // Only controllers attached at this moment are opened; a controller plugged in later
            // is not polled until the system is initialized again.
            foreach (var deviceInstance in directinput.GetDevices(DeviceClass.GameControl, DeviceEnumerationFlags.AttachedOnly))
            {
                JoystickObject jo = new JoystickObject();
                jo.Device = new Joystick(directinput, deviceInstance.InstanceGuid);
                // Absolute mode makes the axis readings positions rather than movement since the
                // last read, which the delta comparison relies on.
                jo.Device.Properties.AxisMode = DeviceAxisMode.Absolute;
                // The device must be acquired before GetCurrentState can be read here and in the
                // poll loop.
                jo.Device.Acquire();

                JoystickState jsstate = jo.Device.GetCurrentState();

                foreach (var deviceObject in jo.Device.GetObjects())
                {
                    int cntr = 0;
                    if (deviceObject.ObjectType == ObjectGuid.Button)
                    {
                        Button b = new Button();
                        b.Name = deviceObject.Name;
                        b.Offset = deviceObject.Offset;
                        b.PreviousState = jsstate.Buttons[cntr++];
                        // Keyed by instance number, so a later object with the same number
                        // replaces the earlier entry.
                        jo.Buttons[deviceObject.ObjectId.InstanceNumber] = b;
                    }

                    cntr = 0;
                    if (deviceObject.ObjectType == ObjectGuid.PovController)
                    {
                        POV povc = new POV();
                        povc.Name = deviceObject.Name;
                        povc.Offset = deviceObject.Offset;
                        povc.PreviousState = jsstate.PointOfViewControllers[cntr++];
                        jo.POVs[deviceObject.ObjectId.InstanceNumber] = povc;
                    }

                    string axisname = AxisGuidToString(deviceObject.ObjectType);
                    // Only the first object of each axis type is kept; for sliders the poll loop
                    // reads only Sliders[0].
                    if (axisname != "" && !jo.Axes.ContainsKey(axisname))
                    {
                        Axis ax = new Axis();
                        ax.Name = deviceObject.Name;
                        // Zero is only a starting point; the seeding pass below replaces it with
                        // the live position when that is far enough from zero.
                        ax.PreviousState = 0;
                        ax.Offset = deviceObject.Offset;
                        jo.Axes[axisname] = ax;
                    }
                }

                Joysticks.Add(jo);
            }


            // Second pass: it seeds every stored state from a fresh reading, so the first poll
            // reports only real changes and not every control held at startup.
            int cnt = Joysticks.Count;

            for (int j = 0; j < cnt; j++)
            {
                try
                {
                    JoystickState jsstate = Joysticks[j].Device.GetCurrentState();

                    int bcnt = jsstate.Buttons.Length;

                    for (int i = 0; i < bcnt; i++)
                    {
                        // Button i in the state array matches the entry with instance number i;
                        // instance numbers with no slot in the array keep their earlier value.
                        if (Joysticks[j].Buttons.ContainsKey(i)) Joysticks[j].Buttons[i].SetState(jsstate.Buttons[i]);
                    }

                    bcnt = jsstate.PointOfViewControllers.Length;

                    for (int i = 0; i < bcnt; i++)
                    {
                        if (Joysticks[j].POVs.ContainsKey(i)) Joysticks[j].POVs[i].SetState(jsstate.PointOfViewControllers[i]);
                    }

                    foreach (KeyValuePair<string, Axis> k in Joysticks[j].Axes)
                    {
                        // PreviousState is still 0 here, so an axis takes its live value only if
                        // that value is at least MinimumAxisDelta from zero. With the default
                        // 1024, X = 32767 is stored as 32767, but X = 500 leaves 0 until a later
                        // move crosses the threshold.
                        int v = 0;
                        switch (k.Key)
                        {
                            case "RxAxis": if (Math.Abs(jsstate.RotationX - k.Value.PreviousState) >= MinimumAxisDelta) v = jsstate.RotationX; break;
                            case "RyAxis": if (Math.Abs(jsstate.RotationY - k.Value.PreviousState) >= MinimumAxisDelta) v = jsstate.RotationY; break;
                            case "RzAxis": if (Math.Abs(jsstate.RotationZ - k.Value.PreviousState) >= MinimumAxisDelta) v = jsstate.RotationZ; break;
                            case "XAxis": if (Math.Abs(jsstate.X - k.Value.PreviousState) >= MinimumAxisDelta) v = jsstate.X; break;
                            case "YAxis": if (Math.Abs(jsstate.Y - k.Value.PreviousState) >= MinimumAxisDelta) v = jsstate.Y; break;
                            case "ZAxis": if (Math.Abs(jsstate.Z - k.Value.PreviousState) >= MinimumAxisDelta) v = jsstate.Z; break;
                            case "slider": if (Math.Abs(jsstate.Sliders[0] - k.Value.PreviousState) >= MinimumAxisDelta) v = jsstate.Sliders[0]; break;
                        }
                        // An exception from one device ends that device's seeding at that point,
                        // and the catch moves on to the next device.
                        k.Value.SetState(v);

                    }
                }
                catch
                {

                }
            }

            // The thread starts only after the list and all seeded states are complete, because
            // jsproc reads them at once.
            jsthread = new Thread(new ThreadStart(jsproc));
            jsthread.Start();
        }


        /// <summary>
        /// Poll loop on the background thread. Each pass reads every controller, fires callbacks
        /// for changed controls, then sleeps. Callbacks run on this thread, not on the WPF UI
        /// thread, so a handler that touches UI elements has to go through the Dispatcher. An
        /// exception from one device skips the rest of that device for this pass only.
        /// </summary>
        private static void jsproc()
        {
            while (!endjsthread)
            {
                // The count is read fresh on each pass.
                int cnt = Joysticks.Count;

                for (int j = 0; j < cnt; j++)
                {
                    try
                    {
                        JoystickState jsstate = Joysticks[j].Device.GetCurrentState();

                        int bcnt = jsstate.Buttons.Length;
                        // For devices whose instance name contains either of these two strings,
                        // only the first 33 buttons are checked, so button indexes of 33 and above
                        // are never reported for them.
                        if (Joysticks[j].Device.Properties.InstanceName.Contains("X-56") || Joysticks[j].Device.Properties.InstanceName.Contains("X-55")) if (bcnt > 33) bcnt = 33;

                        for (int i = 0; i < bcnt; i++)
                        {
                            if (Joysticks[j].Buttons.ContainsKey(i))
                            {
                                // True when the pressed state differs from the stored one, so both
                                // presses and releases are reported.
                                if ((jsstate.Buttons[i] && !Joysticks[j].Buttons[i].PreviousState) || (!jsstate.Buttons[i] && Joysticks[j].Buttons[i].PreviousState))
                                {
                                    int v = 0;
                                    if (jsstate.Buttons[i]) v = 1;
                                    // The value passed is 1 for a press and 0 for a release.
                                    if (JoystickButtonHandler != null) JoystickButtonHandler(j, i, v);
                                    // The state is stored after the callback returns, so a handler
                                    // that throws leaves the old state and the same change is
                                    // reported again on the next pass.
                                    Joysticks[j].Buttons[i].SetState(jsstate.Buttons[i]);
                                }
                            }
                        }

                        bcnt = jsstate.PointOfViewControllers.Length;

                        for (int i = 0; i < bcnt; i++)
                        {
                            if (Joysticks[j].POVs.ContainsKey(i))
                            {
                                // Any difference counts, including a return to the centered
                                // reading.
                                if (jsstate.PointOfViewControllers[i] != Joysticks[j].POVs[i].PreviousState)
                                {
                                    if (JoystickPovHandler != null) JoystickPovHandler(j, i, jsstate.PointOfViewControllers[i]);
                                    Joysticks[j].POVs[i].SetState(jsstate.PointOfViewControllers[i]);
                                }
                            }
                        }

                        // Movement is measured from the last reported value, not the last reading.
                        // With delta 1024 and a stored 10000, readings of 10800 report nothing;
                        // 11100 reports 11100 and becomes the new base, so slow drift is reported
                        // once it adds up to the threshold.
                        foreach (KeyValuePair<string, Axis> k in Joysticks[j].Axes)
                        {
                            bool chk = false;
                            int v = 0;
                            switch (k.Key)
                            {
                                case "RxAxis": if (Math.Abs(jsstate.RotationX - k.Value.PreviousState) >= MinimumAxisDelta) { chk = true; v = jsstate.RotationX; }; break;
                                case "RyAxis": if (Math.Abs(jsstate.RotationY - k.Value.PreviousState) >= MinimumAxisDelta) { chk = true; v = jsstate.RotationY; }; break;
                                case "RzAxis": if (Math.Abs(jsstate.RotationZ - k.Value.PreviousState) >= MinimumAxisDelta) { chk = true; v = jsstate.RotationZ; }; break;
                                case "XAxis": if (Math.Abs(jsstate.X - k.Value.PreviousState) >= MinimumAxisDelta) { chk = true; v = jsstate.X; }; break;
                                case "YAxis": if (Math.Abs(jsstate.Y - k.Value.PreviousState) >= MinimumAxisDelta) { chk = true; v = jsstate.Y; }; break;
                                case "ZAxis": if (Math.Abs(jsstate.Z - k.Value.PreviousState) >= MinimumAxisDelta) { chk = true; v = jsstate.Z; }; break;
                                case "slider": if (Math.Abs(jsstate.Sliders[0] - k.Value.PreviousState) >= MinimumAxisDelta) { chk = true; v = jsstate.Sliders[0]; }; break;
                            }
                            // chk is needed because 0 is a valid axis value, so v alone cannot
                            // show whether a change was found.
                            if (chk)
                            {
                                k.Value.SetState(v);
                                // Here the stored state is updated before the callback runs,
                                // unlike buttons and hats.
                                if (JoystickAxisHandler != null) JoystickAxisHandler(j, k.Key, v);
                            }

                        }
                    }
                    catch
                    {

                    }
                }

                // Polling rate is set only by this sleep; the time spent reading devices is added
                // on top.
                Thread.Sleep(PollSleepTime);
            }
        }

        

        /// <summary>
        /// Stops the thread before touching the devices, so the loop is never reading a device that
        /// is being disposed.
        /// </summary>
        private static void CleanupDirectInput()
        {
            // The flag is cleared again after the join so that a later initialization can start a
            // new loop that does not exit at once.
            if (jsthread != null && jsthread.IsAlive)
            {
                endjsthread = true;
                jsthread.Join();
                endjsthread = false;
            }


            // The thread has already exited here, so releasing the devices and clearing the list
            // cannot race with the poll loop.
            foreach (JoystickObject jo in Joysticks)
            {
                // Devices are released and disposed before the DirectInput object that created
                // them.
                jo.Device.Unacquire();
                jo.Device.Dispose();
            }
            // The list is emptied but kept, so any code still holding the Joysticks reference sees
            // no devices.
            Joysticks.Clear();

            if(directinput != null) directinput.Dispose();  
        }
    }
}
