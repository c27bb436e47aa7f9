using UnityEngine;

namespace AlsaTo.Body
{
    /// <summary>
    /// Analytic two-bone solver: places a joint at the intersection of the two bone
    /// lengths centred on root and target, on the side chosen by the pole direction.
    /// </summary>
    public static class TwoBoneIK
    {
        public static void Solve(Vector3 root, Vector3 target,
                                 float l1, float l2, Vector3 poleDir,
                                 out Vector3 mid, out Vector3 end)
        {
            Vector3 toTarget = target - root;
            float dist = toTarget.magnitude;
            // When target and root coincide, the chain points straight down.
            Vector3 dir = dist > 1e-6f ? toTarget / dist : Vector3.down;

            float minReach = Mathf.Abs(l1 - l2) + 0.0001f;
            float maxReach = l1 + l2 - 0.0001f;
            // Reach is kept 0.1 mm inside the limits so the triangle never collapses. An
            // unreachable target leaves end short of it.
            float reach = Mathf.Clamp(dist, minReach, maxReach);

            // Law of cosines: the cosine of the angle at root. With l1 = l2 = reach = 0.3, along =
            // 0.5, which is 60°.
            float along = Mathf.Clamp((l1 * l1 + reach * reach - l2 * l2) / (2f * l1 * reach), -1f, 1f);
            float height = Mathf.Sqrt(Mathf.Max(0f, 1f - along * along));

            // The pole is projected off the chain axis. If it is parallel to the axis, world
            // forward and then world right are tried instead.
            Vector3 bend = Vector3.ProjectOnPlane(poleDir, dir);
            if (bend.sqrMagnitude < 1e-8f)
            {
                bend = Vector3.ProjectOnPlane(Vector3.forward, dir);
                if (bend.sqrMagnitude < 1e-8f)
                {
                    bend = Vector3.ProjectOnPlane(Vector3.right, dir);
                }
            }
            bend.Normalize();

            mid = root + dir * (l1 * along) + bend * (l1 * height);
            end = root + dir * reach;
        }
    }
}
