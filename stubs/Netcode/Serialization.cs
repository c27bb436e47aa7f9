// Part of the working replacement of Netcode for GameObjects (Unity.Netcode): the serialization
// surface. INetworkSerializable types write and read themselves through a BufferSerializer; other
// values go by type: strings as UTF-8, arrays element by element, INetworkSerializable through
// NetworkSerialize, and any other struct without references (primitives, enums, Vector3,
// Quaternion, FixedString32Bytes...) as its raw bytes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Unity.Netcode
{
    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    /// <summary>The reading or writing end a BufferSerializer works on.</summary>
    public interface IReaderWriter
    {
        bool IsReader { get; }
        bool IsWriter { get; }
        void SerializeBytes(Span<byte> bytes);
    }

    public struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        readonly TReaderWriter m_Impl;

        internal BufferSerializer(TReaderWriter impl) { m_Impl = impl; }

        public bool IsReader => m_Impl.IsReader;
        public bool IsWriter => m_Impl.IsWriter;

        public void SerializeValue<T>(ref T value) where T : struct => ValueSerializer<T>.Serialize(m_Impl, ref value);
        public void SerializeValue(ref string value) => ValueSerializer<string>.Serialize(m_Impl, ref value);
        public void SerializeValue<T>(ref T[] value) where T : struct => ValueSerializer<T[]>.Serialize(m_Impl, ref value);
    }

    /// <summary>A growable byte buffer that is written, or read from its start.</summary>
    internal sealed class NetBuffer : IReaderWriter
    {
        byte[] m_Data;
        int m_Position;
        readonly int m_End;
        readonly bool m_Reading;

        public NetBuffer() { m_Data = new byte[64]; }
        public NetBuffer(byte[] data, int offset, int count) { m_Data = data; m_Position = offset; m_End = offset + count; m_Reading = true; }

        public bool IsReader => m_Reading;
        public bool IsWriter => !m_Reading;
        public int Length => m_Reading ? m_End : m_Position;
        public int Remaining => m_End - m_Position;
        public byte[] Data => m_Data;

        public void SerializeBytes(Span<byte> bytes)
        {
            if (m_Reading)
            {
                if (m_Position + bytes.Length > m_End) throw new IndexOutOfRangeException("Read past the end of a network message");
                new Span<byte>(m_Data, m_Position, bytes.Length).CopyTo(bytes);
            }
            else
            {
                if (m_Position + bytes.Length > m_Data.Length) Array.Resize(ref m_Data, Math.Max(m_Data.Length * 2, m_Position + bytes.Length));
                bytes.CopyTo(new Span<byte>(m_Data, m_Position, bytes.Length));
            }
            m_Position += bytes.Length;
        }

        public void Write<T>(T value) => ValueSerializer<T>.Serialize(this, ref value);
        public T Read<T>() { T value = default; ValueSerializer<T>.Serialize(this, ref value); return value; }
        public byte[] ToArray() { var a = new byte[m_Position]; Array.Copy(m_Data, a, m_Position); return a; }
    }

    /// <summary>Writes or reads one value of type T, chosen once per type.</summary>
    internal static class ValueSerializer<T>
    {
        internal delegate void Fn(IReaderWriter rw, ref T value);
        static readonly Fn s_Fn = Build();

        public static void Serialize(IReaderWriter rw, ref T value) => s_Fn(rw, ref value);

        static Fn Build()
        {
            Type t = typeof(T);
            if (t == typeof(string))
                return (Fn)(Delegate)new ValueSerializer<string>.Fn(SerializeString);
            if (t.IsArray)
                return (Fn)typeof(ValueSerializer<T>).GetMethod(nameof(ArrayFn), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                    .MakeGenericMethod(t.GetElementType()).Invoke(null, null);
            if (typeof(INetworkSerializable).IsAssignableFrom(t))
                return SerializeNetworkSerializable;
            // Here any struct without references is copied byte for byte. Netcode copies a user
            // struct that way only when it implements INetworkSerializeByMemcpy or is wrapped in
            // ForceNetworkSerializeByMemcpy, and it refuses other user structs.
            if (t.IsValueType && !RuntimeHelpers.IsReferenceOrContainsReferences<T>())
                return SerializeRaw;
            return (IReaderWriter rw, ref T v) => throw new NotSupportedException($"Netcode cannot serialize {t.FullName}");
        }

        static void SerializeRaw(IReaderWriter rw, ref T value)
        {
            rw.SerializeBytes(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref Unsafe.As<T, byte>(ref value), Unsafe.SizeOf<T>())));
        }

        static void SerializeNetworkSerializable(IReaderWriter rw, ref T value)
        {
            if (value == null) value = Activator.CreateInstance<T>();
            object boxed = value;
            ((INetworkSerializable)boxed).NetworkSerialize(new BufferSerializer<IReaderWriter>(rw));
            value = (T)boxed;
        }

        static void SerializeString(IReaderWriter rw, ref string value)
        {
            int length = value == null ? -1 : Encoding.UTF8.GetByteCount(value);
            ValueSerializer<int>.Serialize(rw, ref length);
            if (length < 0) { value = null; return; }
            byte[] bytes = rw.IsWriter ? Encoding.UTF8.GetBytes(value) : new byte[length];
            rw.SerializeBytes(bytes);
            if (rw.IsReader) value = Encoding.UTF8.GetString(bytes);
        }

        static ValueSerializer<TE[]>.Fn ArrayFn<TE>() => (IReaderWriter rw, ref TE[] value) =>
        {
            int length = value == null ? -1 : value.Length;
            ValueSerializer<int>.Serialize(rw, ref length);
            if (length < 0) { value = null; return; }
            if (rw.IsReader) value = new TE[length];
            for (int i = 0; i < length; i++) ValueSerializer<TE>.Serialize(rw, ref value[i]);
        };
    }

    /// <summary>Writes and reads values known only by their runtime type (RPC arguments).</summary>
    internal abstract class BoxedSerializer
    {
        static readonly Dictionary<Type, BoxedSerializer> s_ByType = new();

        public static void Write(NetBuffer buffer, Type type, object value) => Get(type).WriteBoxed(buffer, value);
        public static object Read(NetBuffer buffer, Type type) => Get(type).ReadBoxed(buffer);

        protected abstract void WriteBoxed(NetBuffer buffer, object value);
        protected abstract object ReadBoxed(NetBuffer buffer);

        static BoxedSerializer Get(Type type)
        {
            if (!s_ByType.TryGetValue(type, out BoxedSerializer s))
                s_ByType[type] = s = (BoxedSerializer)Activator.CreateInstance(typeof(Of<>).MakeGenericType(type));
            return s;
        }

        sealed class Of<T> : BoxedSerializer
        {
            protected override void WriteBoxed(NetBuffer buffer, object value) => buffer.Write((T)value);
            protected override object ReadBoxed(NetBuffer buffer) => buffer.Read<T>();
        }
    }
}
