using UnityEngine;

namespace AlsaTo.Body
{
    /// <summary>
    /// A limb cut in its bone's frame: a point on the plane and its normal, which points to the distal side
    /// (the side that comes off).
    /// </summary>
    public sealed class CutPlane
    {
        public readonly Vector3 point;
        public readonly Vector3 normal;

        public CutPlane(Vector3 point, Vector3 normal)
        {
            this.point = point;
            // A normal shorter than 1e-4 falls back to up, so Side always measures along a unit
            // vector.
            this.normal = normal.sqrMagnitude > 1e-8f ? normal.normalized : Vector3.up;
        }

        /// <summary>Signed distance of p from the plane: above 0 on the distal side.</summary>
        public float Side(Vector3 p) => Vector3.Dot(normal, p - point);
    }
}
