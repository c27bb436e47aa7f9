using AlsaTo.Core;
using AlsaTo.Player;
using UnityEngine;

namespace AlsaTo.UI
{
    /// <summary>Helpers for world-space touch UIs - the core "poke with your finger" interaction: find the fingertip nearest a panel and report where it is relative to the surface.</summary>
    public static class UiPoke
    {
        /// <summary>Tip of a controller: about 2 inches down the pointing ray - where a fingertip sits while you point. The heuristic that keeps button poking from needing hand tracking.</summary>
        public static Vector3 Tip(Transform controller) =>
            controller.position + controller.rotation * new Vector3(0, -0.02f, 0.05f);

        /// <summary>The nearest fingertip to a panel transform this frame, in panel-local space, with which hand it is.</summary>
        public static bool NearestTip(Transform t, out Vector3 local, out Hand hand)
        {
            local = default; hand = Hand.None;
            var rig = LocalPlayerRig.Instance; if (rig == null) return false;
            float best = float.MaxValue;
            // Only the two controllers count. Distance is measured in panel-local space, so the
            // panel's scale weighs into which tip is nearest.
            var tips = new[] { (rig.leftController, Hand.Left), (rig.rightController, Hand.Right) };
            foreach (var (c, h) in tips)
            {
                if (c == null) continue;
                var l = t.InverseTransformPoint(Tip(c));
                float d = l.sqrMagnitude;
                if (d < best) { best = d; local = l; hand = h; }
            }
            // Returns false when there is no rig or both controllers are null.
            return hand != Hand.None;
        }
    }
}
