// Part of the Unity engine stand-in: Camera, RenderTexture, Texture2D (with a real PNG encoder) and
// Graphics. Nothing is drawn: a camera's Render leaves its target cleared to its background colour,
// and a texture's pixels are whatever was read or set into them.
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum TextureFormat { RGB24 = 3 }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0.019607844f);
        public RenderTexture targetTexture { get; set; }

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (c.enabled && c.CompareTag("MainCamera"))
                        return c;
                return null;
            }
        }

        /// <summary>Renders nothing: the target is left cleared to the background colour (no sky is drawn either).</summary>
        public void Render()
        {
            RenderTexture rt = targetTexture;
            if (rt != null)
                Array.Fill(rt.m_Pixels, (Color32)backgroundColor);
        }
    }

    public sealed class RenderTexture : Texture
    {
        internal readonly Color32[] m_Pixels;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            m_Pixels = new Color32[width * height];
        }

        public static RenderTexture active { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        readonly Color32[] m_Pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_Pixels = new Color32[width * height];
        }

        /// <summary>Copies a rectangle of the active RenderTexture (bottom-left origin) into the texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture rt = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int tx = destX + x, ty = destY + y, rx = sx + x, ry = sy + y;
                    if (tx < 0 || ty < 0 || tx >= width || ty >= height)
                        continue;
                    bool inside = rt != null && rx >= 0 && ry >= 0 && rx < rt.width && ry < rt.height;
                    Color32 c = inside ? rt.m_Pixels[ry * rt.width + rx] : new Color32(0, 0, 0, 255);
                    c.a = 255;
                    m_Pixels[ty * width + tx] = c;
                }
            }
        }

        /// <summary>Uploads to the GPU in Unity; there is none here.</summary>
        public void Apply() { }

        /// <summary>A real PNG (8-bit RGB, rows top to bottom) of the texture's pixels.</summary>
        public byte[] EncodeToPNG()
        {
            var raw = new MemoryStream();
            for (int y = height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++)
                {
                    Color32 c = m_Pixels[y * width + x];
                    raw.WriteByte(c.r);
                    raw.WriteByte(c.g);
                    raw.WriteByte(c.b);
                }
            }
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Optimal, true))
                raw.WriteTo(z);

            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A });
            var header = new byte[13];
            BigEndian(header, 0, (uint)width);
            BigEndian(header, 4, (uint)height);
            header[8] = 8;  // bit depth
            header[9] = 2;  // colour type: RGB
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", packed.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var word = new byte[4];
            BigEndian(word, 0, (uint)data.Length);
            s.Write(word);
            var body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++)
                body[i] = (byte)type[i];
            Buffer.BlockCopy(data, 0, body, 4, data.Length);
            s.Write(body);
            BigEndian(word, 0, Crc32(body));
            s.Write(word);
        }

        static void BigEndian(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }

        static uint[] s_CrcTable;

        /// <summary>The CRC-32 PNG chunks carry (polynomial 0xEDB88320).</summary>
        static uint Crc32(byte[] data)
        {
            if (s_CrcTable == null)
            {
                var table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++)
                        c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    table[n] = c;
                }
                s_CrcTable = table;
            }
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in data)
                crc = s_CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }
    }

    /// <summary>What a mesh is drawn with (kept only long enough to draw nothing).</summary>
    public struct RenderParams
    {
        Material m_Material;

        public RenderParams(Material mat)
        {
            m_Material = mat;
            layer = 0;
            worldBounds = default;
            shadowCastingMode = ShadowCastingMode.On;
            receiveShadows = true;
        }

        public int layer { get; set; }
        public Bounds worldBounds { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
    }

    public static class Graphics
    {
        /// <summary>Queues a mesh for drawing in Unity; nothing draws here.</summary>
        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld) { }
    }
}
