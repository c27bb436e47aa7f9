using UnityEngine;
using Unity.Netcode;
using AlsaTo.Core;
using AlsaTo.Config;

namespace AlsaTo.Net
{
    /// <summary>Puts the room's loose things back after they are broken.
    /// Server only.
    ///
    /// Each entry keeps a spot filled: a while after its prop is gone
    /// (despawned or broken), a fresh one is set out where it stood, as
    /// long as nobody is standing right there.
    ///
    /// Once the room has been empty of human players for a while after
    /// something went missing, every prop is despawned and set back where
    /// it stood, so the room is as it was built for the next people who
    /// get in it.</summary>
    public sealed class PropSpawner : MonoBehaviour
    {
        /// <summary>
        /// One spot in the room: what to set out there, where, and turned how far about the
        /// vertical axis.
        /// </summary>
        [System.Serializable]
        public struct Entry
        {
            public GameObject prefab;
            public Vector3 position;
            public float yaw;
        }

        public Entry[] entries = System.Array.Empty<Entry>();

        [Tooltip("Seconds after a thing was broken until a new one stands in its place.")]
        public float remakeAfter = 45f;

        [Tooltip("Seconds a room stands empty before everything in it is put back.")]
        public float tidyAfter = 20f;

        /// <summary>
        /// Counts props still spawned, broken ones included, since only IsSpawned is checked.
        /// </summary>
        public int Count
        {
            get
            {
                int count = 0;
                if (m_Live != null)
                {
                    foreach (NetworkProp prop in m_Live)
                    {
                        if (prop != null && prop.IsSpawned) count++;
                    }
                }
                return count;
            }
        }

        private NetworkProp[] m_Live;
        private float[] m_GoneAt;
        private float m_NextCheck;
        private float m_EmptySince = -1f;
        private bool m_Untidy;

        private void Update()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer || !nm.IsListening)
            {
                // Dropping the arrays makes the next server session build them again and spawn
                // every prop fresh.
                m_Live = null;     // lobbies come and go; start over each time
                return;
            }
            if (Time.unscaledTime < m_NextCheck) return;
            // The rest of the work runs at most twice a second, on unscaled time so time scale
            // does not change it.
            m_NextCheck = Time.unscaledTime + 0.5f;

            // First time this lobby: put the props in.
            if (m_Live == null)
            {
                // Sized once per session; every loop below indexes these by entries.Length, so
                // entries must keep this length.
                m_Live = new NetworkProp[entries.Length];
                m_GoneAt = new float[entries.Length];
                for (int i = 0; i < entries.Length; i++) Make(i);
                if (entries.Length > 0)
                    Debug.Log("[AlsaTo] " + Count + " loose things set out in the room");
                return;
            }

            // Find out which ones are gone, and put new ones in their place.
            for (int i = 0; i < entries.Length; i++)
            {
                // A broken prop counts as gone even while it is still spawned.
                bool gone = m_Live[i] == null || !m_Live[i].IsSpawned || m_Live[i].Broken;
                if (!gone) continue;
                // A zero in m_GoneAt means the slot was not yet seen gone.
                if (m_GoneAt[i] <= 0f)
                {
                    m_GoneAt[i] = Time.unscaledTime;
                    m_Untidy = true;        // something went missing: tidy up later
                }
                else if (Time.unscaledTime - m_GoneAt[i] >= remakeAfter
                      && SpotFree(entries[i].position))
                {
                    Make(i);
                }
            }

            if (GameSession.HumanCount() > 0)
            {
                // A visitor is in the room: leave it as it is.
                m_EmptySince = -1f;
                // Any visit marks the room untidy, so it is tidied once it empties.
                m_Untidy = true;
                return;
            }
            if (m_EmptySince < 0f) m_EmptySince = Time.unscaledTime;
            // With tidyAfter 20 and the room empty from 100 s, the tidy runs at the first check
            // from 120 s on.
            if (!m_Untidy || Time.unscaledTime - m_EmptySince < tidyAfter) return;

            // The room has been empty a while: put it right. Every prop
            // is despawned and set out again where it was built.
            m_Untidy = false;
            for (int i = 0; i < entries.Length; i++)
            {
                if (m_Live[i] != null && m_Live[i].IsSpawned)
                    m_Live[i].NetworkObject.Despawn(true);
                Make(i);
            }
        }

        /// <summary>Not too close to anyone, or a prop could come to rest
        /// inside them, which is not a good thing from a clean spawn.</summary>
        private static bool SpotFree(Vector3 at)
        {
            foreach (NetworkPlayer someone in NetworkPlayer.All)
            {
                if (someone == null || !someone.IsSpawned || someone.IsDead) continue;
                if (!someone.HasDisplayPose) continue;
                Vector3 d = someone.DisplayPose.headPos - at;
                // Height is ignored, so a player above or below the spot also blocks it.
                d.y = 0f;
                // Squared lengths are compared, so no square root is needed; the limit is 1.2 m.
                if (d.sqrMagnitude < 1.2f * 1.2f) return false;
            }
            return true;
        }

        private void Make(int i)
        {
            // Clearing first leaves the slot empty if the prefab is missing or unusable, so it
            // keeps being found gone.
            m_GoneAt[i] = 0f;
            m_Live[i] = null;
            Entry e = entries[i];
            if (e.prefab == null) return;

            GameObject g = Instantiate(e.prefab, e.position,
                Quaternion.Euler(0f, e.yaw, 0f));
            NetworkObject no = g.GetComponent<NetworkObject>();
            NetworkProp prop = g.GetComponent<NetworkProp>();
            if (no == null || prop == null)
            {
                Debug.LogError("[AlsaTo] " + e.prefab.name
                    + " is not a room prop (no NetworkObject / NetworkProp)");
                Destroy(g);
                return;
            }
            // The prop stays when the client that owns it leaves.
            no.DontDestroyWithOwner = true;
            // Spawned with destroyWithScene, so it goes when the scene unloads.
            no.Spawn(true);
            m_Live[i] = prop;
        }
    }
}
