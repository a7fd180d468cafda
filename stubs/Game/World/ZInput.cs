// Stands in for the game's ZInput (plain stand-in, not the real thing): named buttons read from the keyboard stand-in; no gamepad.
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Use", KeyCode.E }
    };

    public static bool GetButtonDown(string name)
    {
        return s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);
    }
}
