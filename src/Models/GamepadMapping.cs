/*
 * Stores, for one gamepad, button names mapped to strings and axis names mapped to floats.
 */
using System.Collections.Generic;

namespace GamepadLauncher.Models
{
    public class GamepadMapping
    {
        public string GamepadId { get; set; }
        public Dictionary<string, string> ButtonMappings { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, float> AxisMappings { get; set; } = new Dictionary<string, float>();

        /// <summary>
        /// Replaces rather than merges: for example, {A:X} after applying {B:Y} becomes {B:Y}. A
        /// null argument changes nothing, and GamepadId is not copied.
        /// </summary>
        public void ApplyMapping(GamepadMapping mapping)
        {
            if (mapping == null) return;
            ButtonMappings.Clear();
            foreach (var pair in mapping.ButtonMappings)
            {
                ButtonMappings[pair.Key] = pair.Value;
            }
            AxisMappings.Clear();
            foreach (var pair in mapping.AxisMappings)
            {
                AxisMappings[pair.Key] = pair.Value;
            }
        }
    }
} 
