// Part of the Unity engine stand-in: UnityEngine.Pose.
using System;

namespace UnityEngine
{
    /// <summary>A position and a rotation.</summary>
    [Serializable]
    public struct Pose
    {
        public Vector3 position;
        public Quaternion rotation;

        public Pose(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
    }
}
