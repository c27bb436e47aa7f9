// Part of the working replacement of Netcode for GameObjects (Unity.Netcode): NetworkBehaviour, the
// base of the game's networked components: who is server and owner, the spawn and ownership
// callbacks, and the NetworkVariable fields (found by reflection, in declaration order).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        static readonly Dictionary<Type, FieldInfo[]> s_VariableFields = new();

        NetworkObject m_NetworkObject;
        internal ushort m_Index;
        internal List<NetworkVariableBase> Variables { get; } = new();

        public NetworkManager NetworkManager => NetworkManager.Singleton;

        public NetworkObject NetworkObject
        {
            get
            {
                if (m_NetworkObject == null) m_NetworkObject = GetComponentInParent<NetworkObject>(true);
                return m_NetworkObject;
            }
        }

        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsOwner => IsSpawned && NetworkObject.OwnerClientId == NetworkManager.LocalClientId;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : NetworkManager.ServerClientId;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnGainedOwnership() { }
        public virtual void OnLostOwnership() { }

        internal void Prepare(NetworkObject owner, ushort index)
        {
            m_NetworkObject = owner;
            m_Index = index;
            Variables.Clear();
            foreach (FieldInfo f in VariableFields(GetType()))
            {
                var v = (NetworkVariableBase)f.GetValue(this);
                // A null NetworkVariable field is skipped here and takes no index, whereas Netcode
                // for GameObjects throws when a NetworkVariable field has not been initialized.
                if (v == null) continue;
                v.m_Behaviour = this;
                v.m_Index = Variables.Count;
                v.m_Dirty = false;
                Variables.Add(v);
            }
        }

        static FieldInfo[] VariableFields(Type type)
        {
            if (s_VariableFields.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            var chain = new List<Type>();
            for (Type t = type; t != typeof(NetworkBehaviour); t = t.BaseType) chain.Insert(0, t);
            foreach (Type t in chain)
            {
                var declared = new List<FieldInfo>(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                // Variables are indexed base class first, and in declaration order within each
                // class. Netcode for GameObjects instead sorts the fields of the whole class chain
                // by name. Every peer runs this same code, so the indices still agree between
                // peers.
                declared.Sort((a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
                foreach (FieldInfo f in declared)
                    if (typeof(NetworkVariableBase).IsAssignableFrom(f.FieldType)) list.Add(f);
            }
            return s_VariableFields[type] = list.ToArray();
        }
    }
}
