/*
 * Builds and drives a small set of primitive-mesh GameObjects that show a character's medical
 * supplies. The constructor creates every piece once: a bandage pouch with four linen rolls and a
 * tourniquet pouch with two straps under a root parented to the pelvis, plus a held roll and a
 * held strap parented to each hand. Set only switches pieces on or off from the counts and held
 * supplies, and the constructor calls it so everything starts hidden. The hand pieces live outside
 * the root, so SetVisible and Destroy handle them separately from the pouch hierarchy.
 */
using AlsaTo.Config;
using AlsaTo.Core;
using UnityEngine;

namespace AlsaTo.Body
{
    /// <summary>
    /// The belt kit, built under the pelvis: a leather bandage pouch (roll of cloth inside)
    /// and a pouch of tourniquets (one coiled linen strap each). A hand holding a supply
    /// shows the supply in it — the bandage roll, or the tourniquet strap hanging from
    /// the held fist. Pieces are plain cubes/cylinders, like the limbs.
    /// </summary>
    public sealed class BeltKit
    {
        readonly GameObject m_Root;
        /// <summary>
        /// Roll i is shown while i &lt; bandages, so a count of 2 shows slots 0 and 1; counts above
        /// 4 show all four, and zero or negative counts hide them all.
        /// </summary>
        readonly GameObject[] m_Rolls = new GameObject[4];     // body pouch, by remaining bandages
        readonly GameObject[] m_Straps = new GameObject[2];    // body pouch, by remaining tourniquets
        /// <summary>
        /// Index 0 is the left hand and 1 the right. An entry stays null when that hand transform
        /// was null at construction, and every later loop skips nulls.
        /// </summary>
        readonly GameObject[] m_HandRoll = new GameObject[2];  // L/R, by held supply
        readonly GameObject[] m_HandStrap = new GameObject[2];
        /// <summary>
        /// Shared by every instance and loaded from Unity's built-in meshes only on the first
        /// construction.
        /// </summary>
        static Mesh s_Cube, s_Cylinder;

        public BeltKit(Transform pelvis, Transform handL, Transform handR,
                       Material leather, Material linen, AnatomyConfig a, AvatarConfig av, int layer)
        {
            if (s_Cube == null)
            {
                s_Cube = Resources.GetBuiltinResource<Mesh>("Cube.fbx");
            }
            if (s_Cylinder == null)
            {
                s_Cylinder = Resources.GetBuiltinResource<Mesh>("Cylinder.fbx");
            }

            m_Root = new GameObject("BeltKit") { layer = layer };
            // Passing false keeps the root at the pelvis origin, so all pouch offsets below are in
            // the pelvis frame.
            m_Root.transform.SetParent(pelvis, false);

            // Bandage pouch: a leather box with a foldover flap, and a roll of cloth inside.
            Transform pouch = Node("BandagePouch", m_Root.transform, a.bandagePouch,
                                   new Vector3(0f, -32f, 0f), layer);
            Part(s_Cube, pouch, new Vector3(0.000f, -0.012f, 0f), Vector3.zero,
                 new Vector3(0.082f, 0.062f, 0.040f), leather, layer); // body
            Part(s_Cube, pouch, new Vector3(0.000f,  0.026f, -0.016f), new Vector3(-20f, 0f, 0f),
                 new Vector3(0.086f, 0.030f, 0.008f), leather, layer); // flap
            for (int i = 0; i < m_Rolls.Length; i++)
            {
                // Slots step 0.018 along x from -0.027, giving -0.027, -0.009, 0.009 and 0.027,
                // and alternate a +4 and -5 degree tilt so the rolls do not look stacked.
                m_Rolls[i] = Part(s_Cylinder, pouch,
                                  new Vector3(-0.027f + 0.018f * i, 0.014f, 0.004f),
                                  new Vector3(0f, 0f, i % 2 == 0 ? 4f : -5f),
                                  new Vector3(0.017f, 0.021f, 0.017f), linen, layer);
            }

            // Tourniquet pouch: each remaining tourniquet is a coiled linen strap.
            Transform strapPouch = Node("Tourniquets", m_Root.transform, a.tourniquetPouch,
                                        new Vector3(0f, 32f, 0f), layer);
            for (int i = 0; i < m_Straps.Length; i++)
            {
                // Each strap gets its own node so one SetActive on the coil hides or shows both
                // the strap body and its buckle bar; the two coils sit at x = -0.018 and 0.018.
                Transform coil = Node("Strap", strapPouch,
                                      new Vector3(-0.018f + 0.036f * i, -0.020f, 0f),
                                      new Vector3(0f, 0f, i == 0 ? 3f : -4f), layer);
                Part(s_Cube, coil, Vector3.zero, Vector3.zero,
                     new Vector3(0.026f, 0.100f, 0.009f), leather, layer); // strap body
                Part(s_Cylinder, coil, new Vector3(0f, 0.030f, 0.009f), new Vector3(0f, 0f, 90f),
                     new Vector3(0.009f, 0.028f, 0.009f), linen, layer);   // buckle bar at top
                m_Straps[i] = coil.gameObject;
            }

            // Per hand: a held bandage (a small cream roll) or a held tourniquet (leather
            // strap over the coiled linen loop, hanging from the fist).
            for (int i = 0; i < 2; i++)
            {
                Transform hand = (i == 0) ? handL : handR;
                // With no hand transform, that side's held pieces stay null and are never shown.
                if (hand == null)
                {
                    continue;
                }
                float side = (i == 0) ? -1f : 1f;
                Vector3 wrist = av != null ? av.wristOffset : Vector3.zero;
                wrist.x *= side; // mirror to the grip side
                // The wrist offset is mirrored the same way BodySolver.WristFromController mirrors
                // it, then subtracted. With wristOffset (0.02, 0, -0.05) on the left hand (side
                // -1), wrist becomes (-0.02, 0, -0.05) and gripPos is (-0.004, 0, 0) - wrist =
                // (0.016, 0, 0.05).
                Vector3 gripPos = new Vector3(0.004f * side, 0f, 0f) - wrist;

                m_HandRoll[i] = Part(s_Cylinder, hand, gripPos, new Vector3(90f, 0f, 0f),
                                     new Vector3(0.030f, 0.024f, 0.030f), linen, layer);
                // Grouped under one node so the strap and its linen loop toggle together.
                Transform held = Node("HeldStrap", hand, gripPos, Vector3.zero, layer);
                Part(s_Cube, held, Vector3.zero, new Vector3(90f, 0f, 0f),
                     new Vector3(0.026f, 0.130f, 0.009f), leather, layer);
                Part(s_Cylinder, held, new Vector3(0.012f * side, 0f, 0.030f), Vector3.zero,
                     new Vector3(0.009f, 0.028f, 0.009f), linen, layer);
                m_HandStrap[i] = held.gameObject;
            }

            // Zero counts and no held supply start every piece hidden until the first real Set.
            Set(0, 0, Supply.None, Supply.None);
        }

        /// <summary>
        /// Creates an empty transform with a local pose under the parent, used to group parts that
        /// are toggled as one.
        /// </summary>
        static Transform Node(string name, Transform parent, Vector3 pos, Vector3 euler, int layer)
        {
            var t = new GameObject(name) { layer = layer }.transform;
            t.SetParent(parent, false);
            t.localPosition = pos;
            t.localRotation = Quaternion.Euler(euler);
            return t;
        }

        /// <summary>
        /// The built-in cube spans one unit, so its scale is its size in metres; the built-in
        /// cylinder is two units tall, so its y scale is half its length.
        /// </summary>
        static GameObject Part(Mesh mesh, Transform parent, Vector3 pos, Vector3 euler,
                               Vector3 scale, Material mat, int layer)
        {
            var go = new GameObject(mesh != null ? mesh.name : "Part") { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = Quaternion.Euler(euler);
            go.transform.localScale = scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.receiveShadows = true;
            return go;
        }

        /// <summary>
        /// Only toggles active flags and creates nothing; a hand shows at most one piece, because a
        /// held supply is either Bandage or Tourniquet.
        /// </summary>
        public void Set(int bandages, int tourniquets, Supply left, Supply right)
        {
            for (int i = 0; i < m_Rolls.Length; i++)
            {
                if (m_Rolls[i] != null)
                {
                    m_Rolls[i].SetActive(i < bandages);
                }
            }
            for (int i = 0; i < m_Straps.Length; i++)
            {
                if (m_Straps[i] != null)
                {
                    m_Straps[i].SetActive(i < tourniquets);
                }
            }
            for (int i = 0; i < 2; i++)
            {
                Supply held = (i == 0) ? left : right;
                if (m_HandRoll[i] != null)
                {
                    m_HandRoll[i].SetActive(held == Supply.Bandage);
                }
                if (m_HandStrap[i] != null)
                {
                    m_HandStrap[i].SetActive(held == Supply.Tourniquet);
                }
            }
        }

        /// <summary>
        /// Hiding the root hides both pouches; the hand pieces are not under it and need their own
        /// pass. Showing again returns early and leaves them off until the next Set call.
        /// </summary>
        public void SetVisible(bool visible)
        {
            if (m_Root != null)
            {
                m_Root.SetActive(visible);
            }
            if (visible)
            {
                return;
            }
            for (int i = 0; i < 2; i++)
            {
                if (m_HandRoll[i] != null)
                {
                    m_HandRoll[i].SetActive(false);
                }
                if (m_HandStrap[i] != null)
                {
                    m_HandStrap[i].SetActive(false);
                }
            }
        }

        /// <summary>
        /// The hand pieces are separate objects outside the root, so they must be destroyed on
        /// their own; Unity's Object.Destroy takes effect at the end of the frame.
        /// </summary>
        public void Destroy()
        {
            if (m_Root != null)
            {
                Object.Destroy(m_Root);
            }
            for (int i = 0; i < 2; i++)
            {
                if (m_HandRoll[i] != null)
                {
                    Object.Destroy(m_HandRoll[i]);
                }
                if (m_HandStrap[i] != null)
                {
                    Object.Destroy(m_HandStrap[i]);
                }
            }
        }
    }
}
