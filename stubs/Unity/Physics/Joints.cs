// Part of the Unity engine stand-in: joints. PhysicsWorld holds each joint's anchors together (a point lock, a
// distance limit or a spring drive per the motions set), holds a locked relative rotation, runs the slerp drive,
// keeps a character joint within its twist and swing limits, and breaks the joint past breakForce/breakTorque
// (OnJointBreak, then the joint is destroyed).
using System;

namespace UnityEngine
{
    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public enum JointProjectionMode { None, PositionAndRotation }
    public enum RotationDriveMode { XYAndZ, Slerp }

    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }

    public struct JointDrive
    {
        public float positionSpring { get; set; }
        public float positionDamper { get; set; }
        public float maximumForce { get; set; }
    }

    [RequireComponent(typeof(Rigidbody))]
    public class Joint : Component
    {
        Rigidbody m_ConnectedBody;

        /// <summary>The other body (null = the joint holds to a point in the world).</summary>
        public Rigidbody connectedBody { get => m_ConnectedBody; set { m_ConnectedBody = value; m_Configured = false; } }
        /// <summary>In this object's local space.</summary>
        public Vector3 anchor { get; set; }
        /// <summary>In the connected body's local space (world space without one).</summary>
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public Vector3 axis { get; set; } = Vector3.right;
        public float breakForce { get; set; } = float.PositiveInfinity;
        public float breakTorque { get; set; } = float.PositiveInfinity;
        public bool enablePreprocessing { get; set; } = true;

        [NonSerialized] internal bool m_Configured, m_Broken;
        [NonSerialized] internal Quaternion m_RestRotation;

        internal virtual ConfigurableJointMotion LinearMotion(int axis) => ConfigurableJointMotion.Locked;
        internal virtual ConfigurableJointMotion AngularMotion => ConfigurableJointMotion.Free;
        internal virtual float LinearLimit => 0f;
        internal virtual JointDrive LinearDrive(int axis) => default;
        internal virtual JointDrive AngularDrive => default;
        internal virtual float Projection => -1f;

        internal override void OnAttached() => PhysicsWorld.Add(this);
        internal override void OnDetached() => PhysicsWorld.Remove(this);
    }

    /// <summary>A ball joint whose twist and swings are held within their limits (in degrees from the configured pose).</summary>
    public class CharacterJoint : Joint
    {
        public Vector3 swingAxis { get; set; } = Vector3.up;
        public SoftJointLimit lowTwistLimit { get; set; }
        public SoftJointLimit highTwistLimit { get; set; }
        public SoftJointLimit swing1Limit { get; set; }
        public SoftJointLimit swing2Limit { get; set; }
        public bool enableProjection { get; set; }
        public float projectionDistance { get; set; } = 0.1f;

        internal override float Projection => enableProjection ? projectionDistance : -1f;
    }

    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit linearLimit { get; set; }
        public JointDrive xDrive { get; set; }
        public JointDrive yDrive { get; set; }
        public JointDrive zDrive { get; set; }
        public RotationDriveMode rotationDriveMode { get; set; }
        public JointDrive slerpDrive { get; set; }
        public JointProjectionMode projectionMode { get; set; }
        public float projectionDistance { get; set; } = 0.1f;

        internal override ConfigurableJointMotion LinearMotion(int axis) => axis == 0 ? xMotion : axis == 1 ? yMotion : zMotion;

        /// <summary>The stand-in locks or frees the rotation as a whole: locked only when all three axes are.</summary>
        internal override ConfigurableJointMotion AngularMotion =>
            angularXMotion == ConfigurableJointMotion.Locked && angularYMotion == ConfigurableJointMotion.Locked && angularZMotion == ConfigurableJointMotion.Locked
                ? ConfigurableJointMotion.Locked : ConfigurableJointMotion.Free;

        internal override float LinearLimit => linearLimit.limit;
        internal override JointDrive LinearDrive(int axis) => axis == 0 ? xDrive : axis == 1 ? yDrive : zDrive;
        internal override JointDrive AngularDrive => rotationDriveMode == RotationDriveMode.Slerp ? slerpDrive : default;
        internal override float Projection => projectionMode == JointProjectionMode.None ? -1f : projectionDistance;
    }
}
