using System;
using DRADEREX;
using SharpDX.DirectInput;
using Xunit;

// InputMappingSystem2 and the stand-in's attached controllers are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UH1H.Tests
{
    /// <summary>
    /// Starts the input system with no controller attached, with the values ActivateModule passes,
    /// and cleans it up afterwards as DeactivateModule does.
    /// </summary>
    public abstract class InputSystemTest : IDisposable
    {
        protected InputSystemTest()
        {
            DirectInput.Attached.Clear();
            InputMappingSystem2.InitializeInputMappingSystem(null, null, null, 200, 8192);
        }

        public void Dispose()
        {
            InputMappingSystem2.CleanupInputMappingSystem();
        }
    }
}
