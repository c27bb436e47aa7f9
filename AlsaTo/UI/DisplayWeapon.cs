using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Interactables;

namespace AlsaTo.UI
{
    /// <summary>
    /// A weapon on the display wall: grabbable, and put back on its rack when it lies unused too long after being
    /// let go or falls far below the rack.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public sealed class DisplayWeapon : MonoBehaviour
    {
        public XRGrabInteractable grab;
        /// <summary>Seconds after being let go, and not picked up again, before it goes back on its rack.</summary>
        public float returnAfter = 20f;

        private Rigidbody m_Body;
        private Pose m_Home;
        /// <summary>
        /// -1 means the idle clock is not running. The idle check requires a positive start time.
        /// </summary>
        private float m_IdleSince = -1f;
        private bool m_Released;

        private void Awake()
        {
            m_Body = GetComponent<Rigidbody>();
            // The pose at Awake is the rack position it returns to.
            m_Home = new Pose(transform.position, transform.rotation);
            if (grab == null)
            {
                grab = GetComponent<XRGrabInteractable>();
            }
            if (grab == null)
            {
                return;
            }
            // Picking it up again stops the idle clock.
            grab.selectEntered.AddListener(_ => m_IdleSince = -1f);
            // Release is only flagged here. LateUpdate turns physics on and starts the clock.
            grab.selectExited.AddListener(_ => m_Released = true);
        }

        /// <summary>Sends it home when left idle too long or fallen far below its rack.</summary>
        private void LateUpdate()
        {
            // Let go: hand it back to gravity so it falls, then count idle time from the moment it is let go.
            if (m_Released)
            {
                m_Released = false;
                m_Body.isKinematic = false;
                m_Body.useGravity = true;
                m_IdleSince = Time.time;
            }

            // More than 6 m below the rack sends it home at once, even while held.
            bool falling = transform.position.y < m_Home.position.y - 6f;
            // Something still held never counts as idle, however long ago it was first let go.
            bool idle = m_IdleSince > 0f && Time.time - m_IdleSince > returnAfter && (grab == null || !grab.isSelected);
            if (idle || falling)
            {
                ReturnHome();
            }
        }

        /// <summary>Puts it back on its rack, kinematic and still.</summary>
        public void ReturnHome()
        {
            m_IdleSince = -1f;
            // Velocities are cleared only while the body is still simulated. It becomes kinematic
            // right after.
            if (!m_Body.isKinematic)
            {
                m_Body.linearVelocity = Vector3.zero;
                m_Body.angularVelocity = Vector3.zero;
            }
            m_Body.isKinematic = true;
            transform.SetPositionAndRotation(m_Home.position, m_Home.rotation);
        }
    }
}
