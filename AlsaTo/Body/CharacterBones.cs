using System;
using AlsaTo.Core;
using UnityEngine;

namespace AlsaTo.Body
{
    /// <summary>The fingers of a hand, in the order of the per-finger tables.</summary>
    public enum Finger
    {
        /// <summary>
        /// FingerBone.finger stores these as plain ints, so reordering this enum changes the
        /// meaning of saved fingers.
        /// </summary>
        Thumb = 0,
        Index,
        Middle,
        Ring,
        Little
    }

    /// <summary>
    /// One finger joint of a character model, in bind-pose order after the game's bones.
    /// </summary>
    [Serializable]
    public struct FingerBone
    {
        public string name;
        public Hand hand;
        /// <summary>
        /// An int rather than a Finger, read in Finger order: 0 is the thumb, 4 the little finger.
        /// </summary>
        [Tooltip("Which finger (Finger enum order).")]
        public int finger;
        [Tooltip("Joint along the finger from the knuckle; 0 and 1 hang from the hand bone, later ones from the joint before.")]
        public int segment;
        public Vector3 localPosition;
        public Quaternion localRotation;
        [Tooltip("Curl (degrees about local X) of a closed fist.")]
        public float maxCurl;
    }

    /// <summary>
    /// An arm twist bone: it takes the share t of its game bone's twist.
    /// </summary>
    [Serializable]
    public struct TwistBone
    {
        public string name;
        /// <summary>
        /// The game bone whose twist this bone shares. Per the tooltip on twists, entries for one
        /// bone are grouped together with ascending t.
        /// </summary>
        public Bone bone;
        [Tooltip("Share of the bone's twist, 0 at its root, 1 at its end.")]
        public float t;
    }

    /// <summary>
    /// A face bone under the head: it turns about its axis by so many degrees per unit of the
    /// expression it answers to.
    /// </summary>
    [Serializable]
    public struct FaceBone
    {
        public string name;
        public Vector3 localPosition;
        public Vector3 axis;
        [Tooltip("Degrees per unit of jaw opening.")]
        public float open;
        [Tooltip("Degrees per unit of lids closing, and of lids opening wide.")]
        public float close, wide;
        [Tooltip("Degrees per unit of mouth stretching, and of lips pursing.")]
        public float stretch, purse;
        [Tooltip("Degrees per unit of brows knitting in pain.")]
        public float pain;
    }
}
