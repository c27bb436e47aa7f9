// Part of the Unity engine stand-in: Rigidbody. Forces, torques, gravity and damping are integrated each fixed
// step by PhysicsWorld (semi-implicit Euler); the transform holds the body's pose.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Holds the Rigidbody settings and the per-body runtime and solver state that the fixed step
    /// reads. The force, torque and move calls only accumulate or record values and wake the body.
    /// When the centre of mass or inertia is not set, both come from the box bounding the body's
    /// non-trigger colliders in its own frame.
    /// </summary>
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }

    public class Rigidbody : Component
    {
        float m_Mass = 1f;
        bool m_IsKinematic;
        bool m_AutoCenter = true, m_AutoTensor = true;
        Vector3 m_CenterOfMass, m_InertiaTensor = Vector3.one;
        Quaternion m_InertiaTensorRotation = Quaternion.identity;

        // Runtime state, not copied by Instantiate.
        [NonSerialized] internal Vector3 m_Velocity, m_AngularVelocity;
        [NonSerialized] internal Vector3 m_Force, m_Acceleration, m_DeltaV, m_Torque, m_AngularAcceleration, m_AngularImpulse, m_DeltaW;
        [NonSerialized] internal bool m_Sleeping;
        [NonSerialized] internal float m_SleepTime;
        [NonSerialized] internal Vector3? m_TargetPosition;
        [NonSerialized] internal Quaternion? m_TargetRotation;
        [NonSerialized] internal bool m_HasPrev;
        [NonSerialized] internal Vector3 m_PrevPosition;
        [NonSerialized] internal Quaternion m_PrevRotation;
        // Per-step solver state (PhysicsWorld).
        [NonSerialized] internal bool m_Solve;
        [NonSerialized] internal float m_InvMass;
        [NonSerialized] internal Vector3 m_InvInertia, m_Com, m_LocalCom, m_StepVelocity, m_StepAngularVelocity, m_PushVelocity, m_PushAngularVelocity;
        [NonSerialized] internal Quaternion m_Frame, m_FrameInv, m_StartRotation;
        [NonSerialized] internal List<Collider> m_StepColliders;
        [NonSerialized] internal int m_Depth, m_Island;

        public float mass { get => m_Mass; set { m_Mass = Mathf.Max(1e-7f, value); } }
        public float linearDamping { get; set; }
        public float angularDamping { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public float maxAngularVelocity { get; set; } = 50f;
        public float maxDepenetrationVelocity { get; set; } = 10f;
        public int solverIterations { get; set; } = Physics.defaultSolverIterations;
        public int solverVelocityIterations { get; set; } = 1;

        public bool isKinematic
        {
            get => m_IsKinematic;
            set
            {
                if (m_IsKinematic == value)
                    return;
                m_IsKinematic = value;
                m_HasPrev = false;
                WakeUp();
            }
        }

        public Vector3 position
        {
            get => transform.position;
            set { transform.position = value; m_HasPrev = false; WakeUp(); }
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set { transform.rotation = value; m_HasPrev = false; WakeUp(); }
        }

        public Vector3 linearVelocity { get => m_Velocity; set { m_Velocity = value; WakeUp(); } }
        public Vector3 angularVelocity { get => m_AngularVelocity; set { m_AngularVelocity = value; WakeUp(); } }

        // ---- Mass distribution: computed from the colliders until set.

        public Vector3 centerOfMass
        {
            get
            {
                if (!m_AutoCenter)
                    return m_CenterOfMass;
                AutoMass(null, out Vector3 com, out _);
                return com;
            }
            set { m_CenterOfMass = value; m_AutoCenter = false; }
        }

        public Vector3 inertiaTensor
        {
            get
            {
                if (!m_AutoTensor)
                    return m_InertiaTensor;
                AutoMass(null, out _, out Vector3 inertia);
                return inertia;
            }
            set { m_InertiaTensor = value; m_AutoTensor = false; }
        }

        public Quaternion inertiaTensorRotation { get => m_InertiaTensorRotation; set => m_InertiaTensorRotation = value; }
        public Vector3 worldCenterOfMass => transform.position + transform.rotation * centerOfMass;

        public void ResetCenterOfMass() => m_AutoCenter = true;

        public void ResetInertiaTensor()
        {
            m_AutoTensor = true;
            m_InertiaTensorRotation = Quaternion.identity;
        }

        /// <summary>The centre of mass (body frame) and diagonal inertia the step uses: as set, else from the colliders.</summary>
        internal void MassFrame(List<Collider> colliders, out Vector3 com, out Vector3 inertia)
        {
            com = m_CenterOfMass;
            inertia = m_InertiaTensor;
            if (m_AutoCenter || m_AutoTensor)
            {
                AutoMass(colliders, out Vector3 c, out Vector3 i);
                if (m_AutoCenter) com = c;
                if (m_AutoTensor) inertia = i;
            }
        }

        /// <summary>
        /// Centre of mass and diagonal inertia from the body's colliders: the box (or single sphere) bounding them in
        /// the body's frame, of the body's mass. <paramref name="colliders"/> null = look them up.
        /// </summary>
        internal void AutoMass(List<Collider> colliders, out Vector3 com, out Vector3 inertia)
        {
            if (colliders == null)
            {
                colliders = new List<Collider>();
                foreach (Collider c in PhysicsWorld.s_Colliders)
                    if (c.Usable && c.attachedRigidbody == this)
                        colliders.Add(c);
            }
            Quaternion inv = Quaternion.Inverse(transform.rotation);
            Vector3 pos = transform.position;
            Vector3 min = Vector3.zero, max = Vector3.zero;
            int n = 0;
            float sphere = -1f;
            foreach (Collider c in colliders)
            {
                if (c.isTrigger)
                    continue;
                Shape s = c.GetShape();
                Vector3 lc = inv * (s.c - pos);
                Vector3 e = new Shape(lc, inv * s.q, s.h, s.r).Extents;
                min = n == 0 ? lc - e : Vector3.Min(min, lc - e);
                max = n == 0 ? lc + e : Vector3.Max(max, lc + e);
                sphere = n == 0 && s.h == Vector3.zero ? s.r : -1f;
                n++;
            }
            if (n == 0)
            {
                com = Vector3.zero;
                inertia = Vector3.one;
                return;
            }
            // Unlike Unity, which weights each collider's own shape and volume, this stub takes
            // the centre of mass as the midpoint of the box bounding every non-trigger collider.
            // Two colliders of very different sizes therefore pull it no differently from two
            // equal ones.
            com = (min + max) * 0.5f;
            if (sphere > 0f)
            {
                float i = 0.4f * m_Mass * sphere * sphere;
                inertia = new Vector3(i, i, i);
                return;
            }
            // Unlike Unity, which sums the inertia of each collider's real shape, this stub uses
            // the solid-box formula m/12·(b²+c²) for the whole bounding box. For example, mass 12
            // and size (2,1,1) give inertia (2,5,5). The solid-sphere value 0.4·m·r² is used only
            // when exactly one non-trigger collider has zero half-extents h and radius r above
            // zero.
            Vector3 d = max - min;
            float k = m_Mass / 12f;
            inertia = new Vector3(k * (d.y * d.y + d.z * d.z), k * (d.x * d.x + d.z * d.z), k * (d.x * d.x + d.y * d.y));
            inertia = Vector3.Max(inertia, Vector3.one * (1e-7f * m_Mass));
        }

        // ---- Forces

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (m_IsKinematic)
                return;
            switch (mode)
            {
                case ForceMode.Force: m_Force += force; break;
                case ForceMode.Acceleration: m_Acceleration += force; break;
                case ForceMode.Impulse: m_DeltaV += force / m_Mass; break;
                case ForceMode.VelocityChange: m_DeltaV += force; break;
            }
            WakeUp();
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (m_IsKinematic)
                return;
            switch (mode)
            {
                case ForceMode.Force: m_Torque += torque; break;
                case ForceMode.Acceleration: m_AngularAcceleration += torque; break;
                case ForceMode.Impulse: m_AngularImpulse += torque; break;
                case ForceMode.VelocityChange: m_DeltaW += torque; break;
            }
            WakeUp();
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.Acceleration || mode == ForceMode.VelocityChange)
            {
                force *= m_Mass;
                mode = mode == ForceMode.Acceleration ? ForceMode.Force : ForceMode.Impulse;
            }
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        /// <summary>Velocity of the body at a world point (for kinematic bodies, their motion over the last step).</summary>
        public Vector3 GetPointVelocity(Vector3 worldPoint)
        {
            Vector3 v = m_IsKinematic ? m_StepVelocity : m_Velocity, w = m_IsKinematic ? m_StepAngularVelocity : m_AngularVelocity;
            return v + Vector3.Cross(w, worldPoint - worldCenterOfMass);
        }

        // ---- Kinematic moves: applied in the next fixed step, with the velocity that gets there.

        public void MovePosition(Vector3 position)
        {
            m_TargetPosition = position;
            WakeUp();
        }

        public void MoveRotation(Quaternion rot)
        {
            m_TargetRotation = rot;
            WakeUp();
        }

        // ---- Sleep

        public bool IsSleeping() => m_Sleeping;

        internal void WakeUp()
        {
            m_Sleeping = false;
            m_SleepTime = 0f;
        }

        internal override void OnAttached() => PhysicsWorld.Add(this);
        internal override void OnDetached() => PhysicsWorld.Remove(this);

        /// <summary>World inverse inertia times a vector.</summary>
        internal Vector3 InvI(Vector3 v) => m_Frame * Vector3.Scale(m_InvInertia, m_FrameInv * v);
    }
}
