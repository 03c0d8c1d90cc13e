// Stand-in for the Unity engine (UnityEngine): immediate-mode GUI that records its labels, Screen, KeyCode.
using System.Collections.Generic;

namespace UnityEngine;

public static class GUI
{
    // The labels drawn in the current frame
    public static readonly List<string> Labels = new();
    public static GUISkin skin { get; } = new();
    /// <summary>
    /// Only adds the text to Labels, ignoring position and style; Unity draws the label.
    /// </summary>
    public static void Label(Rect position, string text, GUIStyle style) => Labels.Add(text);
}

public sealed class GUISkin
{
    public GUIStyle label = new();
}

public class GUIStyle
{
    public TextAnchor alignment;
    public FontStyle fontStyle;
    public int fontSize;
    public GUIStyleState normal = new();

    public GUIStyle() { }
    public GUIStyle(GUIStyle other)
    {
        alignment = other.alignment;
        fontStyle = other.fontStyle;
        fontSize = other.fontSize;
        normal = new GUIStyleState { textColor = other.normal.textColor };
    }
}

public class GUIStyleState
{
    public Color textColor = new(0, 0, 0);
}

public enum TextAnchor { MiddleCenter = 4 }
public enum FontStyle { Normal, Bold }

public static class Screen
{
    /// <summary>
    /// Fixed at 1920 by 1080, whereas Unity reports the real screen size.
    /// </summary>
    public static int width { get; } = 1920;
    public static int height { get; } = 1080;
}

// Numeric values as in Unity
public enum KeyCode
{
    None = 0,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
}
