using AlsaTo.Config;
using UnityEngine;

namespace AlsaTo.Weapons
{
    /// <summary>
    /// The one kinematic truth every thrown weapon flies by: where it is at a time given where it
    /// left and how fast, under gravity. Used by the shooter (prediction), the server (authority),
    /// remotes (replay) and the hit validator alike — and nothing in the flight path touches
    /// physics simulation, so every machine computes the same number.
    /// </summary>
    public static class Ballistics
    {
        public static Vector3 Gravity => Physics.gravity;

        public static Vector3 Position(Vector3 origin, Vector3 velocity, float t)
        {
            // Example with gravity (0, −9.81, 0), velocity (0, 0, 10) and t = 0.5: the offset is
            // (0, −1.226, 5).
            return origin + velocity * t + 0.5f * t * t * Gravity;
        }

        public static Vector3 Velocity(Vector3 velocity, float t)
        {
            return velocity + Gravity * t;
        }

        /// <summary>
        /// A released bowstring as a ray. The hand's pull back along the bow axis sets the draw, the
        /// drawn nock and the rest give the aim, and the launch speed follows the draw. Returns
        /// whether the shot is strong enough to loose.
        /// </summary>
        public static bool BowShot(SwordDefinition d, Pose bow, Vector3 hand,
            out Vector3 origin, out Vector3 velocity, out float draw, out float lateral)
        {
            var axis = bow.rotation * Vector3.forward;
            var nock = bow.position + bow.rotation * d.nockLocal;
            var rest = bow.position + bow.rotation * d.restLocal;

            // s is how far the hand sits behind the nock along the bow axis. A hand in front of
            // the nock gives a negative value, which clamps to a draw of 0.
            float s = Vector3.Dot(nock - hand, axis);

            // How far the hand is off the bow axis, sideways.
            lateral = Vector3.Distance(hand, nock - axis * s);
            draw = Mathf.Clamp(s, 0f, d.maxDraw);
            var drawnNock = DrawnNock(d, bow, draw);

            var aim = rest - drawnNock;
            // If the rest and drawn nock coincide, the bow axis is used instead of normalizing a
            // zero vector.
            aim = aim.sqrMagnitude > 1e-6f ? aim.normalized : axis;
            // The shot starts one projectile length ahead of the drawn nock, at the arrow's tip.
            origin = drawnNock + aim * d.projectileLength;
            velocity = aim * d.LaunchSpeed(draw);
            // The out values are filled even when this returns false, below minDraw or under 1
            // m/s.
            return draw >= d.minDraw && velocity.sqrMagnitude > 1f;
        }

        /// <summary>
        /// Where the nock sits when the string is drawn back by <paramref name="draw"/> along the
        /// bow's own axis. Rendering and flight both take it from here.
        /// </summary>
        public static Vector3 DrawnNock(SwordDefinition d, Pose bow, float draw)
        {
            return bow.position + bow.rotation *
                   (d.nockLocal - Vector3.forward * Mathf.Clamp(draw, 0f, d.maxDraw));
        }

        /// <summary>
        /// Firing a seated crossbow. The bolt leaves from its seated tip, straight along the stock,
        /// at the crossbow's launch speed.
        /// </summary>
        public static void CrossbowShot(SwordDefinition d, Pose crossbow, out Vector3 origin, out Vector3 velocity)
        {
            origin = crossbow.position + crossbow.rotation * SeatedBoltTip(d);
            velocity = crossbow.rotation * Vector3.forward * d.LaunchSpeed(0f);
        }

        public static Vector3 SeatedBoltTip(SwordDefinition d)
        {
            // x is always 0, whatever restLocal.x is, and the tip sits one projectile length ahead
            // of the latch.
            return new Vector3(0f, d.restLocal.y, d.latchLocal.z + d.projectileLength);
        }

        public static float Energy(float mass, float speed) => 0.5f * mass * speed * speed;

        /// <summary>
        /// A thrown item must not end with more energy than it began with under gravity, no matter
        /// what the remote reported, and away from contact it must not accelerate other than by
        /// gravity. A small allowance covers sampling error.
        /// </summary>
        public static bool FlightPlausible(Vector3 p0, Vector3 v0, Vector3 p1, Vector3 v1, float dt,
            bool nearContact, out string reason)
        {
            reason = null;
            // An interval this short cannot be judged, so it is accepted.
            if (dt <= 1e-4f)
            {
                return true;
            }
            float g = -Gravity.y;
            // This is energy per unit mass, so the item's mass cancels out and is not needed.
            float e0 = 0.5f * v0.sqrMagnitude + g * p0.y;
            float e1 = 0.5f * v1.sqrMagnitude + g * p1.y;
            // A fixed margin plus a share of the launch kinetic energy.
            float allowance = 2.5f + 0.15f * v0.sqrMagnitude * 0.5f;
            if (e1 > e0 + allowance)
            {
                reason = "thrown weapon gained energy";
                return false;
            }
            if (!nearContact)
            {
                var accel = (v1 - v0) / dt - Gravity;
                // This allows 60 m/s² of acceleration beyond gravity before the flight is refused.
                if (accel.magnitude > 60f)
                {
                    reason = "thrown weapon steered in flight";
                    return false;
                }
            }
            return true;
        }
    }
}
