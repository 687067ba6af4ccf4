/*
 * Stand-in for Unity's textures and immediate-mode GUI (the engine can't be had here). Textures
 * hold real pixels, bottom row first as in Unity: PNG files are read and written through the
 * StbImageSharp and StbImageWriteSharp packages, Graphics.Blit is a scaled pixel copy and
 * ReadPixels copies from the active render texture. There is no font rendering: what GUI.Label
 * and GUI.DrawTexture draw while a render texture is active is kept on that texture as strings and
 * textures, and GUI.Button is pressed by its text through GUI.Press.
 */
using System;
using System.Collections.Generic;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        internal Color32[] pixeles;

        protected void Medir(int w, int h) { width = w; height = h; pixeles = new Color32[w * h]; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { Medir(width, height); }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Medir(width, height); }

        public Color32[] GetPixels32() => (Color32[])pixeles.Clone();
        public void SetPixels32(Color32[] colores)
        {
            if (colores.Length != pixeles.Length) throw new ArgumentException("SetPixels32 needs width × height colours");
            colores.CopyTo(pixeles, 0);
        }
        public void Apply(bool updateMipmaps = true) { }
        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) { Medir(width, height); return true; }

        // Copies a rectangle of the active render texture to (destX, destY) of this texture.
        public void ReadPixels(Rect origen, int destX, int destY)
        {
            Texture rt = RenderTexture.active;
            for (int y = 0; y < (int)origen.height; y++)
                for (int x = 0; x < (int)origen.width; x++)
                    pixeles[(destY + y) * width + destX + x] = rt.pixeles[((int)origen.y + y) * rt.width + (int)origen.x + x];
        }

        // Takes the image's size; bytes that are no image leave the texture as it was.
        public bool LoadImage(byte[] datos)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(datos, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            Medir(img.Width, img.Height);
            for (int i = 0; i < pixeles.Length; i++)
            {
                int o = (((height - 1 - i / width) * width) + i % width) * 4;
                pixeles[i] = new Color32(img.Data[o], img.Data[o + 1], img.Data[o + 2], img.Data[o + 3]);
            }
            return true;
        }

        public byte[] EncodeToPNG()
        {
            byte[] datos = new byte[pixeles.Length * 4];
            for (int i = 0; i < pixeles.Length; i++)
            {
                int o = (((height - 1 - i / width) * width) + i % width) * 4;
                Color32 c = pixeles[i];
                datos[o] = c.r; datos[o + 1] = c.g; datos[o + 2] = c.b; datos[o + 3] = c.a;
            }
            using (MemoryStream ms = new MemoryStream())
            {
                new ImageWriter().WritePng(datos, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
                return ms.ToArray();
            }
        }
    }

    public class RenderTexture : Texture
    {
        private bool creada;
        private static RenderTexture activa;
        // Stand-in only: what was drawn on this texture since it was last cleared.
        public readonly List<string> DrawnStrings = new List<string>();
        public readonly List<Texture> DrawnTextures = new List<Texture>();

        public RenderTexture(int width, int height, int depth) { Medir(width, height); }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture rt) { Destroy(rt); }
        public bool Create() { creada = true; return true; }
        public bool IsCreated() => creada;

        public static RenderTexture active
        {
            get => activa;
            set { activa = value; if (value != null) value.creada = true; }
        }
    }

    public static class Graphics
    {
        // Scales the source onto the whole destination, nearest pixel.
        public static void Blit(Texture origen, RenderTexture destino)
        {
            for (int y = 0; y < destino.height; y++)
                for (int x = 0; x < destino.width; x++)
                    destino.pixeles[y * destino.width + x] =
                        origen.pixeles[(y * origen.height / destino.height) * origen.width + x * origen.width / destino.width];
        }
    }

    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color fondo)
        {
            RenderTexture rt = RenderTexture.active;
            if (rt == null || !clearColor) return;
            for (int i = 0; i < rt.pixeles.Length; i++) rt.pixeles[i] = fondo;
            rt.DrawnStrings.Clear();
            rt.DrawnTextures.Clear();
        }
    }

    public enum EventType { Layout, Repaint }
    public class Event
    {
        public static Event current;
        public EventType type;
    }

    public enum FontStyle { Normal, Bold }
    public class GUIStyleState { public Color textColor; }
    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();
    }

    public static class GUI
    {
        // Stand-in only: the buttons of the last GUI pass, and the one the caller presses next.
        public static readonly List<string> Buttons = new List<string>();
        private static string pulsado;
        public static void Press(string texto) { pulsado = texto; }

        public static bool Button(Rect r, string texto)
        {
            Buttons.Add(texto);
            if (texto != pulsado) return false;
            pulsado = null;
            return true;
        }

        public static void Label(Rect r, string texto, GUIStyle estilo) { RenderTexture.active?.DrawnStrings.Add(texto); }
        public static void DrawTexture(Rect r, Texture imagen) { RenderTexture.active?.DrawnTextures.Add(imagen); }
    }
}
