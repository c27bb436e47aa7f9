// Part of the Unity engine stand-in: Unity.XR.CoreUtils' XROrigin, the rig root that carries the tracked
// camera. Its moves are real transform maths on the origin, pivoting about the camera.
namespace Unity.XR.CoreUtils
{
    using UnityEngine;

    public class XROrigin : MonoBehaviour
    {
        public Camera Camera; // the tracked head camera

        /// <summary>Turns the origin about the camera so its up is <paramref name="up"/> and the camera's
        /// flattened forward points along <paramref name="forward"/>.</summary>
        public void MatchOriginUpCameraForward(Vector3 up, Vector3 forward)
        {
            // Without a camera nothing moves; the library's XROrigin returns false here, this stub
            // returns nothing.
            if (Camera == null)
                return;
            Transform cam = Camera.transform;
            Pivot(cam.position, Quaternion.FromToRotation(transform.up, up));
            Vector3 from = Vector3.ProjectOnPlane(cam.forward, up);
            Vector3 to = Vector3.ProjectOnPlane(forward, up);
            if (from.sqrMagnitude > 1e-8f && to.sqrMagnitude > 1e-8f)
                Pivot(cam.position, Quaternion.AngleAxis(Vector3.SignedAngle(from, to, up), up));
        }

        /// <summary>Moves the origin so the camera lands on <paramref name="position"/>.</summary>
        public void MoveCameraToWorldLocation(Vector3 position)
        {
            if (Camera == null)
                return;
            transform.position += position - Camera.transform.position;
        }

        void Pivot(Vector3 pivot, Quaternion turn)
        {
            transform.position = pivot + turn * (transform.position - pivot);
            transform.rotation = turn * transform.rotation;
        }
    }
}
