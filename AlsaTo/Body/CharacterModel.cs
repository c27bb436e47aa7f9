using System;
using AlsaTo.Core;
using UnityEngine;

namespace AlsaTo.Body
{
    /// <summary>
    /// A character's mesh art: body and head meshes with their materials, the bind-pose
    /// bone names, finger, twist and face bones, and the skin tone used on cut pieces.
    /// </summary>
    [CreateAssetMenu(menuName = "AlsaTo/Character Model", fileName = "CharacterModel")]
    public sealed class CharacterModel : ScriptableObject
    {
        public BodyType type;
        public Mesh body;
        public Mesh head;
        public Material[] bodyMaterials;
        public Material[] headMaterials;
        [Tooltip("Index of the skin submesh in each mesh (tinted when dead; -1 if none).")]
        public int bodySkinSubmesh;
        public int headSkinSubmesh;

        /// <summary>Bone names in bind-pose order: the game's bones (Bone enum order), the finger
        /// bones, then the arm twist bones.</summary>
        [Tooltip("Bone names in bind-pose order: the game's bones (Bone enum order), the finger bones, " +
                 "then the arm twist bones.")]
        public string[] boneNames;
        /// <summary>
        /// Per the bind-pose order, fingers[i] pairs with boneNames[GameBoneCount + i], and
        /// twists[j] with boneNames[GameBoneCount + fingers.Length + j].
        /// </summary>
        public FingerBone[] fingers;
        [Tooltip("Arm twist bones, in bind-pose order after the fingers " +
                 "(grouped per game bone, ascending t).")]
        public TwistBone[] twists;
        [Tooltip("Face bones, in bind-pose order after the twist bones " +
                 "(empty: a face that does not move).")]
        public FaceBone[] face;

        /// <summary>Flesh-cap bone radius as a fraction of the cut cross-section, per bone (Bone enum order).</summary>
        [Tooltip("Flesh-cap bone radius as a fraction of the cut cross-section, per bone (Bone enum order).")]
        public float[] boneFractions;

        [Tooltip("Colour of skin on gibs and stumps.")]
        public Color skinTone = new Color(0.86f, 0.68f, 0.58f);

        /// <summary>
        /// The number of leading bind-pose entries that are game bones.
        /// </summary>
        public int GameBoneCount => (int)Bone.Count;
    }

}
