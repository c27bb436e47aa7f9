/*
 * Keeps a severed piece dangling from its stump. A kinematic anchor body follows a hinge point on
 * the cut bone every physics step, and a ConfigurableJoint ties the piece to it with a small slack
 * and free rotation. An optional three-point line draws a flap of skin between the two. Every live
 * hang sits in a static list, where PieceOf, Release and Rebind look it up by owner and chain.
 * Free ends a hang: it destroys the joint, gives the piece a timed lifetime and removes the hang
 * object.
 */
using System.Collections.Generic;
using AlsaTo.Core;
using UnityEngine;

namespace AlsaTo.Feedback
{
    public sealed class HangingLimb : MonoBehaviour
    {
        static readonly List<HangingLimb> s_All = new List<HangingLimb>();

        Transform m_Owner;
        LimbChain m_Chain;
        Bone m_BoneId;
        Transform m_Bone;
        Vector3 m_Local; // the hinge, in the severed bone's space
        Rigidbody m_Anchor;
        Rigidbody m_Piece;
        Vector3 m_PieceLocal; // at the same point, in the piece's space
        ConfigurableJoint m_Joint;
        LineRenderer m_Flap;
        Vector3 m_LastAnchor;
        float m_PieceLifetime;

        public static HangingLimb Attach(Transform owner, LimbChain chain, Bone boneId, Transform bone,
            Vector3 hinge, Rigidbody piece, Material flap, float breakForce, float pieceLifetime)
        {
            // Without a bone or a piece it returns null, and any hang already on this chain is
            // left in place.
            if (bone == null || piece == null) return null;

            // Any earlier hang on this owner's chain is let go first, so that PieceOf and Release
            // find the new one.
            Release(owner, chain, Vector3.zero);

            var go = new GameObject("HangingLimb_" + chain) { layer = Layers.Gib };
            // The object sits exactly at the hinge, so a joint anchor of zero is the hinge itself.
            go.transform.SetPositionAndRotation(hinge, bone.rotation);
            var hang = go.AddComponent<HangingLimb>();
            hang.m_Owner = owner;
            hang.m_Chain = chain;
            hang.m_BoneId = boneId;
            hang.m_Bone = bone;
            // The hinge is stored in bone space so FixedUpdate can recompute its world position as
            // the bone moves.
            hang.m_Local = bone.InverseTransformPoint(hinge);
            hang.m_Piece = piece;
            // This is used as the joint's connected anchor, as the piece end of the flap and as
            // the spurt point in Free.
            hang.m_PieceLocal = piece.transform.InverseTransformPoint(hinge);
            hang.m_PieceLifetime = pieceLifetime;
            hang.m_LastAnchor = hinge;

            var anchor = go.AddComponent<Rigidbody>();
            // Being kinematic, the anchor is moved only by code and drags the piece through the
            // joint without being pushed back.
            anchor.isKinematic = true;
            anchor.useGravity = false;
            anchor.interpolation = RigidbodyInterpolation.Interpolate;
            hang.m_Anchor = anchor;

            var joint = go.AddComponent<ConfigurableJoint>();
            joint.autoConfigureConnectedAnchor = false;
            joint.connectedBody = piece;
            joint.anchor = Vector3.zero;
            joint.connectedAnchor = hang.m_PieceLocal;
            // The linear limit lets the two hinge points drift about 1.2 cm apart, while the free
            // angular motion lets the piece swing.
            joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Limited;
            joint.linearLimit = new SoftJointLimit { limit = 0.012f };
            joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Free;
            joint.rotationDriveMode = RotationDriveMode.Slerp;
            // With zero spring the drive pulls toward no pose; it only damps the swing, and
            // maximumForce caps that damping.
            joint.slerpDrive = new JointDrive { positionSpring = 0f, positionDamper = 0.05f, maximumForce = 5f };
            // The break force is floored at 60, so a breakForce of 20 gives 60; breaking calls
            // OnJointBreak.
            joint.breakForce = Mathf.Max(60f, breakForce);
            joint.enablePreprocessing = false;
            hang.m_Joint = joint;

            if (flap != null)
            {
                var line = go.AddComponent<LineRenderer>();
                line.sharedMaterial = flap;
                // The three points are the stump side, the midpoint and the piece side, and
                // LateUpdate sets them each frame.
                line.positionCount = 3;
                line.useWorldSpace = true;
                line.widthCurve = new AnimationCurve(
                    new Keyframe(0f, 0.034f), new Keyframe(0.5f, 0.020f), new Keyframe(1f, 0.030f));
                line.numCapVertices = 2;
                line.textureMode = LineTextureMode.Stretch;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.startColor = line.endColor = new Color(0.62f, 0.20f, 0.18f, 1f);
                hang.m_Flap = line;
            }

            // The hang is registered only once fully built, so lookups never see a half-made one.
            s_All.Add(hang);
            return hang;
        }

        // the piece hanging off the given owner's chain, if any
        public static Rigidbody PieceOf(Transform owner, LimbChain chain)
        {
            // Returns the first match; destroyed entries compare equal to null and are skipped.
            for (int i = 0; i < s_All.Count; i++)
            {
                var h = s_All[i];
                if (h == null || h.m_Owner != owner || h.m_Chain != chain) continue;
                return h.m_Piece;
            }
            return null;
        }

        /// <summary>
        /// Walks backward so dead entries can be pruned in place, frees only the first match it
        /// reaches and returns whether it found one.
        /// </summary>
        public static bool Release(Transform owner, LimbChain chain, Vector3 impulse)
        {
            for (int i = s_All.Count - 1; i >= 0; i--)
            {
                var h = s_All[i];
                if (h == null) { s_All.RemoveAt(i); continue; }
                if (h.m_Owner != owner || h.m_Chain != chain) continue;
                h.Free(impulse);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Frees every hang holding this piece; walking backward keeps the loop valid while Free
        /// removes entries.
        /// </summary>
        public static void Release(Rigidbody piece)
        {
            for (int i = s_All.Count - 1; i >= 0; i--)
            {
                var h = s_All[i];
                if (h != null && h.m_Piece == piece) h.Free(Vector3.zero);
            }
        }

        // hands the limbs hanging off one owner to another: the hinge bone is looked up again in the new
        // skeleton, and the hanging piece stops colliding with the colliders in ignore
        public static void Rebind(Transform owner, Transform newOwner, Transform[] bones, System.Collections.Generic.IReadOnlyList<Collider> ignore)
        {
            // Each Bone id doubles as an index into bones; an id out of range or a missing bone
            // keeps the old bone.
            for (int i = 0; i < s_All.Count; i++)
            {
                var h = s_All[i];
                if (h == null || h.m_Owner != owner) continue;
                h.m_Owner = newOwner;
                var b = bones != null && (int)h.m_BoneId < bones.Length ? bones[(int)h.m_BoneId] : null;
                if (b != null) h.m_Bone = b;
                if (ignore != null && h.m_Piece != null)
                {
                    // Every collider under the piece is paired with every collider in ignore.
                    var cols = h.m_Piece.GetComponentsInChildren<Collider>();
                    for (int c = 0; c < cols.Length; c++)
                        foreach (var other in ignore)
                            if (other != null && cols[c] != null)
                                Physics.IgnoreCollision(cols[c], other, true);
                }
            }
        }

        void Free(Vector3 impulse)
        {
            // It leaves the list at once, because Destroy only takes effect at the end of the
            // frame and lookups must stop seeing it now.
            s_All.Remove(this);
            if (m_Joint != null) Destroy(m_Joint);
            m_Joint = null;
            if (m_Piece != null)
            {
                // An impulse is applied only to a non-kinematic piece and only above 0.001 in
                // length (0.000001 squared).
                if (!m_Piece.isKinematic && impulse.sqrMagnitude > 0.000001f)
                    m_Piece.AddForce(impulse, ForceMode.Impulse);
                // An existing TimedDestroy is kept; otherwise the lifetime is at least 5 s, so a
                // pieceLifetime of 2 gives 5.
                if (m_Piece.GetComponent<TimedDestroy>() == null)
                {
                    var t = m_Piece.gameObject.AddComponent<TimedDestroy>();
                    t.seconds = Mathf.Max(5f, m_PieceLifetime);
                }
                if (GoreFX.On) GoreFX.Spurt(m_Piece.transform.TransformPoint(m_PieceLocal), Vector3.down, 12f, 1.2f);
            }
            // Only the hang object goes; the piece lives on until its TimedDestroy.
            Destroy(gameObject);
        }

        /// <summary>
        /// This runs in the physics step so the anchor moves in time with the joint solve, and a
        /// lost bone or piece ends the hang.
        /// </summary>
        void FixedUpdate()
        {
            // the kinematic anchor follows the hinge on the severed bone
            if (m_Bone == null || m_Piece == null) { Free(Vector3.zero); return; }
            Vector3 anchor = m_Bone.TransformPoint(m_Local);
            Vector3 shift = anchor - m_LastAnchor;
            // a jump of more than 0.35m in one step is moved outright, carrying the piece along with it
            if (shift.sqrMagnitude > 0.1225f)
            {
                // 0.1225 is 0.35 squared. Placing the anchor outright and shifting the piece by
                // the same amount keeps their offset, so the joint doesn't fling the piece across
                // the jump.
                m_Anchor.position = anchor;
                m_Piece.position += shift;
            }
            else
            {
                // For ordinary steps, MovePosition lets the kinematic anchor carry a velocity into
                // the joint and interpolate smoothly.
                m_Anchor.MovePosition(anchor);
            }
            m_Anchor.MoveRotation(m_Bone.rotation);
            // This is remembered so the next step can measure its jump.
            m_LastAnchor = anchor;
        }

        void LateUpdate()
        {
            // The flap is drawn only while all three exist.
            if (m_Flap == null || m_Bone == null || m_Piece == null) return;
            Vector3 a = m_Bone.TransformPoint(m_Local);
            Vector3 b = m_Piece.transform.TransformPoint(m_PieceLocal);
            Vector3 boneUp = m_Bone.up;
            // The stump end sits 2 cm back along the bone's up, and the piece end 2 cm along the
            // piece's own up, since bone up seen in bone space is the local up axis.
            m_Flap.SetPosition(0, a - boneUp * 0.02f);
            m_Flap.SetPosition(1, (a + b) * 0.5f);
            m_Flap.SetPosition(2, b + m_Piece.transform.TransformDirection(
                m_Bone.InverseTransformDirection(boneUp)) * 0.02f);
        }

        /// <summary>
        /// By the time Unity calls this the joint is already destroyed, so Free must not destroy it
        /// again.
        /// </summary>
        void OnJointBreak(float force)
        {
            m_Joint = null; // it's already broken
            if (m_Piece != null)
                ImpactAudio.Play(ImpactSound.Squelch, m_Piece.position, 0.8f);
            Free(Vector3.zero);
        }

        /// <summary>
        /// Covers a hang destroyed by other means, so the list doesn't keep it.
        /// </summary>
        void OnDestroy() { s_All.Remove(this); }
    }
}
