/*
 * Builds the gore effects and the training dummy. GoreFX gets named placeholder materials, each a
 * fresh URP Lit material, and four gib kinds whose meshes MannequinMesh generates as small
 * ellipsoids and capsules. The dummy is an AvatarView holding one empty child per Bone, a
 * Mannequin linked back to that view, and a TrainingDummy pointing at the avatar. Gibs and
 * mannequin share the same flesh and bone materials, and the mannequin's tissue is the material
 * GoreFX holds.
 */
using AlsaTo.Body;
using AlsaTo.Feedback;
using AlsaTo.Phys;
using UnityEngine;

namespace AlsaTo.Core
{
    public static partial class GameScene
    {
        /// <summary>
        /// The body's part of the scene: GoreFX, which carries the blood, with blank placeholder materials (the
        /// game's textures are not in the repo) and gibs modelled from the mannequin's own meshes, and the
        /// training dummy: a mannequin on its sixteen bones that stands beside the arena as a held-up ragdoll.
        /// </summary>
        static partial void BuildBody(Transform arena)
        {
            var fx = new GameObject("GoreFX").AddComponent<GoreFX>();
            fx.dropMaterial = Placeholder("BloodParticle");
            fx.decalMaterial = Placeholder("BloodDecal");
            fx.woundMaterial = Placeholder("Wound");
            fx.tissueMaterial = Placeholder("Tissue");
            fx.gutMaterial = Placeholder("Gut");
            // Made once and shared by the gib definitions and the mannequin below, so both draw
            // with the same Material objects.
            Material flesh = Placeholder("Flesh"), bone = Placeholder("Bone");
            fx.gibs = new[]
            {
                new GibDef { kind = GibKind.Meat, mesh = MannequinMesh.Ellipsoid("GibMeat", Vector3.zero, new Vector3(0.024f, 0.016f, 0.02f), 6, 10), materials = new[] { flesh }, skinSlot = -1, mass = 0.03f },
                new GibDef { kind = GibKind.Bone, mesh = MannequinMesh.Capsule("GibBone", 0.05f, 0.011f, 0.009f), materials = new[] { bone }, skinSlot = -1, mass = 0.06f },
                new GibDef { kind = GibKind.Flap, mesh = MannequinMesh.Ellipsoid("GibFlap", Vector3.zero, new Vector3(0.03f, 0.005f, 0.022f), 6, 10), materials = new[] { flesh }, skinSlot = 0, mass = 0.02f },
                new GibDef { kind = GibKind.Strand, mesh = MannequinMesh.Capsule("GibStrand", 0.07f, 0.004f, 0.003f), materials = new[] { flesh }, skinSlot = -1, mass = 0.01f },
            };

            var dummy = new GameObject("Training Dummy");
            dummy.transform.SetParent(arena, false);
            // SetParent keeps the local pose, but SetPositionAndRotation then sets world values:
            // the dummy stands at (-2.5, 0, 5) and looks along (2.5, 0, -5), the exact reverse of
            // its position, so it faces the world origin.
            dummy.transform.SetPositionAndRotation(new Vector3(-2.5f, 0f, 5f), Quaternion.LookRotation(new Vector3(2.5f, 0f, -5f)));
            var avatar = dummy.AddComponent<AvatarView>();
            // One transform per Bone value; Bone.Count is 16, so index i, the enum value and the
            // child's name agree, e.g. index 9 is HandR.
            avatar.bones = new Transform[(int)Bone.Count];
            for (int i = 0; i < avatar.bones.Length; i++)
            {
                var b = new GameObject(((Bone)i).ToString());
                b.transform.SetParent(dummy.transform, false);
                avatar.bones[i] = b.transform;
            }
            var mannequin = dummy.AddComponent<Mannequin>();
            mannequin.view = avatar;
            mannequin.skin = Placeholder("Skin");
            mannequin.flesh = flesh;
            mannequin.bone = bone;
            mannequin.tissue = fx.tissueMaterial;
            mannequin.leather = Placeholder("Leather");
            avatar.mannequin = mannequin;
            dummy.AddComponent<TrainingDummy>().avatar = avatar;
        }

        static Material Placeholder(string name) => new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
    }
}
