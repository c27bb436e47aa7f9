/*
 * Describes one round shield as a Unity asset: geometry in metres in grip-pose space, mass and
 * inertia, hand force and torque scales, and whether blades bite into it. PlateCenterLocal and
 * HalfThickness derive the plate's position and faces from these fields, and GripRotation gives
 * the rotation that sets the shield's face against the hand.
 */
using UnityEngine;

namespace AlsaTo.Config
{
    /// <summary>
    /// A round wooden shield held by its central handle. Geometry is in metres in the
    /// grip-pose space. Mass and inertia are about the centre of mass (disc of radius R:
    /// mR²/4 about the diameters, mR²/2 about the axis).
    /// </summary>
    [CreateAssetMenu(menuName = "AlsaTo/Shield Definition", fileName = "ShieldDefinition")]
    public sealed class ShieldDefinition : ScriptableObject
    {
        [Header("Geometry (m)")]
        public float radius = 0.29f;
        public float thickness = 0.022f;
        [Tooltip("Face tilt (deg) up from the forearm line.")]
        public float faceTilt = 0f;
        [Tooltip("Distance from the grip centre to the middle of the plate along +Z (the fist sits inside the boss).")]
        public float plateOffset = 0.03f;
        public float bossRadius = 0.08f;
        public float bossHeight = 0.055f;
        public float rimWidth = 0.02f;

        [Header("Mass")]
        public float mass = 3.2f;
        public Vector3 centerOfMass = new Vector3(0f, 0f, 0.035f);
        /// <summary>
        /// This is stored as a plain field, so changing radius or mass leaves it as it is.
        /// </summary>
        [Tooltip("Principal inertia (kg m^2) about the centre of mass: disc of radius R, I = mR^2/4 about diameters, mR^2/2 about the normal.")]
        public Vector3 inertiaTensor = new Vector3(0.075f, 0.075f, 0.14f);

        [Header("Grip (controller grip-pose space)")]
        public Vector3 gripPositionOffset = Vector3.zero;
        [Tooltip("Hand force/torque limits relative to the sword (a shield is heavy and held close to the body).")]
        public float forceScale = 1.3f;
        public float torqueScale = 3f;

        [Header("Blades biting into the wood")]
        public bool bladesCanBite = true;
        /// <summary>
        /// Only used when bladesCanBite is on; the depth below is in metres, 16 mm.
        /// </summary>
        [Tooltip("Edge or point speed into the face (m/s) needed for a blade to bite and stick.")]
        public float biteMinSpeed = 4.5f;
        [Tooltip("How deep (m) a biting blade sinks into the boards.")]
        public float biteDepth = 0.016f;

        /// <summary>
        /// The plate centre is 0.03 m along +Z from the grip; with HalfThickness of 0.011 m, its
        /// faces lie at 0.019 and 0.041 m.
        /// </summary>
        public Vector3 PlateCenterLocal => new Vector3(0f, 0f, plateOffset);
        public float HalfThickness => thickness * 0.5f;

        public Quaternion GripRotation()
        {
            // LookRotation points the shield's +Z along grip-space -Y, with its +Y along +Z; the
            // tilt is multiplied on the left, so it turns that result about the grip's X axis, and
            // at faceTilt 0 only the look rotation remains.
            return Quaternion.AngleAxis(faceTilt, Vector3.right) *
                   Quaternion.LookRotation(Vector3.down, Vector3.forward);
        }
    }
}
