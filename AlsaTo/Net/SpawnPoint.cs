using UnityEngine;

namespace AlsaTo.Net
{
    /// <summary>
    /// A spawn marker inside a map prefab. The pose is the marker transform's; the
    /// index addresses it; <see cref="dummy"/> selects server dummy-player spawns
    /// (invisible bodies for bot/server testing) over real player spawns.
    /// </summary>
    public sealed class SpawnPoint : MonoBehaviour
    {
        public int index;
        public bool dummy;

        public Vector3 Position => transform.position;
        /// <summary>
        /// Only yaw is exposed, in degrees as Unity reports it (0 to 360), read live from the
        /// transform.
        /// </summary>
        public float Yaw => transform.eulerAngles.y;
    }
}
