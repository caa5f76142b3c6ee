/*
 * Each class holds one input binding and converts it to and from strings. The older class binds a
 * keyboard combination or one joystick button. The second class binds a keyboard combination, one
 * or two joystick buttons, or a POV with a value. The third binds a joystick axis with a reverse
 * flag. Each object starts from Clear's empty state and is filled by parsing a saved string or by
 * capture calls (AddKey, AddEvent, AddAxis) that refuse input once the slot is full;
 * GenerateDataString writes it back and GenerateHumanReadableString renders it for display. Saved
 * fields are comma-separated, so commas inside names are written as VK_COMMA and turned back on
 * load, and key tokens go through the StringToKeyMap and KeyToStringMap of InputMappingSystem or
 * InputMappingSystem2.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using SharpDX.DirectInput;

namespace DRADEREX
{
    [Obsolete("This has been replaced by KeyButtonMappingInstance2 to allow support for the POV switch.")]
    class KeyButtonMappingInstance
    {
        /// <summary>
        /// A slot holds either keys or a joystick button: the first successful AddKey or AddEvent
        /// sets the mode, and CanAcceptKeys or CanAcceptEvent then refuses the other kind until
        /// Clear.
        /// </summary>
        enum MappingMode
        {
            MappingMode_Indeterminate,
            MappingMode_Keys,
            MappingMode_Joystick
        }

        MappingMode Mode;
        string JoystickName;
        string ButtonName;
        /// <summary>
        /// Guid.Empty here or -1 in ButtonID means no button is bound; HasEvent needs both to be
        /// set.
        /// </summary>
        Guid InstanceGuid;
        int ButtonID;
        /// <summary>
        /// These public flags are only reset by Clear; nothing else in this class reads them.
        /// </summary>
        public bool cmod;
        public bool amod;
        public bool smod;
        public bool bmod;
        public bool brmod;

        /// <summary>
        /// Used as a set: only the keys matter, and AddKey always stores true.
        /// </summary>
        Dictionary<Key, bool> Keys;

        public KeyButtonMappingInstance()
        {
            Mode = MappingMode.MappingMode_Indeterminate;
            Keys = new Dictionary<Key, bool>();
            // Clear also sets Mode back to Indeterminate, so the assignment above is repeated on
            // purpose-free ground; every later load starts from this same state.
            Clear();
        }

        /// <summary>
        /// Accepts "button:Joystick,Button,{guid},id" or "key:K1+K2"; any other text leaves the
        /// slot cleared. Loading always starts with Clear, so a failed load never keeps the old
        /// binding.
        /// </summary>
        public void LoadFromDataString(string Data)
        {
            Clear();
            if (Data == "")
            {
                return;
            }

            // The prefix is tested on a lowered copy, but the fields are cut from the original
            // Data so joystick and button names keep their case.
            string s = Data.ToLower();

            if (s.StartsWith("button:", StringComparison.CurrentCultureIgnoreCase))
            {
                Mode = MappingMode.MappingMode_Joystick;
                string datastr = Data.Substring(7);
                string[] splitdata = datastr.Split(',');
                // GenerateDataString escapes commas in names, which keeps exactly four parts. Any
                // other count leaves joystick mode with cleared fields, so HasEvent is false and
                // the slot writes back as "".
                if (splitdata.Length == 4)
                {
                    Guid guid = Guid.Empty;
                    int buttonid = -1;
                    try {
                        // A failed parse leaves guid as Guid.Empty, so HasEvent stays false even
                        // though the names are filled.
                        Guid.TryParse(splitdata[2], out guid);
                        Int32.TryParse(splitdata[3], out buttonid);
                        JoystickName = splitdata[0].Replace("VK_COMMA", ",");
                        ButtonName = splitdata[1].Replace("VK_COMMA", ",");
                        InstanceGuid = guid;
                        ButtonID = buttonid;
                    } catch { } // probably corrupted, ignore
                }
            }
            else if (s.StartsWith("key:", StringComparison.CurrentCultureIgnoreCase))
            {
                Mode = MappingMode.MappingMode_Keys;
                string datastr = Data.Substring(4);
                string[] datasplit = datastr.Split('+');
                foreach (string k in datasplit)
                {
                    // Unknown tokens are skipped, and AddKey enforces the key limit, so
                    // "key:A+B+C" keeps only A and B when neither Shift nor Ctrl is among them.
                    if (InputMappingSystem.StringToKeyMap.ContainsKey(k)) AddKey(InputMappingSystem.StringToKeyMap[k]);
                }
            }
            else
            {
                // Badly formed data string, just fail silently!
            }
        }

        /// <summary>
        /// Produces the format LoadFromDataString reads, e.g. joystick "Stick, X", button
        /// "Trigger", id 0 gives "button:StickVK_COMMA X,Trigger,{guid},0", with the Guid in braces
        /// from format "B". Returns "" when nothing is bound.
        /// </summary>
        public string GenerateDataString()
        {
            if (HasEvent() || HasKeys())
            {
                if (Mode == MappingMode.MappingMode_Keys) return "key:" + GenerateVKeyString();
                if (Mode == MappingMode.MappingMode_Joystick) return "button:" + JoystickName.Replace(",", "VK_COMMA") + "," + ButtonName.Replace(",", "VK_COMMA") + "," + InstanceGuid.ToString("B") + "," + ButtonID.ToString();
            }

            return "";

        }
        /// <summary>
        /// Joystick bindings render as "Joystick, Button"; key bindings go through
        /// ConvertVKeyToHumanReadableKey.
        /// </summary>
        public string GenerateHumanReadableString()
        {
            if (HasEvent() || HasKeys())
            {
                if (Mode == MappingMode.MappingMode_Keys) return GenerateHumanReadableKeyString();
                if (Mode == MappingMode.MappingMode_Joystick) return JoystickName + ", " + ButtonName;
            }

            return "";
        }

        public void Clear()
        {
            Keys.Clear();
            InstanceGuid = Guid.Empty;
            JoystickName = "";
            ButtonName = "";
            ButtonID = -1;
            Mode = MappingMode.MappingMode_Indeterminate;
            cmod = false;
            amod = false;
            smod = false;
            bmod = false;
            brmod = false;

        }

        /// <summary>
        /// Returns true only outside key mode and while no complete button is bound, so a bound
        /// button must be cleared before another is accepted.
        /// </summary>
        public bool CanAcceptEvent()
        {
            if (Mode == MappingMode.MappingMode_Keys)
                return false;
            else if (InstanceGuid == Guid.Empty || ButtonID == -1)
                return true;
            else
                return false;
        }

        public int GetButtonID()
        {
            return ButtonID;
        }

        /// <summary>
        /// Stores the button and switches to joystick mode, returning true only when the event was
        /// taken.
        /// </summary>
        public bool AddEvent(Guid InstanceGUID, int ButtonId, string Joystickname, string Buttonname)
        {
            if (CanAcceptEvent() && (InstanceGuid != InstanceGUID || ButtonID != ButtonId))
            {
                InstanceGuid = InstanceGUID;
                ButtonID = ButtonId;
                JoystickName = Joystickname;
                ButtonName = Buttonname;

                Mode = MappingMode.MappingMode_Joystick;

                return true;
            }
            else return false;
        }

        public bool HasEvent()
        {
            if (InstanceGuid == Guid.Empty || ButtonID == -1) return false;
            else return true;
        }

        /// <summary>
        /// The count is taken before the new key is added. With Shift or Ctrl already held, up to
        /// three keys fit (Ctrl, A, B); otherwise two, and adding Shift as the second key still
        /// succeeds and then allows a third. Alt does not raise the limit.
        /// </summary>
        bool CanAcceptKeys()
        {
            if (Mode == MappingMode.MappingMode_Joystick)
                return false;
            else
            {
                if ((Keys.ContainsKey(Key.LeftShift) || Keys.ContainsKey(Key.RightShift) || Keys.ContainsKey(Key.LeftCtrl)) || Keys.ContainsKey(Key.RightCtrl))
                {
                    if (Keys.Count < 3) return true;
                }
                else
                {
                    if (Keys.Count < 2) return true;
                }
                return false;
            }
        }

        public Dictionary<Key, bool> GetKeys() { return Keys; }

        /// <summary>
        /// Joins the mapped names with "+" in the dictionary's enumeration order; this is the text
        /// after "key:" in the saved string.
        /// </summary>
        string GenerateVKeyString()
        {
            if (Mode != MappingMode.MappingMode_Keys)
            {
                return "";
            }
            else
            {
                string s = "";
                foreach (KeyValuePair<Key, bool> kvp in Keys)
                {
                    if (s != "") s += "+";
                    s += InputMappingSystem.KeyToStringMap[kvp.Key];
                }
                return s;
            }
        }

        string GenerateHumanReadableKeyString()
        {
            if (Mode != MappingMode.MappingMode_Keys)
            {
                return "";
            }
            else
                return InputMappingSystem.ConvertVKeyToHumanReadableKey(GenerateVKeyString());
        }

        /// <summary>
        /// A key must exist in KeyToStringMap so it can be written back; duplicates and keys beyond
        /// CanAcceptKeys' limit are refused with false.
        /// </summary>
        public bool AddKey(Key e)
        {
            if (InputMappingSystem.KeyToStringMap.ContainsKey(e) && CanAcceptKeys() && !Keys.ContainsKey(e))
            {
                Keys[e] = true;
                Mode = MappingMode.MappingMode_Keys;
                return true;
            }
            else
                return false;
        }

        public bool HasKeys()
        {
            return Keys.Count > 0;
        }

    }

    /// <summary>
    /// Same slot model as the older class, extended with an optional second button (multi_b) and a
    /// POV binding that also stores a value, plus a prefix-free key format for INI storage.
    /// </summary>
    class KeyButtonMappingInstance2
    {
        enum MappingMode
        {
            MappingMode_Indeterminate,
            MappingMode_Keys,
            MappingMode_Joystick
        }

        MappingMode Mode;
        string JoystickName;
        string ButtonName;
        /// <summary>
        /// Second button, used only when multi_b is set; -1 and "" mean none.
        /// </summary>
        string Button2Name;
        string POVName;
        Guid InstanceGuid;
        int ButtonID;
        int Button2ID;
        /// <summary>
        /// POV binding: POVID -1 means none; Data holds the value saved with it and is -1 after
        /// Clear.
        /// </summary>
        int POVID;
        int Data;
        public bool cmod;
        public bool amod;
        public bool smod;
        public bool bmod;
        public bool brmod;
        /// <summary>
        /// When true, AddEvent takes a second button after the first, CanAcceptEvent stays open
        /// until it arrives, and the display joins both names with "|".
        /// </summary>
        public bool multi_b;
        Dictionary<Key, bool> Keys;

        public KeyButtonMappingInstance2()
        {
            Mode = MappingMode.MappingMode_Indeterminate;
            Keys = new Dictionary<Key, bool>();
            Clear();
        }

        /// <summary>
        /// Reads a bare "K1+K2" list without the "key:" prefix, the form GenerateINIString writes
        /// for key bindings; unknown tokens are skipped and AddKey applies the key limit.
        /// </summary>
        public void LoadFromINIString(string Data)
        {
            Clear();
            if (Data == "")
            {
                return;
            }

            Mode = MappingMode.MappingMode_Keys;
            string[] datasplit = Data.Split('+');
            foreach (string k in datasplit)
            {
                if (InputMappingSystem2.StringToKeyMap.ContainsKey(k)) AddKey(InputMappingSystem2.StringToKeyMap[k]);
            }


        }

        /// <summary>
        /// Accepts "button:" with four fields, "pov:" with five, or "key:"; anything else leaves
        /// the slot cleared.
        /// </summary>
        public void LoadFromDataString(string Data)
        {
            Clear();
            if (Data == "")
            {
                return;
            }

            string s = Data.ToLower();

            if (s.StartsWith("button:", StringComparison.CurrentCultureIgnoreCase))
            {
                Mode = MappingMode.MappingMode_Joystick;
                string datastr = Data.Substring(7);
                string[] splitdata = datastr.Split(',');
                if (splitdata.Length == 4)
                {
                    Guid guid = Guid.Empty;
                    int buttonid = -1;
                    try
                    {
                        Guid.TryParse(splitdata[2], out guid);
                        Int32.TryParse(splitdata[3], out buttonid);
                        JoystickName = splitdata[0].Replace("VK_COMMA", ",");
                        ButtonName = splitdata[1].Replace("VK_COMMA", ",");
                        InstanceGuid = guid;
                        ButtonID = buttonid;
                    }
                    catch { } // probably corrupted, ignore
                }
            }
            // This test is separate from the button branch, so a button string also runs through
            // this chain and ends in the empty else without further change.
            if (s.StartsWith("pov:", StringComparison.CurrentCultureIgnoreCase))
            {
                Mode = MappingMode.MappingMode_Joystick;
                string datastr = Data.Substring(4);
                string[] splitdata = datastr.Split(',');
                // Fields are joystick, POV name, Guid, POV id and value; a missing or unparsable
                // value leaves Data at 0, since TryParse writes 0 on failure.
                if (splitdata.Length == 5)
                {
                    Guid guid = Guid.Empty;
                    int povid = -1;
                    try
                    {
                        Guid.TryParse(splitdata[2], out guid);
                        Int32.TryParse(splitdata[3], out povid);
                        JoystickName = splitdata[0].Replace("VK_COMMA", ",");
                        POVName = splitdata[1].Replace("VK_COMMA", ",");
                        InstanceGuid = guid;
                        POVID = povid;
                        int dat = 0;
                        int.TryParse(splitdata[4], out dat);
                        this.Data = dat;
                    }
                    catch { } // probably corrupted, ignore
                }
            }
            else if (s.StartsWith("key:", StringComparison.CurrentCultureIgnoreCase))
            {
                Mode = MappingMode.MappingMode_Keys;
                string datastr = Data.Substring(4);
                string[] datasplit = datastr.Split('+');
                foreach (string k in datasplit)
                {
                    if (InputMappingSystem2.StringToKeyMap.ContainsKey(k)) AddKey(InputMappingSystem2.StringToKeyMap[k]);
                }
            }
            else
            {
                // Badly formed data string, just fail silently!
            }
        }

        /// <summary>
        /// A button binding is written before a POV one, so when both ids are set the POV is lost
        /// on save. Format: "pov:Joystick,POV,{guid},id,value".
        /// </summary>
        public string GenerateDataString()
        {
            if (HasEvent() || HasKeys())
            {
                if (Mode == MappingMode.MappingMode_Keys) return "key:" + GenerateVKeyString();
                if (Mode == MappingMode.MappingMode_Joystick)
                {
                    if (ButtonName != "" && ButtonID != -1)
                        return "button:" + JoystickName.Replace(",", "VK_COMMA") + "," + ButtonName.Replace(",", "VK_COMMA") + "," + InstanceGuid.ToString("B") + "," + ButtonID.ToString();
                    if (POVName != "" && POVID != -1)
                        return "pov:" + JoystickName.Replace(",", "VK_COMMA") + "," + POVName.Replace(",", "VK_COMMA") + "," + InstanceGuid.ToString("B") + "," + POVID.ToString() + "," + Data.ToString();
                }
            }

            return "";

        }

        /// <summary>
        /// Differs from GenerateDataString only for keys, which are written without the "key:"
        /// prefix to match LoadFromINIString.
        /// </summary>
        public string GenerateINIString()
        {
            if (HasEvent() || HasKeys())
            {
                if (Mode == MappingMode.MappingMode_Keys)
                    return GenerateVKeyString();
                else if (Mode == MappingMode.MappingMode_Joystick)
                {
                    if (ButtonName != "" && ButtonID != -1)
                        return "button:" + JoystickName.Replace(",", "VK_COMMA") + "," + ButtonName.Replace(",", "VK_COMMA") + "," + InstanceGuid.ToString("B") + "," + ButtonID.ToString();
                    if (POVName != "" && POVID != -1)
                        return "pov:" + JoystickName.Replace(",", "VK_COMMA") + "," + POVName.Replace(",", "VK_COMMA") + "," + InstanceGuid.ToString("B") + "," + POVID.ToString() + "," + Data.ToString();
                }
            }

            return "";

        }

        public string GenerateHumanReadableString()
        {
            if (HasEvent() || HasKeys())
            {
                // Mode is inferred when still unset; HasEvent is tested last, so a joystick
                // binding wins when both are present.
                if (Mode == MappingMode.MappingMode_Indeterminate)
                {
                    if (HasKeys()) Mode = MappingMode.MappingMode_Keys;
                    if (HasEvent()) Mode = MappingMode.MappingMode_Joystick;
                }

                if (Mode == MappingMode.MappingMode_Keys) return GenerateHumanReadableKeyString();
                if (Mode == MappingMode.MappingMode_Joystick && HasEvent())
                {
                    if (ButtonName != "" && ButtonID != -1)
                    {
                        // With multi_b the result is "Joystick, Button1|Button2"; a POV renders as
                        // "Joystick, POV:value".
                        if (!multi_b) return JoystickName + ", " + ButtonName;
                        else return JoystickName + ", " + ButtonName + "|" + Button2Name;
                    }

                    if (POVName != "" && POVID != -1)
                        return JoystickName + ", " + POVName + ":" + Data.ToString();
                }

                // Reached only when keys are held while in joystick mode, e.g. after CopyJ onto a
                // slot that already had keys, since the outer test needs one of the two.
                if (Mode == MappingMode.MappingMode_Joystick && (HasEvent() == false))
                {
                    return "UNMAPPED";
                }
            }

            return "";
        }

        /// <summary>
        /// Resets all ids to -1, names to "", flags to false and Mode to Indeterminate; the
        /// constructor relies on this for its starting state.
        /// </summary>
        public void Clear()
        {
            Keys.Clear();
            InstanceGuid = Guid.Empty;
            JoystickName = "";
            ButtonName = "";
            ButtonID = -1;
            Button2Name = "";
            Button2ID = -1;
            POVID = -1;
            Data = -1;
            POVName = "";
            cmod = false;
            amod = false;
            smod = false;
            bmod = false;
            brmod = false;
            multi_b = false;
            Mode = MappingMode.MappingMode_Indeterminate;
        }

        /// <summary>
        /// Copies every joystick field and flag and forces joystick mode, but leaves Keys
        /// untouched.
        /// </summary>
        public void CopyJ(KeyButtonMappingInstance2 source)
        {
            JoystickName = source.JoystickName;
            ButtonName = source.ButtonName;
            Button2Name = source.Button2Name;
            POVName = source.POVName;
            InstanceGuid = source.InstanceGuid;
            ButtonID = source.ButtonID;
            Button2ID = source.Button2ID;
            POVID = source.POVID;
            Data = source.Data;
            cmod = source.cmod;
            amod = source.amod;
            smod = source.smod;
            bmod = source.bmod;
            brmod = source.brmod;
            multi_b = source.multi_b;
            Mode = MappingMode.MappingMode_Joystick;
        }

        /// <summary>
        /// Accepts while no Guid is set, while neither a button nor a POV is bound, or while
        /// multi_b waits for its second button; key mode always refuses.
        /// </summary>
        public bool CanAcceptEvent()
        {
            if (Mode == MappingMode.MappingMode_Keys)
                return false;
            else if (InstanceGuid == Guid.Empty || (ButtonID == -1 && POVID == -1) || (Button2ID == -1 && multi_b))
                return true;
            else
                return false;
        }

        public int GetButtonID()
        {
            return ButtonID;
        }

        public int GetButton2ID()
        {
            return Button2ID;
        }

        public int GetPOVID()
        {
            return POVID;
        }

        /// <summary>
        /// Data is -1 after Clear; in an unchecked context this cast turns it into 4294967295.
        /// </summary>
        public UInt32 GetData()
        {
            return (UInt32)Data;
        }

        public Guid GetGuid()
        {
            return InstanceGuid;
        }

        /// <summary>
        /// Without multi_b the first button fills the slot and CanAcceptEvent then refuses more.
        /// With multi_b, button 3 then button 5 gives ButtonID 3 and Button2ID 5, after which the
        /// slot is full. A POV event (ButtonId -1, povid set) stores POVID, name and data instead.
        /// </summary>
        public bool AddEvent(Guid InstanceGUID, int ButtonId, int povid, string Joystickname, string Objectname, int data)
        {
            if (CanAcceptEvent() && (((InstanceGuid != InstanceGUID || ButtonID != ButtonId || (Button2ID != ButtonId && multi_b)) || POVID != povid)))
            {
                InstanceGuid = InstanceGUID;
                JoystickName = Joystickname;
                if (ButtonId != -1)
                {
                    // Once a pair exists, a new button discards the first so the pair restarts
                    // from this press.
                    if (Button2ID != -1) ButtonID = -1;

                    // A first button already exists and the pair is not complete, so this press
                    // becomes the second.
                    if ((Button2ID == -1 && multi_b) && ButtonID != -1)
                    {
                        Button2ID = ButtonId;
                        Button2Name = Objectname;
                    }
                    // No first button yet: this press becomes the first, and any stale second
                    // button is dropped.
                    if (ButtonID == -1)
                    {
                        ButtonID = ButtonId;
                        ButtonName = Objectname;
                        Button2ID = -1;
                        Button2Name = "";
                    }

                }
                else if (povid != -1)
                {
                    POVID = povid;
                    POVName = Objectname;
                    Data = data;
                }
                Mode = MappingMode.MappingMode_Joystick;

                return true;
            }
            else return false;

        }

        /// <summary>
        /// Overwrites the binding without asking CanAcceptEvent. Both button ids are reset first,
        /// so a button press always becomes the only, first button, and a POV event leaves ButtonID
        /// at -1 so the POV is what gets saved. Always returns true.
        /// </summary>
        public bool AddEvent2(Guid InstanceGUID, int ButtonId, int povid, string Joystickname, string Objectname, int data)
        {
            InstanceGuid = InstanceGUID;
            JoystickName = Joystickname;
            Button2ID = -1;
            ButtonID = -1;
            if (ButtonId != -1)
            {
                if (Button2ID != -1) ButtonID = -1;

                if ((Button2ID == -1 && multi_b) && ButtonID != -1)
                {
                    Button2ID = ButtonId;
                    Button2Name = Objectname;
                }
                if (ButtonID == -1)
                {
                    ButtonID = ButtonId;
                    ButtonName = Objectname;
                    Button2ID = -1;
                    Button2Name = "";
                }

            }
            else if (povid != -1)
            {
                POVID = povid;
                POVName = Objectname;
                Data = data;
            }
            Mode = MappingMode.MappingMode_Joystick;

            return true;

        }

        /// <summary>
        /// Bound when a Guid is set and either a button or a POV id is present.
        /// </summary>
        public bool HasEvent()
        {
            if (InstanceGuid == Guid.Empty || (ButtonID == -1 && POVID == -1)) return false;
            else return true;
        }

        /// <summary>
        /// Merges the source keys into this slot without clearing existing ones and without AddKey,
        /// so the key limit is not applied; the joystick fields are left as they are.
        /// </summary>
        public void CopyK(KeyButtonMappingInstance2 source)
        {
            foreach (var item in source.Keys)
            {
                Keys[item.Key] = source.Keys[item.Key];
            }
            Mode = MappingMode.MappingMode_Keys;
        }

        bool CanAcceptKeys()
        {
            if (Mode == MappingMode.MappingMode_Joystick)
                return false;
            else
            {
                if ((Keys.ContainsKey(Key.LeftShift) || Keys.ContainsKey(Key.RightShift) || Keys.ContainsKey(Key.LeftCtrl)) || Keys.ContainsKey(Key.RightCtrl))
                {
                    if (Keys.Count < 3) return true;
                }
                else
                {
                    if (Keys.Count < 2) return true;
                }
                return false;
            }
        }

        public Dictionary<Key, bool> GetKeys() { return Keys; }

        string GenerateVKeyString()
        {
            if (Mode != MappingMode.MappingMode_Keys)
            {
                return "";
            }
            else
            {
                string s = "";
                foreach (KeyValuePair<Key, bool> kvp in Keys)
                {
                    if (s != "" && !s.EndsWith("+")) s += "+";
                    string s2 = "";

                    // For each key only one of p, a, sh and s2 ends up non-empty, chosen by the
                    // key's mapped name.
                    string p = "";
                    string a = "";
                    string sh = "";
                    // Keys are joined with "+": a modifier is written with its own "+" ("Ctrl+"),
                    // and a key that follows a plain key gets one first, so A then B gives "A+B".
                    // A trailing "+" is left when the last key is a modifier.
                    if (InputMappingSystem2.KeyToStringMap[kvp.Key] == "Ctrl")
                        p = InputMappingSystem2.KeyToStringMap[kvp.Key];
                    else if (InputMappingSystem2.KeyToStringMap[kvp.Key] == "Alt")
                        a = InputMappingSystem2.KeyToStringMap[kvp.Key];
                    else if (InputMappingSystem2.KeyToStringMap[kvp.Key] == "Shift")
                        sh = InputMappingSystem2.KeyToStringMap[kvp.Key];
                    else
                        s2 = InputMappingSystem2.KeyToStringMap[kvp.Key];

                    if (p != "")
                    {
                        s += p;
                        s += "+";
                    }
                    if (a != "")
                    {
                        s += a;
                        s += "+";
                    }
                    if (sh != "")
                    {
                        s += sh;
                        s += "+";
                    }
                    s += s2;
                }
                return s;
            }
        }

        /// <summary>
        /// Returns "UNMAPPED" when in key mode with no keys held.
        /// </summary>
        string GenerateHumanReadableKeyString()
        {
            if (Mode != MappingMode.MappingMode_Keys)
            {
                return "";
            }
            else
                return HasKeys() ? InputMappingSystem2.ConvertVKeyToHumanReadableKey(GenerateVKeyString()) : "UNMAPPED";
        }

        /// <summary>
        /// Same rules as the older class, but checked against InputMappingSystem2's map.
        /// </summary>
        public bool AddKey(Key e)
        {
            if (InputMappingSystem2.KeyToStringMap.ContainsKey(e) && CanAcceptKeys() && !Keys.ContainsKey(e))
            {
                Keys[e] = true;
                Mode = MappingMode.MappingMode_Keys;
                return true;
            }
            else
                return false;
        }

        public bool HasKeys()
        {
            return Keys.Count > 0;
        }

    }

    /// <summary>
    /// Binds one joystick axis. The axis is identified by Guid and AxisName, with a display name
    /// and a reverse flag that GetAxis, GetReverse and GetGuid expose to callers.
    /// </summary>
    class AxisMappingInstance
    {
        /// <summary>
        /// Saved as a "^" before the axis name rather than as a separate field.
        /// </summary>
        public bool Reverse;
        string JoystickName;
        Guid InstanceGuid;
        string AxisFriendlyName;
        string AxisName;

        public AxisMappingInstance()
        {
            Clear();
        }

        /// <summary>
        /// E.g. joystick "Stick", friendly name "X Axis", axis "XAxis", reversed gives
        /// "axis:Stick,X Axis,{guid},^XAxis".
        /// </summary>
        public string GenerateDataString()
        {
            if (HasAxis())
                return "axis:" + JoystickName.Replace(",", "VK_COMMA") + "," + AxisFriendlyName.Replace(",", "VK_COMMA") + "," + InstanceGuid.ToString("B") + "," + (Reverse ? "^" : "") + AxisName;
            else
                return "";
        }
        public string GenerateHumanReadableString()
        {
            if (HasAxis())
                return JoystickName + ", " + AxisFriendlyName + (Reverse ? " (Reverse)" : "");
            else
                return "";
        }

        /// <summary>
        /// Maps the axis name to a code from 1 to 7; the match is case-sensitive, so any other or
        /// empty name gives 0.
        /// </summary>
        public Int16 GetAxis()
        {
            Int16 axis = 0;
            switch (AxisName)
            {
                case "RxAxis":
                    axis = 1;
                    break;
                case "RyAxis":
                    axis = 2;
                    break;
                case "RzAxis":
                    axis = 3;
                    break;
                case "XAxis":
                    axis = 4;
                    break;
                case "YAxis":
                    axis = 5;
                    break;
                case "ZAxis":
                    axis = 6;
                    break;
                case "slider":
                    axis = 7;
                    break;
            }
            return axis;
        }

        public bool GetReverse()
        {
            return this.Reverse;
        }

        public Guid GetGuid()
        {
            return this.InstanceGuid;
        }

        public string GetAxisName()
        {
            return AxisName;
        }

        /// <summary>
        /// Accepts only "axis:" with four comma-separated fields; anything else leaves the slot
        /// cleared.
        /// </summary>
        public void LoadFromDataString(string Data)
        {
            Clear();
            if (Data == "")
            {
                return;
            }

            if (Data.StartsWith("axis:", StringComparison.CurrentCultureIgnoreCase))
            {
                string datastr = Data.Substring(5);
                string[] splitdata = datastr.Split(',');
                if (splitdata.Length == 4)
                {
                    Guid guid = Guid.Empty;
                    try
                    {
                        Guid.TryParse(splitdata[2], out guid);

                        JoystickName = splitdata[0].Replace("VK_COMMA", ",");
                        AxisFriendlyName = splitdata[1].Replace("VK_COMMA", ",");
                        InstanceGuid = guid;
                        // A leading "^" sets Reverse and is stripped, so "^ZAxis" yields AxisName
                        // "ZAxis".
                        if (splitdata[3].StartsWith("^", StringComparison.CurrentCultureIgnoreCase))
                        {
                            AxisName = splitdata[3].Substring(1);
                            Reverse = true;
                        }
                        else
                        {
                            AxisName = splitdata[3];
                            Reverse = false;
                        }
                    }
                    catch { } // probably corrupted, ignore
                }
            }
        }

        public void Clear()
        {
            JoystickName = "";
            this.Reverse = false;
            this.AxisName = "";
            this.AxisFriendlyName = "";
            this.InstanceGuid = Guid.Empty;
        }

        /// <summary>
        /// Open while any name is empty; the Guid is not checked, so a slot with names but an empty
        /// Guid refuses new axes while HasAxis reports false.
        /// </summary>
        public bool CanAcceptAxis()
        {
            if ((JoystickName == "" || AxisFriendlyName == "") || AxisName == "") return true;
            else return false;
        }

        /// <summary>
        /// HasAxis gates both generators, so a slot without a Guid writes "".
        /// </summary>
        public bool HasAxis()
        {
            if (InstanceGuid == Guid.Empty || AxisName == "") return false;
            else return true;
        }

        /// <summary>
        /// Reverse is not changed here, so a reverse flag set earlier carries over to the new axis.
        /// </summary>
        public bool AddAxis(Guid InstanceGUID, string Axisname, string Joystickname, string Axisfriendlyname)
        {
            if (CanAcceptAxis())
            {
                InstanceGuid = InstanceGUID;
                AxisName = Axisname;
                JoystickName = Joystickname;
                AxisFriendlyName = Axisfriendlyname;

                return true;
            }
            else return false;

        }

        /// <summary>
        /// Copies all five fields, including Reverse.
        /// </summary>
        public void Copy(AxisMappingInstance source)
        {
            Reverse = source.Reverse;
            JoystickName = source.JoystickName;
            InstanceGuid = source.InstanceGuid;
            AxisFriendlyName = source.AxisFriendlyName;
            AxisName = source.AxisName;
        }

    }
}
