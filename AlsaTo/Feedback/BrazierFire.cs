/*
 * Builds a cosmetic fire once in Start: two looping particle systems (a flame column and sparse
 * embers) and a child point light, all sized by scale. Start clamps scale to 0.2–3 before any of
 * it is built, and folds a scale factor into lightIntensity. Update then treats that adjusted
 * value as the base and flickers the light around it every frame. Both particle systems come from
 * Particles, which creates an emitter pointing up, using the one shared material, before Flames or
 * Embers configure and start it.
 */
using UnityEngine;

namespace AlsaTo.Feedback
{
    /// <summary>
    /// A live brazier flame: a flame column plus a slow ember fountain and a flickering point light.
    /// Cosmetic, per-client; both particle systems share <see cref="flameMaterial"/>.
    /// </summary>
    public sealed class BrazierFire : MonoBehaviour
    {
        /// <summary>
        /// Set as sharedMaterial on both renderers, so an edit to this asset shows on every fire
        /// that uses it.
        /// </summary>
        public Material flameMaterial;

        [Tooltip("1 = a brazier; smaller for a wall cresset (flame size, ember count, light reach).")]
        public float scale = 1f;

        public float lightRange = 7f;
        /// <summary>
        /// Reduced once in Start by the scale factor, then used by Update as the centre of the
        /// flicker.
        /// </summary>
        public float lightIntensity = 2.2f;

        Light m_Light;
        /// <summary>
        /// A random offset into the noise and sine, so fires placed together don't flicker in step.
        /// </summary>
        float m_Seed;

        void Start()
        {
            m_Seed = Random.value * 100f;
            // Only the ember rate and the light factors pass scale through Clamp01, so those stop
            // growing above 1 while flame size and speed keep growing up to 3.
            scale = Mathf.Clamp(scale, 0.2f, 3f);
            Flames(Particles("Flames"), scale);
            Embers(Particles("Embers"), scale);
            // Example: scale 0.5 gives a factor of Lerp(0.55, 1, 0.5) = 0.775, so 2.2 becomes
            // 1.705.
            lightIntensity *= Mathf.Lerp(0.55f, 1f, Mathf.Clamp01(scale));

            // A warm point light, lifted above the brazier to the flame.
            var lightObj = new GameObject("FireLight");
            lightObj.transform.SetParent(transform, false);
            lightObj.transform.localPosition = new Vector3(0f, 0.35f * scale, 0f);
            m_Light = lightObj.AddComponent<Light>();
            m_Light.type = LightType.Point;
            m_Light.color = new Color(1f, 0.6f, 0.28f);
            // Example: with the default 7 and scale 0.5 the range is 7 × 0.8 = 5.6.
            m_Light.range = lightRange * Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(scale));
            m_Light.intensity = lightIntensity;
            m_Light.shadows = LightShadows.None;
        }

        ParticleSystem Particles(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            // Rotating −90° about X turns the child's +Z, the direction a cone emits along, onto
            // the parent's +Y.
            go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f); // rising is local +Y
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared so Flames and Embers configure an idle system and start it
            // themselves with Play.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var psr = go.GetComponent<ParticleSystemRenderer>();
            psr.sharedMaterial = flameMaterial;
            psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            psr.receiveShadows = false;
            return ps;
        }

        // --- the flame: a fat glowing column that flickers in size and licks upward ---
        static void Flames(ParticleSystem ps, float scale)
        {
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f * scale, 1.1f * scale);
            main.startSize = new ParticleSystem.MinMaxCurve(0.18f * scale, 0.32f * scale);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.55f, 0.15f, 0.9f), new Color(1f, 0.8f, 0.35f, 0.9f));
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 80;

            var em = ps.emission;
            // A step rather than a smooth curve: any scale under 0.8 gets 26 per second, anything
            // from 0.8 up gets 40.
            em.rateOverTime = scale < 0.8f ? 26f : 40f;   // a wall cresset stays a believable flame at half the mass

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.radius = 0.22f * scale;

            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            g.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(1f, 0.85f, 0.5f), 0f),
                    new GradientColorKey(new Color(1f, 0.4f, 0.1f), 0.5f),
                    new GradientColorKey(new Color(0.4f, 0.1f, 0.05f), 1f),
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f),
                    new GradientAlphaKey(0f, 1f),
                });
            col.color = g;

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Each flame particle shrinks from full size at birth to a fifth at death, giving the
            // tapering tongue.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0.2f));

            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.4f;
            noise.frequency = 1.5f;

            ps.Play();
        }

        // --- the embers: slow sparks climbing lazily, orange fading to red ---
        static void Embers(ParticleSystem ps, float scale)
        {
            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 1.8f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.015f, 0.03f);
            main.startColor = new Color(1f, 0.6f, 0.2f, 1f);
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 40;

            var em = ps.emission;
            // Example: scale 0.5 gives 3 embers per second; any scale of 1 or more stays at 6.
            em.rateOverTime = 6f * Mathf.Clamp01(scale);

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.radius = 0.2f * scale;

            var col = ps.colorOverLifetime;
            col.enabled = true;
            var g = new Gradient();
            g.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(1f, 0.7f, 0.3f), 0f),
                    new GradientColorKey(new Color(1f, 0.3f, 0.05f), 1f),
                },
                new[]
                {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(0f, 1f),
                });
            col.color = g;

            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.8f;
            noise.frequency = 0.8f;

            ps.Play();
        }

        // --- a guttering flicker on the light ---
        void Update()
        {
            if (m_Light == null) return;
            // The noise and sine inputs advance 7 units per second.
            float t = Time.time * 7f + m_Seed;
            // With Perlin noise in roughly 0–1 and the sine in −1 to 1, the factor stays roughly
            // between 0.72 and 1.13 of the base intensity.
            m_Light.intensity = lightIntensity
                                * (0.8f + 0.25f * Mathf.PerlinNoise(t, 0.3f) + 0.08f * Mathf.Sin(t * 3.1f));
        }
    }
}
