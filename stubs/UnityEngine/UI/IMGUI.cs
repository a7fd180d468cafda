// Stands in for the engine's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIUtility): a plain stand-in, not the real thing.
// Nothing is drawn and no input reaches the controls: buttons are not clicked, toggles,
// selections, sliders and text fields return the state passed in, layout groups keep a stack.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static string _focusedControl = "";
        private static string _nextControlName = "";

        public static int depth { get; set; }

        // The window runs its contents once, as the engine does each GUI pass, with its own
        // layout groups, and keeps its rect.
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            if (func != null)
            {
                GUILayout.ResetGroups();
                try
                {
                    func(id);
                }
                finally
                {
                    GUILayout.ResetGroups();
                }
            }
            return clientRect;
        }

        public static void DragWindow(Rect position)
        {
        }

        public static void Box(Rect position, string text)
        {
        }

        // The name the next control gets; nothing focuses a control here except FocusControl.
        public static void SetNextControlName(string name)
        {
            _nextControlName = name ?? "";
        }

        public static void FocusControl(string name)
        {
            _focusedControl = name ?? "";
        }

        public static string GetNameOfFocusedControl()
        {
            return _focusedControl;
        }
    }

    public static class GUILayout
    {
        private static readonly Stack<string> Groups = new Stack<string>();

        public static void Label(string text)
        {
        }

        public static bool Button(string text)
        {
            return false;
        }

        public static bool Toggle(bool value, string text, GUIStyle style)
        {
            return value;
        }

        public static int SelectionGrid(int selected, string[] texts, int xCount)
        {
            return selected;
        }

        public static int Toolbar(int selected, string[] texts)
        {
            return selected;
        }

        public static string TextField(string text, int maxLength)
        {
            return text;
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue)
        {
            return value;
        }

        public static void BeginHorizontal()
        {
            Groups.Push("Horizontal");
        }

        public static void EndHorizontal()
        {
            End("Horizontal");
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition)
        {
            Groups.Push("ScrollView");
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            End("ScrollView");
        }

        internal static void ResetGroups()
        {
            Groups.Clear();
        }

        private static void End(string kind)
        {
            if (Groups.Count == 0 || Groups.Peek() != kind)
            {
                throw new InvalidOperationException("GUILayout: End" + kind + " without a matching Begin" + kind + ".");
            }
            Groups.Pop();
        }
    }

    public class GUIStyle
    {
        public string name { get; set; } = "";

        // A style named by a string, as in GUILayout.Toggle(value, text, "Button").
        public static implicit operator GUIStyle(string str)
        {
            GUIStyle style = new GUIStyle();
            style.name = str;
            return style;
        }
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
}
