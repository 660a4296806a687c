// Stand-in for Unity's UnityEngine.GUIUtility and ExitGUIException, written from the game's callers.
// ExitGUI ends the current OnGUI pass of the behaviour; the pass swallows the exception. The copy buffer lives in
// memory only (there is no system clipboard here).
using System;

namespace UnityEngine
{
    public class GUIUtility
    {
        // The control that has the mouse (set on MouseDown over a button, slider or text field).
        internal static int hotControl;

        public static int keyboardControl { get; set; }

        public static string systemCopyBuffer { get; set; } = "";

        public static void ExitGUI()
        {
            throw new ExitGUIException();
        }

        // Rotates the GUI by angle degrees (clockwise on screen) around pivotPoint, which the game gives in screen
        // space (TitleLogo.cs passes the point through the saved matrix).
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector2 p = pivotPoint + GUI.ClipOffset;
            float rad = angle * (float)(Math.PI / 180.0);
            float c = (float)Math.Cos(rad), s = (float)Math.Sin(rad);
            Matrix4x4 rot = Matrix4x4.identity;
            rot.m00 = c; rot.m01 = -s; rot.m03 = p.x - c * p.x + s * p.y;
            rot.m10 = s; rot.m11 = c; rot.m13 = p.y - s * p.x - c * p.y;
            GUI.matrix = rot * GUI.matrix;
        }
    }

    public sealed class ExitGUIException : Exception
    {
        public ExitGUIException() { }
    }
}
