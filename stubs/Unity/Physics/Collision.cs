// Part of the Unity engine stand-in: what OnCollisionEnter/Stay/Exit and OnControllerColliderHit receive.
namespace UnityEngine
{
    /// <summary>
    /// Unity's ContactPoint also has thisCollider, otherCollider and separation; this one has only
    /// point and normal.
    /// </summary>
    public struct ContactPoint
    {
        /// <summary>Where the two surfaces meet.</summary>
        public Vector3 point { get; internal set; }
        /// <summary>Points away from the other collider, towards the receiver.</summary>
        public Vector3 normal { get; internal set; }
    }

    public class Collision
    {
        internal Collider m_Collider;
        internal Rigidbody m_Body;
        internal ContactPoint[] m_Contacts;

        /// <summary>The other collider.</summary>
        public Collider collider => m_Collider;
        /// <summary>The other collider's rigidbody, if any.</summary>
        public Rigidbody rigidbody => m_Body;
        public GameObject gameObject => m_Body != null ? m_Body.gameObject : m_Collider.gameObject;
        /// <summary>The other's velocity minus the receiver's, at the contact, before the step resolved it.</summary>
        public Vector3 relativeVelocity { get; internal set; }
        /// <summary>The impulse the step applied to the receiver to resolve this contact pair.</summary>
        public Vector3 impulse { get; internal set; }
        public int contactCount => m_Contacts.Length;
        public ContactPoint GetContact(int index) => m_Contacts[index];
    }

    public class ControllerColliderHit
    {
        internal Collider m_Collider;

        public Rigidbody rigidbody => m_Collider.attachedRigidbody;
        public Vector3 point { get; internal set; }
        public Vector3 moveDirection { get; internal set; }
    }
}
