// Part of the Unity engine stand-in: Unity.Collections.FixedString32Bytes, a string of at most 29
// UTF-8 bytes held in a 32-byte struct (so it goes over the network as its bytes).
using System;
using System.Text;

namespace Unity.Collections
{
    public unsafe struct FixedString32Bytes : IEquatable<FixedString32Bytes>
    {
        const int Capacity = 29;

        ushort m_Length;
        fixed byte m_Bytes[30];

        /// <summary>Copies the string, cut at a character boundary when it is longer than 29 bytes.</summary>
        public FixedString32Bytes(string source)
        {
            this = default;
            if (string.IsNullOrEmpty(source)) return;
            byte[] utf8 = Encoding.UTF8.GetBytes(source);
            // A string over 29 bytes is cut here, unlike Unity.Collections, whose constructor
            // throws an ArgumentException.
            int n = Math.Min(utf8.Length, Capacity);
            while (n > 0 && n < utf8.Length && (utf8[n] & 0xC0) == 0x80) n--;
            for (int i = 0; i < n; i++) m_Bytes[i] = utf8[i];
            m_Length = (ushort)n;
        }

        public override string ToString()
        {
            fixed (byte* p = m_Bytes) return Encoding.UTF8.GetString(p, m_Length);
        }

        public bool Equals(FixedString32Bytes other)
        {
            if (m_Length != other.m_Length) return false;
            for (int i = 0; i < m_Length; i++)
                if (m_Bytes[i] != other.m_Bytes[i]) return false;
            return true;
        }

        public override bool Equals(object obj) => obj is FixedString32Bytes o && Equals(o);
        public override int GetHashCode() => ToString().GetHashCode();
    }
}
