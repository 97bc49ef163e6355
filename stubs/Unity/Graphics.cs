// Stand-in for Unity's camera, sprites, textures and immediate-mode GUI (UnityEngine). Nothing is
// rendered: each holds what it is given, and GUI keeps what the last OnGUI drew for the host to read.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }

    public class Camera : Component { }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
        public int width { get; }
        public int height { get; }
        public TextureWrapMode wrapMode { get; set; }
        public Color32[] pixels { get; private set; }
        public void SetPixels32(Color32[] colors) { pixels = colors; }
        /// <summary>
        /// Apply does nothing here. In Unity, it uploads the pixels set before it to the GPU.
        /// </summary>
        public void Apply() { }
        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4, TextureFormat.RGBA32, false);
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture };
    }

    public class SpriteRenderer : Component
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;

        // Host side: what the last OnGUI drew, in order; text is null for a texture.
        public static readonly List<(string text, Rect rect, Color color)> drawn = new List<(string, Rect, Color)>();

        public static void Label(Rect position, string text, GUIStyle style) { drawn.Add((text, position, color)); }
        public static void DrawTexture(Rect position, Texture image) { drawn.Add((null, position, color)); }
    }
}
