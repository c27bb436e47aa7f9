// Part of the working replacement of Netcode for GameObjects (Unity.Netcode): NetworkVariable<T>.
// The peer allowed to write (the server, or the owner) sets Value; a change fires OnValueChanged
// there at once and is sent on the next network tick (an owner's through the server), and every
// peer allowed to read applies it and fires OnValueChanged too.
using System;
using System.Collections.Generic;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission { Everyone, Owner }
    public enum NetworkVariableWritePermission { Server, Owner }

    public abstract class NetworkVariableBase
    {
        internal NetworkBehaviour m_Behaviour;
        internal int m_Index;
        internal bool m_Dirty;

        internal readonly NetworkVariableReadPermission ReadPerm;
        internal readonly NetworkVariableWritePermission WritePerm;

        protected NetworkVariableBase(NetworkVariableReadPermission readPerm, NetworkVariableWritePermission writePerm)
        {
            ReadPerm = readPerm;
            WritePerm = writePerm;
        }

        internal bool CanWrite(NetworkManager manager, ulong clientId) =>
            WritePerm == NetworkVariableWritePermission.Server ? clientId == NetworkManager.ServerClientId && manager.IsServer
                : clientId == m_Behaviour.OwnerClientId;

        internal bool CanRead(ulong clientId) =>
            ReadPerm == NetworkVariableReadPermission.Everyone || clientId == NetworkManager.ServerClientId
                || clientId == m_Behaviour.OwnerClientId;

        internal abstract void Write(NetBuffer buffer);
        internal abstract void Read(NetBuffer buffer, bool notify);
    }

    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        public OnValueChangedDelegate OnValueChanged;

        T m_Value;

        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
            : base(readPerm, writePerm)
        {
            m_Value = value;
        }

        public T Value
        {
            get => m_Value;
            set
            {
                if (m_Behaviour != null && m_Behaviour.IsSpawned)
                {
                    NetworkManager manager = m_Behaviour.NetworkManager;
                    if (!CanWrite(manager, manager.LocalClientId))
                        throw new InvalidOperationException($"Client {manager.LocalClientId} may not write {GetType().Name} #{m_Index} of {m_Behaviour.name} (write permission {WritePerm})");
                }
                if (EqualityComparer<T>.Default.Equals(m_Value, value)) return;
                T previous = m_Value;
                m_Value = value;
                m_Dirty = true;
                OnValueChanged?.Invoke(previous, m_Value);
            }
        }

        internal override void Write(NetBuffer buffer) => buffer.Write(m_Value);

        internal override void Read(NetBuffer buffer, bool notify)
        {
            T previous = m_Value;
            m_Value = buffer.Read<T>();
            if (notify && !EqualityComparer<T>.Default.Equals(previous, m_Value)) OnValueChanged?.Invoke(previous, m_Value);
        }
    }
}
