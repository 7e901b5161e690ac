/*
 * Checks that GamepadMapping.ApplyMapping swaps both the button and axis maps for the source's
 * entries rather than merging them, and that a null source leaves the mapping as it was.
 */
using System.Collections.Generic;
using GamepadLauncher.Models;
using Xunit;

namespace GamepadLauncher.Tests
{
    public class GamepadMappingTests
    {
        [Fact]
        public void ApplyMapping_ReplacesBothMapsWithTheSourceEntries()
        {
            var mapping = new GamepadMapping
            {
                ButtonMappings = new Dictionary<string, string> { ["A"] = "old", ["B"] = "gone" },
                AxisMappings = new Dictionary<string, float> { ["X"] = 0.1f, ["Y"] = 0.2f }
            };
            var source = new GamepadMapping
            {
                ButtonMappings = new Dictionary<string, string> { ["A"] = "new" },
                AxisMappings = new Dictionary<string, float> { ["Z"] = 0.5f }
            };

            mapping.ApplyMapping(source);

            // Assert.Equal compares dictionary entries, so "B", "X" and "Y" must be gone and "A"
            // must now be "new".
            Assert.Equal(source.ButtonMappings, mapping.ButtonMappings);
            Assert.Equal(source.AxisMappings, mapping.AxisMappings);
        }

        [Fact]
        public void ApplyMapping_NullSourceChangesNothing()
        {
            var mapping = new GamepadMapping { ButtonMappings = new Dictionary<string, string> { ["A"] = "kept" } };

            mapping.ApplyMapping(null);

            Assert.Equal("kept", mapping.ButtonMappings["A"]);
        }
    }
}
