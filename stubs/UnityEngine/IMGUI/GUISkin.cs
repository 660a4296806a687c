// Stand-in for Unity's UnityEngine.GUISkin (GUI.skin), written from the game's callers: the default skin's styles
// that the game copies its own styles from.
namespace UnityEngine
{
    public class GUISkin
    {
        public GUIStyle label { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle textField { get; set; }
        public GUIStyle horizontalSlider { get; set; }
        public GUIStyle horizontalSliderThumb { get; set; }

        // A plain default skin: sizes and paddings near the built-in one's, white text.
        internal static GUISkin CreateDefault()
        {
            var skin = new GUISkin();
            skin.label = new GUIStyle { padding = new RectOffset(2, 2, 1, 2), margin = new RectOffset(4, 4, 2, 2), wordWrap = true };
            skin.label.normal.textColor = Color.white;
            skin.button = new GUIStyle { padding = new RectOffset(6, 6, 3, 3), margin = new RectOffset(4, 4, 2, 2), alignment = TextAnchor.MiddleCenter };
            skin.button.normal.textColor = skin.button.hover.textColor = skin.button.active.textColor = Color.white;
            skin.textField = new GUIStyle { padding = new RectOffset(3, 3, 1, 2), margin = new RectOffset(4, 4, 2, 2), clipping = TextClipping.Clip };
            skin.textField.normal.textColor = skin.textField.focused.textColor = Color.white;
            skin.horizontalSlider = new GUIStyle { fixedHeight = 12, margin = new RectOffset(4, 4, 2, 2) };
            skin.horizontalSliderThumb = new GUIStyle { fixedWidth = 12, fixedHeight = 12 };
            return skin;
        }
    }
}
