using AlsaTo.Core;
using AlsaTo.Player;
using UnityEngine;

namespace AlsaTo.Tests
{
    /// <summary>A headset the test holds: always tracked, standing on the floor, its hands where the test places their
    /// attach transforms.</summary>
    abstract class PlacedPose : IPoseSource
    {
        /// <summary>
        /// Always valid, with the floor at height zero.
        /// </summary>
        public bool IsValid => true;
        public float FloorY => 0f;
        public abstract void GetHead(out Vector3 pos, out Quaternion rot, out bool tracked);
        /// <summary>
        /// Hand poses are read from the attach transforms on each call, so moving a transform moves
        /// the hand.
        /// </summary>
        public void GetHand(Hand hand, out Vector3 pos, out Quaternion rot, out bool tracked)
        {
            Transform t = GetHandAttach(hand);
            pos = t.position;
            rot = t.rotation;
            tracked = true;
        }
        public abstract Transform GetHandAttach(Hand hand);
        public abstract void GetFingerInput(Hand hand, out float grip, out float trigger);
        /// <summary>
        /// Haptics are ignored unless a subclass overrides this.
        /// </summary>
        public virtual void SendHaptic(Hand hand, float amplitude, float duration) { }
    }
}
