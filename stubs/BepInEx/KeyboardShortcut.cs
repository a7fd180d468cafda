// Stand-in for BepInEx's KeyboardShortcut (a key plus modifier keys, read through the Input stand-in); a plain stand-in, not the real loader.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = (modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers => _modifiers ?? new KeyCode[0];

        // True on the frame the main key goes down while every modifier is held.
        public bool IsDown()
        {
            if (MainKey == KeyCode.None || !Input.GetKeyDown(MainKey))
            {
                return false;
            }
            foreach (KeyCode modifier in Modifiers)
            {
                if (!Input.GetKey(modifier))
                {
                    return false;
                }
            }
            return true;
        }

        // Same test as IsDown; the plug-in calls it by this name too.
        public bool IsKeyDown() => IsDown();

        // "V", or "V + LeftShift" with modifiers; "None" when unbound.
        public override string ToString()
        {
            if (MainKey == KeyCode.None)
            {
                return "None";
            }
            return string.Join(" + ", new[] { MainKey }.Concat(Modifiers).Select(k => k.ToString()));
        }

        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                KeyCode[] keys = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(part => (KeyCode)Enum.Parse(typeof(KeyCode), part.Trim(), true))
                    .ToArray();
                if (keys.Length == 0)
                {
                    return new KeyboardShortcut(KeyCode.None);
                }
                return new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("[Error:BepInEx] Failed to read keybind from settings: " + ex.Message);
                return new KeyboardShortcut(KeyCode.None);
            }
        }
    }
}
