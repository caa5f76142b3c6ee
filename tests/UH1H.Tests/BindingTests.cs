/*
 * Tests KeyButtonMappingInstance2, the binding for the force-trim overlay: a binding round-trips
 * through GenerateDataString and LoadFromDataString, AddKey and AddEvent decide what may join a
 * binding, and InputMappingSystem2 converts key names. The first two classes derive from
 * InputSystemTest, so each test runs with the input system started and no controller attached.
 * xUnit builds a new class instance for every test, so each test starts with its own empty trim
 * binding.
 */
using System;
using System.Windows.Input;
using DRADEREX;
using Xunit;

namespace UH1H.Tests
{
    /// <summary>The force-trim binding as write_settings stores it and read_settings reads it back.</summary>
    public class BindingDataStringTests : InputSystemTest
    {
        readonly KeyButtonMappingInstance2 trim = new KeyButtonMappingInstance2();
        readonly Guid stick = Guid.NewGuid();

        /// <summary>
        /// Loads the data string into a new binding and checks that it writes the same string
        /// again, so any field lost on load fails the test.
        /// </summary>
        KeyButtonMappingInstance2 Reload()
        {
            KeyButtonMappingInstance2 loaded = new KeyButtonMappingInstance2();
            loaded.LoadFromDataString(trim.GenerateDataString());
            Assert.Equal(trim.GenerateDataString(), loaded.GenerateDataString());
            return loaded;
        }

        [Fact]
        public void KeysComeBackWithTheirLabel()
        {
            // LeftCtrl is written as "Ctrl" in both the data string and the label.
            trim.AddKey(Key.LeftCtrl);
            trim.AddKey(Key.F);

            Assert.Equal("key:Ctrl+F", trim.GenerateDataString());
            Assert.Equal("Ctrl+F", Reload().GenerateHumanReadableString());
        }

        [Fact]
        public void TwoPlainKeysComeBackJoinedByPlus()
        {
            trim.AddKey(Key.A);
            trim.AddKey(Key.B);

            Assert.Equal("key:A+B", trim.GenerateDataString());
            Assert.Equal("A+B", Reload().GenerateHumanReadableString());
        }

        [Fact]
        public void ButtonComesBackWithACommaInTheControllerName()
        {
            // Button index 4 is named "Button 5", pov -1 marks this as a button rather than a hat,
            // and the comma in the controller name must not split the stored fields on load.
            trim.AddEvent(stick, 4, -1, "Stick, Pro", "Button 5", 0);

            KeyButtonMappingInstance2 loaded = Reload();
            Assert.Equal("Stick, Pro, Button 5", loaded.GenerateHumanReadableString());
            Assert.Equal(stick, loaded.GetGuid());
            Assert.Equal(4, loaded.GetButtonID());
        }

        [Fact]
        public void PovComesBackWithItsDirection()
        {
            // Button -1 with pov 0 makes this a hat binding, and data 9000 is the direction, added
            // to the label after a colon.
            trim.AddEvent(stick, -1, 0, "Stick", "Hat", 9000);

            KeyButtonMappingInstance2 loaded = Reload();
            Assert.Equal("Stick, Hat:9000", loaded.GenerateHumanReadableString());
            Assert.Equal(9000u, loaded.GetData());
        }

        [Fact]
        public void EmptyBindingIsStoredEmptyAndLoadsBackEmpty()
        {
            // A binding with nothing in it is written as an empty string, and loading that string
            // gives neither keys nor an event.
            Assert.Equal("", trim.GenerateDataString());
            KeyButtonMappingInstance2 loaded = Reload();
            Assert.False(loaded.HasKeys() || loaded.HasEvent());
        }
    }

    /// <summary>What the force-trim overlay lets into a binding.</summary>
    public class BindingRuleTests : InputSystemTest
    {
        readonly KeyButtonMappingInstance2 trim = new KeyButtonMappingInstance2();
        readonly Guid stick = Guid.NewGuid();

        [Fact]
        public void ThirdKeyIsTakenOnlyAfterShiftOrCtrl()
        {
            // Two plain keys are accepted and a third is refused, while after LeftShift two more
            // keys are accepted and the fourth is refused.
            Assert.True(trim.AddKey(Key.A));
            Assert.True(trim.AddKey(Key.B));
            Assert.False(trim.AddKey(Key.C));

            KeyButtonMappingInstance2 shifted = new KeyButtonMappingInstance2();
            Assert.True(shifted.AddKey(Key.LeftShift));
            Assert.True(shifted.AddKey(Key.A));
            Assert.True(shifted.AddKey(Key.B));
            Assert.False(shifted.AddKey(Key.C));
        }

        [Fact]
        public void KeyWithoutANameIsRefused()
        {
            // LWin is refused and leaves the binding with no keys.
            Assert.False(trim.AddKey(Key.LWin));
            Assert.False(trim.HasKeys());
        }

        [Fact]
        public void KeysAndButtonsDoNotMix()
        {
            // Once a binding holds a button it takes no key, and once it holds a key it takes no
            // button.
            Assert.True(trim.AddEvent(stick, 0, -1, "Stick", "Button 1", 0));
            Assert.False(trim.AddKey(Key.A));

            KeyButtonMappingInstance2 keys = new KeyButtonMappingInstance2();
            Assert.True(keys.AddKey(Key.A));
            Assert.False(keys.AddEvent(stick, 0, -1, "Stick", "Button 1", 0));
        }

        [Fact]
        public void SecondButtonIsRefused()
        {
            Assert.True(trim.AddEvent(stick, 0, -1, "Stick", "Button 1", 0));
            // The refused second button leaves the first one in place, as the label shows.
            Assert.False(trim.AddEvent(stick, 1, -1, "Stick", "Button 2", 0));
            Assert.Equal("Stick, Button 1", trim.GenerateHumanReadableString());
        }

        [Fact]
        public void ClearLetsANewBindingIn()
        {
            trim.AddEvent(stick, 0, -1, "Stick", "Button 1", 0);
            // After Clear a key is accepted, and the data string holds only that key.
            trim.Clear();

            Assert.True(trim.AddKey(Key.A));
            Assert.Equal("key:A", trim.GenerateDataString());
        }
    }

    /// <summary>Key names as the force-trim overlay shows them, and back.</summary>
    public class KeyNameTests
    {
        /// <summary>
        /// Needs no running input system, because the conversions are static calls.
        /// </summary>
        [Fact]
        public void NavigationAndNumpadKeysStayApartEachWay()
        {
            // "Num_8" converts to "uparrow" and "VK_NUMPAD8" converts to "Num_8", and each
            // converts back the other way.
            Assert.Equal("uparrow", InputMappingSystem2.ConvertVKeyToHumanReadableKey("Num_8"));
            Assert.Equal("Num_8", InputMappingSystem2.ConvertVKeyToHumanReadableKey("VK_NUMPAD8"));
            Assert.Equal("Num_8", InputMappingSystem2.ConvertHumanReadableKeyToVKey("uparrow"));
            Assert.Equal("VK_NUMPAD8", InputMappingSystem2.ConvertHumanReadableKeyToVKey("Num_8"));
        }
    }
}
