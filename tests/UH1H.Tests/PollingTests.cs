using System;
using System.Collections.Concurrent;
using System.Linq;
using DRADEREX;
using SharpDX.DirectInput;
using Xunit;

namespace UH1H.Tests
{
    /// <summary>
    /// The poll thread reporting controller changes to the handlers, with two controllers attached
    /// to the stand-in and their axes at 0.
    /// </summary>
    public class PollingTests : IDisposable
    {
        /// <summary>
        /// Lets Next wait for reports that the poll thread adds.
        /// </summary>
        readonly BlockingCollection<string> events = new BlockingCollection<string>();

        readonly AttachedController stick = new AttachedController("Test Stick",
            new DeviceObjectInstance(ObjectGuid.Button, 0, "Button 1"),
            new DeviceObjectInstance(ObjectGuid.PovController, 0, "Hat"),
            new DeviceObjectInstance(ObjectGuid.XAxis, 0, "X Axis"),
            new DeviceObjectInstance(ObjectGuid.YAxis, 1, "Y Axis"));

        /// <summary>
        /// Has 34 buttons at indices 0 to 33 and one axis after them.
        /// </summary>
        readonly AttachedController x56 = new AttachedController("X-56 Stick",
            Enumerable.Range(0, 34).Select(i => new DeviceObjectInstance(ObjectGuid.Button, i, "Button " + (i + 1)))
                .Concat(new[] { new DeviceObjectInstance(ObjectGuid.XAxis, 0, "X Axis") }).ToArray());

        /// <summary>
        /// Attached is static, so it is cleared first to drop controllers that earlier tests added.
        /// </summary>
        public PollingTests()
        {
            DirectInput.Attached.Clear();
            DirectInput.Attached.Add(stick);
            DirectInput.Attached.Add(x56);
            Start();
        }

        /// <summary>
        /// Kept apart from the constructor so that a test can stop the system and start it again.
        /// </summary>
        void Start()
        {
            InputMappingSystem2.InitializeInputMappingSystem(
                (j, b, v) => events.Add("button " + j + " " + b + " " + v),
                (j, p, v) => events.Add("pov " + j + " " + p + " " + v),
                (j, a, v) => events.Add("axis " + j + " " + a + " " + v),
                200, 8192);
        }

        public void Dispose()
        {
            InputMappingSystem2.CleanupInputMappingSystem();
        }

        string Next()
        {
            string e;
            // Fails after 10 seconds with a message rather than waiting forever.
            Assert.True(events.TryTake(out e, 10000), "no event reported");
            return e;
        }

        [Fact]
        public void ButtonPressAndReleaseAreReported()
        {
            stick.Update(s => s.Buttons[0] = true);
            Assert.Equal("button 0 0 1", Next());

            stick.Update(s => s.Buttons[0] = false);
            Assert.Equal("button 0 0 0", Next());
        }

        [Fact]
        public void AxisIsReportedOnlyWhenItMovesTheMinimumDelta()
        {
            // X is polled before Y, so a report of X would come first.
            stick.Update(s => { s.X = 8191; s.Y = 8192; });
            // With the minimum delta of 8192 passed to Start, X moving by 8191 is not reported,
            // while Y moving by 8192 is.
            Assert.Equal("axis 0 YAxis 8192", Next());
        }

        [Fact]
        public void SetPollDeltaLowersTheThreshold()
        {
            // The axis moving by 10 is reported, so after this call the threshold is 10.
            InputMappingSystem2.SetPollDelta(50, 10);
            stick.Update(s => s.X = 10);
            Assert.Equal("axis 0 XAxis 10", Next());
        }

        [Fact]
        public void AxisRestingAwayFromZeroAtStartIsNotReported()
        {
            // Restarting with X already at 32767 makes that value the starting point, so the axis
            // is not reported afterwards, while the button press is.
            InputMappingSystem2.CleanupInputMappingSystem();
            x56.Update(s => s.X = 32767);
            Start();

            x56.Update(s => s.Buttons[0] = true);
            Assert.Equal("button 1 0 1", Next());
            string e;
            Assert.False(events.TryTake(out e, 2000), "reported: " + e);
        }

        [Fact]
        public void PovChangeIsReported()
        {
            stick.Update(s => s.PointOfViewControllers[0] = 9000);
            Assert.Equal("pov 0 0 9000", Next());
        }

        [Fact]
        public void X56ReportsNoButtonAboveIndex32()
        {
            // Its axis is polled after its buttons, so a report of button 33 would come before it.
            x56.Update(s => { s.Buttons[32] = true; s.Buttons[33] = true; s.X = 20000; });
            // Index 32 is still reported; the next report being the axis shows that index 33 was
            // skipped.
            Assert.Equal("button 1 32 1", Next());
            Assert.Equal("axis 1 XAxis 20000", Next());
        }

        [Fact]
        public void NothingIsReportedAfterCleanup()
        {
            // Cleanup empties Joysticks, and a later button press gives no report within a second.
            InputMappingSystem2.CleanupInputMappingSystem();
            Assert.Empty(InputMappingSystem2.Joysticks);

            stick.Update(s => s.Buttons[0] = true);
            string e;
            Assert.False(events.TryTake(out e, 1000), "reported after cleanup: " + e);
        }
    }
}
