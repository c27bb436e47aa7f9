using AlsaTo.Core;
using UnityEngine;

namespace AlsaTo.Player
{
    /// <summary>
    /// Where a fighter's body comes from: the headset rig for the local human, a scripted
    /// source for bots and the smoke test. The networked player reads it the same way
    /// whichever it is.
    /// </summary>
    public interface IPoseSource
    {
        /// <summary>Whether the source has a body to report yet.</summary>
        bool IsValid { get; }

        /// <summary>The floor under the source's feet.</summary>
        float FloorY { get; }

        /// <summary>
        /// A source reports tracked false when it has no pose for that part; LobbyBody then uses a
        /// rest pose instead.
        /// </summary>
        void GetHead(out Vector3 pos, out Quaternion rot, out bool tracked);
        void GetHand(Hand hand, out Vector3 pos, out Quaternion rot, out bool tracked);

        /// <summary>The transform a held item follows in this hand.</summary>
        Transform GetHandAttach(Hand hand);

        /// <summary>
        /// Callers read grip as a fraction, compared against thresholds such as 0.35 and 0.65.
        /// </summary>
        void GetFingerInput(Hand hand, out float grip, out float trigger);
        /// <summary>
        /// May do nothing; the scripted source ignores it.
        /// </summary>
        void SendHaptic(Hand hand, float amplitude, float duration);
    }
}
