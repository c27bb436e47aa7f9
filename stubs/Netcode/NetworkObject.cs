// Part of the working replacement of Netcode for GameObjects (Unity.Netcode): NetworkObject, the
// component that gives an instance of a network prefab its id and owner on every peer.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkObject : MonoBehaviour
    {
        /// <summary>Which registered prefab this is an instance of; set on the prefab by AddNetworkPrefab, copied by Instantiate.</summary>
        [SerializeField] internal uint GlobalObjectIdHash;

        /// <summary>When the owner leaves, the server takes the object over instead of despawning it.</summary>
        public bool DontDestroyWithOwner;

        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }
        internal bool IsPlayerObject { get; private set; }
        internal NetworkBehaviour[] Behaviours { get; private set; }

        static NetworkManager Manager => NetworkManager.Singleton;

        /// <summary>
        /// These three methods ignore destroyWithScene. In Netcode, that flag decides whether the
        /// object is destroyed when its scene unloads.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => Manager.Spawn(this, NetworkManager.ServerClientId, false);
        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) => Manager.Spawn(this, clientId, false);
        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) => Manager.Spawn(this, clientId, true);
        public void Despawn(bool destroy = true) => Manager.Despawn(this, destroy);
        public void ChangeOwnership(ulong newOwnerClientId) => Manager.ChangeOwnership(this, newOwnerClientId);
        public void RemoveOwnership() => Manager.ChangeOwnership(this, NetworkManager.ServerClientId);

        internal void Prepare(ulong id, ulong owner, bool playerObject)
        {
            NetworkObjectId = id;
            OwnerClientId = owner;
            IsPlayerObject = playerObject;
            Behaviours = GetComponentsInChildren<NetworkBehaviour>(true);
            for (int i = 0; i < Behaviours.Length; i++) Behaviours[i].Prepare(this, (ushort)i);
        }

        internal void SpawnLocal()
        {
            IsSpawned = true;
            foreach (NetworkBehaviour b in Behaviours)
                Call(b.OnNetworkSpawn);
        }

        internal void DespawnLocal()
        {
            if (!IsSpawned) return;
            foreach (NetworkBehaviour b in Behaviours)
                Call(b.OnNetworkDespawn);
            IsSpawned = false;
            if (Manager != null && Manager.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out NetworkObject o) && ReferenceEquals(o, this))
                Manager.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
        }

        internal void SetOwner(ulong owner)
        {
            ulong local = Manager.LocalClientId;
            bool had = OwnerClientId == local;
            OwnerClientId = owner;
            bool has = owner == local;
            if (had == has) return;
            foreach (NetworkBehaviour b in Behaviours)
                Call(has ? b.OnGainedOwnership : b.OnLostOwnership);
        }

        static void Call(System.Action callback)
        {
            try { callback(); }
            catch (System.Exception e) { Debug.LogException(e); }
        }

        void OnDestroy()
        {
            if (!IsSpawned || Manager == null) return;
            if (Manager.IsServer) Manager.Despawn(this, false);
            else DespawnLocal();
        }
    }
}
