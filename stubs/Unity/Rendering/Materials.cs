// Part of the Unity engine stand-in: Shader, Material, MaterialPropertyBlock and Texture. Plain: they keep
// the values set on them; no shader is compiled and nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>(StringComparer.Ordinal);
        static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>(StringComparer.Ordinal);
        static readonly Dictionary<int, Vector4> s_Globals = new Dictionary<int, Vector4>();

        /// <summary>The same id for the same name, for the whole run.</summary>
        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out int id))
                    s_Ids[name] = id = s_Ids.Count + 1;
                return id;
            }
        }

        /// <summary>Every shader name is known: a plain shader of that name (the same one each time).</summary>
        public static Shader Find(string name)
        {
            if (!s_Found.TryGetValue(name, out Shader s))
                s_Found[name] = s = new Shader { name = name };
            return s;
        }

        public static void SetGlobalFloat(int nameID, float value) => s_Globals[nameID] = new Vector4(value, 0f, 0f, 0f);
        public static void SetGlobalVector(int nameID, Vector4 value) => s_Globals[nameID] = value;
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Material : Object
    {
        Shader m_Shader;

        public Material(Shader shader) { m_Shader = shader; }

        public Texture mainTexture { get; set; }
    }

    /// <summary>Per-renderer overrides of material properties (kept, drawn by nothing).</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        public void Clear() => m_Values.Clear();
        public void SetFloat(int nameID, float value) => m_Values[nameID] = value;
        public void SetColor(int nameID, Color value) => m_Values[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => m_Values[nameID] = value;
    }
}
