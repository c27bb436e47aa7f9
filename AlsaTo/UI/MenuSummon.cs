using Unity.Netcode;
using UnityEngine;
using AlsaTo.Player;

namespace AlsaTo.UI
{
    /// <summary>
    /// Brings a board forward in front of the fighter who called it up with the Menu button, and puts it away again.
    ///
    /// The board comes out straight ahead of the fighter, a little below eye level. It goes back home on the next
    /// press, when the fighter walks away from it, or when the fighter moves between the lobby and a room.
    /// </summary>
    public sealed class MenuSummon : MonoBehaviour
    {
        [Tooltip("Answer the menu button in the lobby room (true) or inside a room (false).")]
        public bool lobbyBoard;
        public float distance = 0.55f;
        /// <summary>How far below the eyes the board sits.</summary>
        public float belowEyes = 0.35f;
        [Tooltip("The summoned menu goes home when the player gets this far from it (m).")]
        public float dismissDistance = 2.5f;

        private Vector3 m_HomePos;
        private Quaternion m_HomeRot;
        private LocalPlayerRig m_Rig;
        private bool m_Summoned;

        private void Start()
        {
            // Home is the pose the board was placed at when it started.
            m_HomePos = transform.position;
            m_HomeRot = transform.rotation;
        }

        private void OnDestroy()
        {
            if (m_Rig != null)
            {
                // Unsubscribe so the rig does not call back into a destroyed board.
                m_Rig.MenuPressed -= Toggle;
            }
        }

        /// <summary>The room this fighter is standing in decides whose boards answer their button.</summary>
        private bool Relevant => lobbyBoard == LobbyRoom.InLobby;

        private void Update()
        {
            // The rig can appear after this board starts, so subscription waits until it exists. A
            // destroyed rig compares equal to null, so its replacement is subscribed again.
            if (m_Rig == null && LocalPlayerRig.Instance != null)
            {
                m_Rig = LocalPlayerRig.Instance;
                m_Rig.MenuPressed += Toggle;
            }

            // Out of this board's room, or walked away from it: the board goes home.
            if (m_Summoned
                && (!Relevant
                    || (m_Rig != null && m_Rig.headCamera != null
                        && Vector3.Distance(m_Rig.headCamera.transform.position, transform.position) > dismissDistance)))
            {
                Dismiss();
            }
        }

        private void Toggle()
        {
            // Boards of the other room, or inactive ones, ignore the button.
            if (!Relevant || !gameObject.activeInHierarchy)
            {
                return;
            }
            if (m_Summoned)
            {
                Dismiss();
            }
            else
            {
                Summon();
            }
        }

        private void Summon()
        {
            if (m_Rig == null || m_Rig.headCamera == null)
            {
                return;
            }
            var head = m_Rig.headCamera.transform;
            // Where the fighter is looking, flattened: a board comes out straight ahead, not along their head tilt.
            // ProjectOnPlane is zero for a fighter looking dead up or down, and normalising zero is NaN.
            var flat = Vector3.ProjectOnPlane(head.forward, Vector3.up);
            if (flat.sqrMagnitude < 0.0001f)
            {
                // When forward is vertical, the head's up axis, flattened, gives the direction
                // instead.
                flat = Vector3.ProjectOnPlane(head.up, Vector3.up);
            }
            var a = flat.normalized;
            // E.g. with the defaults, the board sits 0.55 m ahead and 0.35 m below the eyes,
            // facing the same way the fighter looks.
            transform.SetPositionAndRotation(
                head.position + a * distance + Vector3.down * belowEyes,
                Quaternion.LookRotation(a, Vector3.up));
            m_Summoned = true;
        }

        private void Dismiss()
        {
            transform.SetPositionAndRotation(m_HomePos, m_HomeRot);
            m_Summoned = false;
        }
    }
}
