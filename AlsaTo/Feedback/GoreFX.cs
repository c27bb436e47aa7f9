using System.Collections;
using System.Collections.Generic;
using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Net;
using UnityEngine;
using UnityEngine.Rendering;
using Layers = AlsaTo.Core.Layers;

namespace AlsaTo.Feedback
{
    // Blood: particle spurts for sprays and flying drops, surface decals for pools, wall splats, streaks and drips,
    // modeled gibs and severed pieces (which fly, collide and settle), and bleeding streams keyed by body.
    //
    // One particle system carries the drops; each drop dies when it hits the world, and its collision leaves a
    // splat or a pool behind. A steady mark is a shared quad + shared material + a MaterialPropertyBlock.
    [RequireComponent(typeof(ParticleSystem))]
    public sealed class GoreFX : MonoBehaviour
    {
        public static GoreFX Instance { get; private set; }

        public static bool LocalGoreEnabled = true;
        /// <summary>
        /// All of these must hold: an instance, the local toggle, a config, and enableGore in it.
        /// </summary>
        public static bool On => Instance != null && LocalGoreEnabled && Instance.m_Cfg != null && Instance.m_Cfg.enableGore;
        public static GoreConfig Config => Instance != null ? Instance.m_Cfg : null;
        public static Material WoundMaterial => Instance != null ? Instance.woundMaterial : null;
        public static Material TissueMaterial => Instance != null ? Instance.tissueMaterial : null;
        public static Material GutMaterial => Instance != null ? Instance.gutMaterial : null;

        [Tooltip("AlsaTo/BloodParticle with the droplet sprite sheet (2 x 2 beads).")]
        public Material dropMaterial;
        [Tooltip("AlsaTo/BloodParticle, flat: soft aerosol puffs.")]
        public Material mistMaterial;
        [Tooltip("AlsaTo/BloodDecal with the blood atlas: pools, splats, spray and drips are cells of one material.")]
        public Material decalMaterial;
        [Tooltip("AlsaTo/Wound: gashes, bruises, streaks and the blood film on blades.")]
        public Material woundMaterial;

        [Tooltip("Modeled gibs (Tools/Blender Gibs.fbx), filled by the editor builder.")]
        public GibDef[] gibs;
        [Tooltip("Wet, grippy, barely bouncy.")]
        public PhysicsMaterial gibPhysics;
        [Tooltip("Organ and vessel surfaces: a 4 x 4 atlas (Tools/Textures/make_textures.py organs), see TissueCell.")]
        public Material tissueMaterial;
        [Tooltip("Small intestine, tiling round and along the tube (entrails).")]
        public Material gutMaterial;
        // Steel on steel and steel on stone: one additive sprite, hot at the spot, a grain or two on the way down.
        [Tooltip("Additive spark sprite (steel on steel, steel on stone).")]
        public Material sparkMaterial;

        GoreConfig m_Cfg;
        ParticleSystem m_PS;
        ParticleSystem m_Mist;
        ParticleSystem m_Sparks;
        Mesh m_Quad;
        float m_PoolBudget;
        MaterialPropertyBlock m_Block;
        Material[] m_TissueMats;                 // built once: every tissue chunk shares it
        float m_Lift;
        /// <summary>
        /// Per BloodShape, in enum order: the first atlas cell, how many cells to pick from, and
        /// the fraction the requested size is divided by. A Pool of size 0.3 gets quad scale 0.5.
        /// </summary>
        static readonly System.ValueTuple<int, int, float>[] s_Shapes =
        {
            (0, 4, 0.6f),                         // Pool
            (4, 4, 0.30f),                        // Splat
            (8, 4, 0.30f),                        // Streak
            (12, 2, 0.55f),                       // Spray
            (14, 2, 1.00f),                       // Drip
        };
        /// <summary>
        /// The order must match s_Shapes, since the enum value indexes it.
        /// </summary>
        enum BloodShape { Pool, Splat, Streak, Spray, Drip }

        sealed class Pool
        {
            public Transform t;
            public MeshRenderer r;
            public float born, size, target, growRate, stretch;
            public Vector4 cell, life, print;       // print: x=1 footprint, y left/right, z strength, w jitter
            public bool round;
        }
        readonly List<ParticleCollisionEvent> m_Events = new List<ParticleCollisionEvent>(64);
        readonly List<Pool> m_Pools = new List<Pool>();
        readonly Dictionary<Transform, List<GameObject>> m_PiecesByOwner = new Dictionary<Transform, List<GameObject>>();
        readonly Dictionary<Transform, List<GameObject>> m_StainsByOwner = new Dictionary<Transform, List<GameObject>>();
        readonly Dictionary<Transform, List<BloodStream>> m_StreamsByOwner = new Dictionary<Transform, List<BloodStream>>();
        readonly List<GameObject> m_AllPieces = new List<GameObject>();
        readonly List<GameObject> m_Gibs = new List<GameObject>();

        static readonly int s_BaseColor = Shader.PropertyToID("_BaseColor");
        static readonly int s_Cell = Shader.PropertyToID("_Cell");
        static readonly int s_Life = Shader.PropertyToID("_Life");
        static readonly int s_Print = Shader.PropertyToID("_Print");
        static readonly int s_LightDir = Shader.PropertyToID("_SDLightDir");
        static readonly int s_LightColor = Shader.PropertyToID("_SDLightColor");
        static readonly int s_SkyColor = Shader.PropertyToID("_SDSkyColor");
        static readonly int s_Time = Shader.PropertyToID("_SDTime");

        void Awake()
        {
            // Nothing to draw on a dedicated server.
            if (DedicatedServer.Active) { Destroy(gameObject); return; }

            Instance = this;
            m_Cfg = GameConfig.Instance.gore;
            if (m_Cfg == null)
            {
                // No config asset -> a vanilla one: the "disabled" switch has to work even when no config exists.
                m_Cfg = ScriptableObject.CreateInstance<GoreConfig>();
            }
            m_Block = new MaterialPropertyBlock();
            m_Quad = BuildQuad();
            SetupParticles();
            SetupMist();
            SetupSparks();

            // Hand the sun and the sky to the blood shaders' own lighting.
            var sun = RenderSettings.sun;
            // Falls back to the first directional light found. With none, a fixed direction and
            // white light are used.
            if (sun == null)
            {
                foreach (var l in FindObjectsByType<Light>(FindObjectsSortMode.None))
                {
                    if (l.type == LightType.Directional) { sun = l; break; }
                }
            }
            Shader.SetGlobalVector(s_LightDir, sun != null ? -sun.transform.forward : new Vector3(0.3f, 0.8f, -0.4f).normalized);
            Shader.SetGlobalVector(s_LightColor, sun != null ? (Vector4)(sun.color.linear * sun.intensity) : new Vector4(1, 1, 1, 1));
            Shader.SetGlobalVector(s_SkyColor, RenderSettings.ambientSkyColor.linear);
            Shader.SetGlobalFloat(s_Time, Time.time);
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        void SetupParticles()
        {
            m_PS = GetComponent<ParticleSystem>();
            // Clears anything set up before reconfiguring.
            m_PS.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = m_PS.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 4000;
            main.startLifetime = 1.6f;
            main.startSpeed = 0f;
            main.gravityModifier = 1f;
            main.startColor = m_Cfg.bloodColor;

            var emission = m_PS.emission;
            // With no emission, drops only come from Emit.
            emission.enabled = false;
            var shape = m_PS.shape;
            shape.enabled = false;

            var col = m_PS.collision;
            col.enabled = true;
            col.type = ParticleSystemCollisionType.World;
            col.mode = ParticleSystemCollisionMode.Collision3D;
            // Only the Default layer catches drops, the same layer the decals are placed on.
            col.collidesWith = Layers.Mask(Layers.Default);
            col.dampen = 1f;
            col.bounce = 0f;
            // A lifetime loss of 1 makes a drop die on its first hit. Its collision event becomes
            // the mark.
            col.lifetimeLoss = 1f;
            col.quality = ParticleSystemCollisionQuality.High;
            col.radiusScale = 0.4f;
            // Required for OnParticleCollision to be called.
            col.sendCollisionMessages = true;

            var sheet = m_PS.textureSheetAnimation;
            sheet.enabled = true;
            sheet.mode = ParticleSystemAnimationMode.Grid;
            sheet.numTilesX = 2;
            sheet.numTilesY = 2;
            sheet.animation = ParticleSystemAnimationType.WholeSheet;
            // A constant random frame per drop picks one of the four bead cells and holds it.
            sheet.frameOverTime = new ParticleSystem.MinMaxCurve(0f, 0.999f);
            sheet.cycleCount = 1;

            var pr = GetComponent<ParticleSystemRenderer>();
            pr.renderMode = ParticleSystemRenderMode.Stretch;
            pr.velocityScale = 0.012f;
            pr.lengthScale = 1.3f;
            pr.sharedMaterial = dropMaterial;
            pr.shadowCastingMode = ShadowCastingMode.Off;
            pr.receiveShadows = false;
            m_PS.Play();
        }

        void SetupMist()
        {
            var go = new GameObject("BloodMist");
            go.transform.SetParent(transform, false);
            m_Mist = go.AddComponent<ParticleSystem>();
            m_Mist.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = m_Mist.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 1500;
            main.startSpeed = 0f;
            main.gravityModifier = 0.12f;
            var emission = m_Mist.emission;
            emission.enabled = false;
            var shape = m_Mist.shape;
            shape.enabled = false;

            var limit = m_Mist.limitVelocityOverLifetime;
            limit.enabled = true;
            // Heavy drag slows puffs quickly, so they hang where they burst.
            limit.drag = 4f;
            limit.multiplyDragByParticleSize = false;

            var color = m_Mist.colorOverLifetime;
            color.enabled = true;
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0.75f, 0f), new GradientAlphaKey(0.35f, 0.4f), new GradientAlphaKey(0f, 1f) });
            color.color = g;
            var size = m_Mist.sizeOverLifetime;
            size.enabled = true;
            // Grows from 0.6 to 1.8 times the start size.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.8f));

            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.sharedMaterial = mistMaterial != null ? mistMaterial : dropMaterial;
            pr.shadowCastingMode = ShadowCastingMode.Off;
            pr.receiveShadows = false;
            m_Mist.Play();
        }

        // --- Sparks: steel on steel (blade on blade) and steel on stone (blade on armour, blade on wall) ------
        // Bright, additive, and gone fast: a handful per clash, hot at the contact and raining down.
        void SetupSparks()
        {
            // Without a material there is no spark system, and Sparks() returns early.
            if (sparkMaterial == null) return;
            var go = new GameObject("Sparks");
            go.transform.SetParent(transform, false);
            m_Sparks = go.AddComponent<ParticleSystem>();
            m_Sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = m_Sparks.main;
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 600;
            main.startSpeed = 0f;
            main.gravityModifier = 0.9f;
            var emission = m_Sparks.emission;
            emission.enabled = false;
            var shape = m_Sparks.shape;
            shape.enabled = false;

            var limit = m_Sparks.limitVelocityOverLifetime;
            limit.enabled = true;
            limit.drag = 1.2f;

            var color = m_Sparks.colorOverLifetime;
            color.enabled = true;
            var g = new Gradient();           // white-hot -> orange -> the tip cooled
            g.SetKeys(
                new[] { new GradientColorKey(new Color(1.0f, 0.97f, 0.85f), 0f),
                        new GradientColorKey(new Color(1.0f, 0.72f, 0.25f), 0.3f),
                        new GradientColorKey(new Color(0.90f, 0.30f, 0.06f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.9f, 0.5f), new GradientAlphaKey(0f, 1f) });
            color.color = g;

            var col = m_Sparks.collision;
            col.enabled = true;
            col.type = ParticleSystemCollisionType.World;
            col.mode = ParticleSystemCollisionMode.Collision3D;
            col.collidesWith = Layers.Mask(Layers.Default);
            col.dampen = 0.35f;        // they skip along the surface a little before dying on it
            col.bounce = 0.45f;
            // Each hit takes 30% of a spark's lifetime.
            col.lifetimeLoss = 0.3f;
            col.quality = ParticleSystemCollisionQuality.Medium;
            col.radiusScale = 0.5f;

            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.renderMode = ParticleSystemRenderMode.Stretch;
            pr.velocityScale = 0.035f;
            pr.lengthScale = 1.0f;
            pr.sharedMaterial = sparkMaterial;
            pr.shadowCastingMode = ShadowCastingMode.Off;
            pr.receiveShadows = false;
            m_Sparks.Play();
        }

        // Where two blades meet and where a blade meets anything hard: a handful of grains, hot, flung out around
        // `dir`. `intensity` scales both the count and how fast they fly; `inherit` is part of the blade's motion.
        public static void Sparks(Vector3 pos, Vector3 dir, float intensity, Vector3 inherit = default)
        {
            if (Instance == null || Instance.m_Sparks == null || intensity <= 0f) return;
            var cfg = Instance.m_Cfg;
            // At full intensity the count is sparksPerClash, held to 1–40. With 12 per clash and
            // intensity 0.5 that is 6. Intensity above 1 still raises speed, but not count.
            int n = Mathf.Clamp(Mathf.RoundToInt(cfg.sparksPerClash * Mathf.Clamp01(intensity)), 1, 40);
            dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up;
            for (int i = 0; i < n; i++)
            {
                var ep = new ParticleSystem.EmitParams
                {
                    position = pos + Random.insideUnitSphere * 0.006f,
                    velocity = inherit * 0.4f
                               + (dir + Random.insideUnitSphere * 0.9f).normalized * Random.Range(1.2f, 5.5f) * (0.5f + 0.7f * intensity),
                    startSize = Random.Range(0.004f, 0.009f),
                    startLifetime = Random.Range(0.12f, 0.5f),
                    startColor = Color.white,
                    applyShapeToPosition = false,
                };
                Instance.m_Sparks.Emit(ep, 1);
            }
        }

        static Mesh BuildQuad()
        {
            var m = new Mesh { name = "BloodQuad" };
            // A unit quad in the XY plane facing along z. Decal turns z into the surface.
            m.SetVertices(new[] {
                new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
                new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0) });
            m.SetUVs(0, new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) });
            m.SetTriangles(new[] { 0, 3, 1, 3, 0, 2 }, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        // ---------------------------------------------------------------- API ------------------------------------

        // A spray droplet (world-space position and velocity; gravity and floor collisions happen in the system).
        public static void Drop(Vector3 pos, Vector3 velocity, float size, float life)
            => Drop(pos, velocity, size, life, Instance != null ? Instance.m_Cfg.bloodColor : Color.red);

        public static void Drop(Vector3 pos, Vector3 velocity, float size, float life, Color color)
        {
            if (!On) return;
            var ep = new ParticleSystem.EmitParams
            {
                position = pos,
                velocity = velocity,
                startSize = size,
                startLifetime = life,
                startColor = color,
                applyShapeToPosition = false,
            };
            Instance.m_PS.Emit(ep, 1);
        }

        // Arterial spray: a directional burst whose drop count scales with the damage done (fewer on mobile).
        public static void Spurt(Vector3 pos, Vector3 dir, float damage, float speed = 2.5f)
        {
            if (!On) return;
            var c = Instance.m_Cfg;
            // Damage 20 at 1.5 per damage gives 30 drops, or 20 on mobile. Never fewer than 4,
            // never more than spurtMax (70 on mobile).
            int n = Mathf.Clamp(Mathf.RoundToInt(damage * c.spurtPerDamage * (Mobile ? 0.65f : 1f)), 4, Mobile ? Mathf.Min(c.spurtMax, 70) : c.spurtMax);
            dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up;
            // Floored at 0.5 so a low setting still throws drops.
            speed *= Mathf.Max(0.5f, c.spurtSpeedScale);
            for (int i = 0; i < n; i++)
            {
                Vector3 v = (dir + Random.insideUnitSphere * 0.55f).normalized * (speed * Random.Range(0.4f, 1.3f))
                            + Vector3.up * Random.Range(0f, 0.8f);
                Drop(pos + Random.insideUnitSphere * 0.01f, v, Random.Range(c.dropSize.x, c.dropSize.y), Random.Range(0.8f, 1.6f));
            }
        }

        // A gout of bigger, faster drops thrown out around `dir` (fewer on mobile).
        static bool Mobile => Application.isMobilePlatform;
        public static void Gout(Vector3 pos, Vector3 dir, float amount)
        {
            if (!On) return;                                  // headless servers: no particles, pools or decals
            var c = Instance.m_Cfg;
            // Held to 2–60 drops.
            int n = Mathf.Clamp(Mathf.RoundToInt(amount * c.goutDrops * (Mobile ? 0.6f : 1f)), 2, 60);
            dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up;
            float speed = Mathf.Max(0.5f, c.spurtSpeedScale);
            for (int i = 0; i < n; i++)
            {
                Vector3 v = (dir + Random.insideUnitSphere * 0.75f).normalized * (Random.Range(1.5f, 5.2f) * speed)
                            + Vector3.up * Random.Range(0.2f, 1.6f);
                // Bigger than spray drops: 0.8–1.5 times the largest drop size.
                Drop(pos + Random.insideUnitSphere * 0.02f, v, Random.Range(c.dropSize.y * 0.8f, c.dropSize.y * 1.5f), Random.Range(1.2f, 2.2f));
            }
        }

        // Blood poured out above the floor: a splat where it lands below, with a few smaller spray and splat marks
        // thrown around it.
        public static void Splash(Vector3 from, float size)
        {
            if (!On) return;
            var gore = Instance;
            int mask = Layers.Mask(Layers.Default);
            // With nothing within 2.6 m below, no mark is made at all.
            if (!Physics.Raycast(from, Vector3.down, out var hit, 2.6f, mask, QueryTriggerInteraction.Ignore)) return;

            // Trimming before each add keeps the count below maxPools.
            gore.TrimPools();
            gore.m_Pools.Add(gore.Decal(gore.transform, hit.point, hit.normal, size, 1f, BloodShape.Splat));
            int rivulets = Mobile ? 2 : 5;
            for (int i = 0; i < rivulets; i++)
            {
                // A ring of marks 0.45–1.1 sizes out. Each is re-cast from 0.3 m above so it lands
                // on the local surface, and is skipped where there is none.
                var o = Random.insideUnitCircle.normalized * (Random.Range(0.45f, 1.1f) * size);
                var off = new Vector3(o.x, 0f, o.y);
                if (!Physics.Raycast(hit.point + off + Vector3.up * 0.3f, Vector3.down, out var h2, 1f, mask, QueryTriggerInteraction.Ignore)) continue;
                gore.TrimPools();
                gore.m_Pools.Add(gore.Decal(gore.transform, h2.point, h2.normal, size * Random.Range(0.18f, 0.4f), 1f,
                    Random.value < 0.5f ? BloodShape.Spray : BloodShape.Splat, off.normalized, 1.25f));
            }
        }

        // Wound mist: small wet particles that linger and thin out in midair.
        public static void Mist(Vector3 pos, Vector3 dir, float amount)
        {
            if (!On || Instance.m_Mist == null) return;
            var c = Instance.m_Cfg;
            // Can round to zero. Unlike the other spawners, there is no minimum.
            int n = Mathf.RoundToInt(Mathf.Clamp01(amount) * c.mistParticles * (Mobile ? 0.65f : 1f));
            dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up;
            var tint = c.bloodColor; tint.a *= 0.55f;
            for (int i = 0; i < n; i++)
            {
                var ep = new ParticleSystem.EmitParams
                {
                    position = pos + Random.insideUnitSphere * 0.02f,
                    velocity = (dir + Random.insideUnitSphere * 0.8f).normalized * Random.Range(0.4f, 2.8f),
                    startSize = Random.Range(0.012f, 0.035f),
                    startLifetime = Random.Range(0.35f, 0.9f),
                    startColor = tint,
                    applyShapeToPosition = false,
                };
                Instance.m_Mist.Emit(ep, 1);
            }
        }

        // Chunky clots, tinted between flesh and blood.
        public static void Chunks(Vector3 pos, Vector3 dir, int count)
        {
            if (!On) return;
            var c = Instance.m_Cfg;
            dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up;
            for (int i = 0; i < count; i++)
            {
                Vector3 v = (dir + Random.insideUnitSphere * 0.7f).normalized * Random.Range(1.2f, 3.2f)
                            + Vector3.up * Random.Range(0.3f, 1.2f);
                // Between flesh and up to halfway to the blood colour.
                var col = Color.Lerp(c.fleshColor, c.bloodColor, Random.Range(0f, 0.5f));
                Drop(pos + Random.insideUnitSphere * 0.015f, v, Random.Range(0.014f, 0.028f), Random.Range(1.2f, 2f), col);
            }
        }

        // Modeled chunks torn out of a wound: collidable pieces that land and settle around the hit.
        public static void Gibs(Transform owner, Vector3 pos, Vector3 dir, Vector3 inherit, GibMix mix, Color skin, float speed = 1f)
        {
            if (!On || Instance.gibs == null || Instance.gibs.Length == 0 || mix.Total <= 0) return;
            var g = Instance;
            dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up;
            for (int k = 0; k < 4; k++)
            {
                var kind = (GibKind)k;
                for (int n = mix.Count(kind); n > 0; n--)
                {
                    int idx = g.PickGib(kind);
                    if (idx < 0) break;                                                // none of this kind -> stop
                    g.SpawnGib(owner, in g.gibs[idx], pos, dir, inherit, skin, speed * g.m_Cfg.gibSpeed);
                }
            }
        }

        // Organ/tissue pieces tearing loose: same physics as Gibs(), each with a tissue blob mesh for its cell.
        public static void TissueChunks(Transform owner, Vector3 pos, Vector3 dir, Vector3 inherit, TissueCell cell, int count, float size, float speed = 1f)
        {
            if (!On || Instance.tissueMaterial == null || count <= 0) return;
            var g = Instance;
            dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up;
            // One shared array for every tissue chunk.
            g.m_TissueMats ??= new[] { g.tissueMaterial };
            for (int i = 0; i < count; i++)
            {
                var gd = new GibDef { kind = GibKind.Meat, mesh = Tissue.Blob(cell, Random.Range(0, 4)), materials = g.m_TissueMats,
                                      skinSlot = -1, mass = 150f };
                g.SpawnGib(owner, in gd, pos, dir, inherit, Color.white, speed * g.m_Cfg.gibSpeed, size * Random.Range(0.75f, 1.25f));
            }
        }

        // Pick at random among the gib meshes of one kind; -1 if there is none.
        int PickGib(GibKind kind)
        {
            int total = 0, pick = -1;
            for (int i = 0; i < gibs.Length; i++)
                if (gibs[i].kind == kind && gibs[i].mesh != null && Random.Range(0, ++total) == 0) pick = i;
            return pick;
        }

        void SpawnGib(Transform owner, in GibDef d, Vector3 pos, Vector3 dir, Vector3 inherit, Color skin, float speed, float scale = 0f)
        {
            var c = m_Cfg;
            // Prunes gibs already removed by their own GibBody timeout.
            m_Gibs.RemoveAll(o => o == null);
            // The oldest gib goes first.
            while (m_Gibs.Count >= c.maxGibs) { Destroy(m_Gibs[0]); m_Gibs.RemoveAt(0); }

            var go = new GameObject("Gib_" + d.kind) { layer = Layers.Gib };
            float s = scale > 0f ? scale : Random.Range(0.8f, 1.2f);                     // caller pins a shared size
            go.transform.SetPositionAndRotation(pos + Random.insideUnitSphere * 0.02f, Random.rotationUniform);
            go.transform.localScale = Vector3.one * s;

            go.AddComponent<MeshFilter>().sharedMesh = d.mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = d.materials;
            if (d.skinSlot >= 0)
            {
                // The piece carries the fighter's colour on its skin slot.
                m_Block.Clear();
                m_Block.SetColor(s_BaseColor, skin);
                mr.SetPropertyBlock(m_Block, d.skinSlot);
                // The block is shared by every renderer and decal, so it is cleared again after
                // use.
                m_Block.Clear();
            }

            var bnd = d.mesh.bounds;
            var ext = bnd.extents;
            if (d.kind == GibKind.Bone || d.kind == GibKind.Strand)
            {
                // Long and thin: a capsule along the longest axis.
                var cap = go.AddComponent<CapsuleCollider>();
                // The longest half-extent picks the axis. Extents (0.1, 0.02, 0.015) give x, a
                // radius of 0.85 × 0.015 ≈ 1.3 cm and a height of 0.19 m.
                int axis = ext.x >= ext.y && ext.x >= ext.z ? 0 : ext.y >= ext.z ? 1 : 2;
                float thick = axis == 0 ? Mathf.Min(ext.y, ext.z) : axis == 1 ? Mathf.Min(ext.x, ext.z) : Mathf.Min(ext.x, ext.y);
                cap.direction = axis;
                cap.center = bnd.center;
                cap.radius = Mathf.Max(0.003f, thick * 0.85f);
                // Capsule height includes the caps, so it is at least twice the radius.
                cap.height = Mathf.Max(2f * ext[axis] * 0.95f, 2f * cap.radius);
                cap.sharedMaterial = gibPhysics;
            }
            else
            {
                var bc = go.AddComponent<BoxCollider>();
                bc.center = bnd.center;
                bc.size = bnd.size * 0.9f;                                               // no skin contact when settled
                bc.sharedMaterial = gibPhysics;
            }
            var rb = go.AddComponent<Rigidbody>();
            // Mass follows volume: 0.2 kg at scale 1.2 becomes 0.35 kg. The floor is 5 g.
            rb.mass = Mathf.Max(0.005f, d.mass * s * s * s);                              // scale the mass with the size
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;    // a knuckle can't tunnel the floor
            rb.linearDamping = 0.1f;
            rb.angularDamping = 0.8f;
            var fly = (dir + Random.insideUnitSphere * 0.75f).normalized;
            rb.linearVelocity = inherit + fly * (Random.Range(1.2f, 3.4f) * speed) + Vector3.up * (Random.Range(0.4f, 1.4f) * speed);
            rb.angularVelocity = Random.insideUnitSphere * Random.Range(6f, 22f);

            var gb = go.AddComponent<GibBody>();
            // Varied by ±15%, so a burst does not vanish all at once.
            gb.lifetime = c.gibLifetime * Random.Range(0.85f, 1.15f);
            // The stream has no owner, so no per-body cap applies. It is parented to the gib and
            // goes with it.
            if (c.gibTrailRate > 0f)                                                     // it trails blood
                Stream(null, go.transform, go.transform.position, -fly, c.gibTrailRate, 0.45f, 0.3f);

            // Owned by its victim, so ClearOwner takes it down with the body.
            m_Gibs.Add(go);
            if (owner != null)
            {
                if (!m_PiecesByOwner.TryGetValue(owner, out var list)) m_PiecesByOwner[owner] = list = new List<GameObject>();
                // Dead entries are pruned so the list tracks live gibs.
                list.RemoveAll(o => o == null);
                list.Add(go);
            }
        }

        // A piece hit something: a wet sound, and where a mark is asked for, a splat or a pool plus a few drops.
        public static void GibImpact(Vector3 point, Vector3 normal, Vector3 relativeVelocity, float speed, bool mark)
        {
            if (Instance == null) return;
            var gore = Instance;
            // The sound plays whenever an instance exists, even with gore off. Marks need On.
            ImpactAudio.Play(ImpactSound.Squelch, point, Mathf.Clamp01(speed / 6f) * 0.4f);     // wetter and quieter than skin
            if (!On || !mark) return;

            var slip = Vector3.ProjectOnPlane(-relativeVelocity, normal);
            // This spends m_PoolBudget without checking it. The budget can go below zero, holding
            // back drop marks until Update refills it.
            if (speed > gore.m_Cfg.splatMinSpeed) gore.AddSplat(point, normal, slip, speed);
            else gore.AddPool(point, normal);
            // Drop speed is capped at 4 m/s of impact.
            for (int i = 0; i < 3; i++)
                Drop(point + normal * 0.01f, (normal + Random.insideUnitSphere).normalized * (Random.Range(0.3f, 0.9f) * Mathf.Min(speed, 4f)),
                    Random.Range(0.005f, 0.011f), 0.8f);
        }

        // A bleeding wound site: drops leave this transform at worldPos, following its motion.
        //
        // `owner` keys the stream to the body whose flesh this is, so ClearOwner can take it down when the body is
        // gone; a body keeps at most maxStreamsPerBody streams, the oldest ones go first.
        public static BloodStream Stream(Transform owner, Transform parent, Vector3 worldPos, Vector3 worldDir,
                                         float rate, float halfLife, float speed = 0.6f, bool pulse = false,
                                         BleedKind kind = BleedKind.Capillary, Body.AvatarView source = null)
        {
            if (!On || parent == null) return null;
            var cfg = Instance.m_Cfg;
            if (owner != null)
            {
                // The oldest streams go first, before the new one is added, so the count stays
                // within maxStreamsPerBody.
                var list = Instance.Streams(owner);
                list.RemoveAll(s => s == null);
                while (list.Count >= cfg.maxStreamsPerBody)
                {
                    if (list[0] != null) Destroy(list[0].gameObject);
                    list.RemoveAt(0);
                }
            }
            var go = new GameObject(pulse ? "ArterialStream" : "BloodStream");
            go.transform.SetParent(parent, false);
            go.transform.position = worldPos;
            // A zero direction points the stream down.
            go.transform.rotation = Quaternion.LookRotation(worldDir.sqrMagnitude > 1e-6f ? worldDir : Vector3.down);
            var s = go.AddComponent<BloodStream>();
            s.rate = rate;
            s.halfLife = halfLife;
            s.speed = speed;
            // A pulsing capillary stream counts as arterial.
            s.kind = pulse && kind == BleedKind.Capillary ? BleedKind.Arterial : kind;
            // Arterial streams always pulse.
            s.pulse = pulse || kind == BleedKind.Arterial;
            s.source = source;
            s.beatsPerMinute = cfg.heartRate;
            // Without an owner, the stream is not tracked for ClearOwner or TransferOwner.
            if (owner != null) Instance.Streams(owner).Add(s);
            return s;
        }

        // Slows the body's streams within `radius` of `point` down to a short, quiet seep.
        public static void Staunch(Transform owner, Vector3 point, float radius)
        {
            // Only streams registered under this owner are touched.
            if (Instance == null || owner == null || !Instance.m_StreamsByOwner.TryGetValue(owner, out var list)) return;
            foreach (var s in list)
                if (s != null && (s.transform.position - point).sqrMagnitude <= radius * radius)
                {
                    // Repeated calls compound: two calls leave 1/16 of the rate.
                    s.rate *= 0.25f;
                    s.pulse = false;
                    s.speed = Mathf.Min(s.speed, 0.2f);
                    s.halfLife = 1.2f;
                }
        }

        // Per-body bleed sources, keyed by the body that owns them.
        List<BloodStream> Streams(Transform owner)
        {
            if (!m_StreamsByOwner.TryGetValue(owner, out var list)) m_StreamsByOwner[owner] = list = new List<BloodStream>();
            return list;
        }

        // --- Surface decals ---
        // Every stain is a quad over a blood-atlas cell, parented to what it lands on so it rides along.
        // `stretch` is length per width, `growTime` the seconds over which the mark spreads, and `tangent` orients
        // the mark (a random orientation when absent).
        Pool Decal(Transform parent, Vector3 pos, Vector3 normal, float size, float alpha,
                   BloodShape shape = BloodShape.Pool, Vector3? tangent = null, float stretch = 1f, float growTime = 0f)
        {
            var go = new GameObject("Blood");
            go.layer = Layers.Default;
            go.transform.SetParent(parent, false);
            // Without a tangent, the mark's up is a random direction in the surface plane. The
            // next two lines catch a degenerate cross product.
            var up = tangent.HasValue ? Vector3.ProjectOnPlane(tangent.Value, normal) : Vector3.Cross(normal, Random.onUnitSphere);
            if (up.sqrMagnitude < 1e-4f) up = Vector3.Cross(normal, Vector3.right);
            if (up.sqrMagnitude < 1e-4f) up = Vector3.Cross(normal, Vector3.forward);
            // Each new mark is lifted a touch more than the last (wrapping), so overlapping marks don't z-fight.
            m_Lift = Mathf.Repeat(m_Lift + 7e-5f, 0.0015f);
            // The lift sits 1.5–3 mm off the surface and repeats after about 21 marks. Using
            // -normal as forward turns the quad's z into the surface.
            go.transform.SetPositionAndRotation(pos + normal * (0.0015f + m_Lift), Quaternion.LookRotation(-normal, up));
            var (first, count, baseTiles) = s_Shapes[(int)shape];
            // Pool size 0.3 gives scale 0.5. Stretch lengthens the y axis only.
            float s = size / baseTiles;
            go.transform.localScale = new Vector3(s, s * stretch, 1f);

            var mf = go.AddComponent<MeshFilter>(); mf.sharedMesh = m_Quad;
            var mr = go.AddComponent<MeshRenderer>(); mr.sharedMaterial = decalMaterial;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;

            // Cells run left to right, top row first: cell 5 has UV offset (0.25, 0.5).
            int cellIndex = first + Random.Range(0, count);
            // life holds birth time, grow seconds, dry delay (±30%) and dry time. cell.w is a
            // random per-mark value. print stays zero unless Footprint sets it.
            var q = new Pool
            {
                t = go.transform, r = mr, born = Time.time, size = s, target = s, stretch = stretch,
                cell = new Vector4(cellIndex % 4 * 0.25f, (3 - cellIndex / 4) * 0.25f, 0.25f, Random.value),
                life = new Vector4(Time.time, growTime, m_Cfg.bloodDryDelay * Random.Range(0.7f, 1.3f), m_Cfg.bloodDryTime),
                round = shape == BloodShape.Pool,
            };
            var c = m_Cfg.bloodColor; c.a *= alpha;
            Apply(q, c);
            return q;
        }

        void Apply(Pool q, Color c)
        {
            // One shared block for every renderer, cleared before and after so no value carries
            // over.
            m_Block.Clear();
            m_Block.SetColor(s_BaseColor, c);
            m_Block.SetVector(s_Cell, q.cell);
            m_Block.SetVector(s_Life, q.life);
            m_Block.SetVector(s_Print, q.print);
            q.r.SetPropertyBlock(m_Block);
            m_Block.Clear();
        }

        // Registers a stain as belonging to a body (at most maxStainsPerBody, the oldest go first), so ClearOwner
        // removes it with the body.
        public static void TrackStain(Transform owner, GameObject stain)
        {
            if (Instance == null || owner == null || stain == null) return;
            var g = Instance;
            if (!g.m_StainsByOwner.TryGetValue(owner, out var list)) g.m_StainsByOwner[owner] = list = new List<GameObject>();
            list.RemoveAll(s => s == null);
            // The oldest stain goes first.
            while (list.Count >= g.m_Cfg.maxStainsPerBody) { Destroy(list[0]); list.RemoveAt(0); }
            list.Add(stain);
        }

        // A stain on the body itself, parented to the bone so it rides the limb.
        public static void Stain(Transform owner, Transform bone, Vector3 pos, Vector3 normal, float size)
        {
            if (!On || bone == null) return;
            var q = Instance.Decal(bone, pos, normal, size, 1f, Random.value < 0.5f ? BloodShape.Splat : BloodShape.Spray);
            TrackStain(owner, q.t.gameObject);
        }

        // Drops that hit a wall/floor: a splat when fast, a small pool otherwise.
        void OnParticleCollision(GameObject other)
        {
            int n = ParticlePhysicsExtensions.GetCollisionEvents(m_PS, other, m_Events);
            // Stops once this frame's budget is spent. Those drops still die, but leave no mark.
            for (int i = 0; i < n && m_PoolBudget > 0f; i++)
            {
                var ev = m_Events[i];
                Vector3 tangential = Vector3.ProjectOnPlane(ev.velocity, ev.normal);
                float speed = ev.velocity.magnitude;
                if (speed > m_Cfg.splatMinSpeed) AddSplat(ev.intersection, ev.normal, tangential, speed);
                else AddPool(ev.intersection, ev.normal);
            }
        }

        void AddSplat(Vector3 p, Vector3 normal, Vector3 tangential, float speed)
        {
            m_PoolBudget--;
            TrimPools();
            float slip = tangential.magnitude;
            bool streaky = slip > 1.1f;                               // an oblique hit smears along the surface
            var shape = streaky ? BloodShape.Streak : Random.value < 0.22f ? BloodShape.Spray : BloodShape.Splat;
            // Width runs 1–1.9: a 5 m/s slip gives 1.7.
            float width = streaky ? Mathf.Clamp(1f + slip * 0.14f, 1f, 1.9f) : 1f;
            // With splatSize.x 0.1 at 4 m/s: 0.1 × 1.11 × 0.75–1.3, then held to 0.05 up to
            // splatSize.y.
            float size = Mathf.Clamp(m_Cfg.splatSize.x * (0.55f + 0.14f * speed) * Random.Range(0.75f, 1.3f), m_Cfg.splatSize.x * 0.5f, m_Cfg.splatSize.y);
            // Oriented along the slide when it is over 0.3 m/s, randomly otherwise.
            m_Pools.Add(Decal(transform, p, normal, size, 1f, shape, slip > 0.3f ? tangential / slip : (Vector3?)null, width));
            // On walls, now and then a drip runs down from the splat.
            if (normal.y < 0.55f && Random.value < m_Cfg.wallDripChance)
                AddDrip(p, normal);
        }

        // --- Wall drips ---
        // A drip running down the wall from a splat, stopped short where it meets the ground.
        void AddDrip(Vector3 p, Vector3 normal)
        {
            var down = Vector3.ProjectOnPlane(Vector3.down, normal);
            // A projected length under 0.2 means the surface is close to level, floor or ceiling,
            // so no drip.
            if (down.sqrMagnitude < 0.04f) return;
            down.Normalize();
            var c = m_Cfg;
            float len = Random.Range(c.dripLength.x, c.dripLength.y);
            if (Physics.Raycast(p + normal * 0.03f, down, out var hit, len + 0.03f, Layers.Mask(Layers.Default), QueryTriggerInteraction.Ignore))
                len = hit.distance - 0.02f;
            if (len < 0.05f) return;
            TrimPools();
            float keep = Random.Range(0.4f, 0.65f);
            // The quad is len long (keep × 1/keep) and keep × len wide. It is centred 0.38 len
            // down, so it starts a little above the splat. Grow time is the jittered seconds per
            // metre times len.
            m_Pools.Add(Decal(transform, p + down * (len * 0.38f), normal, len * keep, 1f, BloodShape.Drip, -down, 1f / keep,
                              len * Random.Range(c.dripSecondsPerMetre * 0.7f, c.dripSecondsPerMetre * 1.4f)));
        }

        void AddPool(Vector3 p, Vector3 normal)
        {
            // The budget is spent even when the drop only feeds an existing pool.
            m_PoolBudget--;
            for (int i = m_Pools.Count - 1; i >= 0; i--)             // a steady trickle merges into the pool it feeds
            {
                var o = m_Pools[i];
                if (o.t == null) { m_Pools.RemoveAt(i); continue; }
                // Footprints and death pools are not round and never take merges.
                if (!o.round) continue;
                // Merges within about a quarter of the pool's quad scale (√0.06 ≈ 0.245).
                if ((o.t.position - p).sqrMagnitude < o.size * o.size * 0.06f)
                {
                    // Each merge adds 0.012 of scale, up to poolSize.y / 0.6. A target already
                    // larger is left as is.
                    o.target = Mathf.Min(Mathf.Max(o.target, m_Cfg.poolSize.y / s_Shapes[(int)BloodShape.Pool].Item3),
                                         o.target + 0.012f);
                    // Restarts the pool's lifetime, but not the dry clock held in life.x.
                    o.born = Time.time;
                    return;
                }
            }
            TrimPools();
            // From poolSize.x up to 1.6 times it, growing in over 0.5 s.
            float size = Random.Range(m_Cfg.poolSize.x, m_Cfg.poolSize.x * 1.6f);
            m_Pools.Add(Decal(transform, p, normal, size, 1f, BloodShape.Pool, null, 1f, 0.5f));
        }

        // Fresh blood near a point on the ground: 1 where a big fresh pool is within reach, 0 where nothing is.
        // Footprints are not counted.
        public static float BloodAt(Vector3 point, float radius)
        {
            if (!On) return 0f;
            var g = Instance;
            float now = Time.time, fresh = 0f;
            // Pools past the dry delay plus 60% of the dry time count as clear.
            float clear = g.m_Cfg.bloodDryDelay + g.m_Cfg.bloodDryTime * 0.6f;
            for (int i = 0; i < g.m_Pools.Count; i++)
            {
                var q = g.m_Pools[i];
                // print.x marks a footprint.
                if (q.t == null || q.print.x > 0.5f) continue;
                float age = now - q.life.x;
                if (age > clear) continue;
                var d = q.t.position - point;
                // Only pools within 15 cm vertically count. The distance test after this is
                // horizontal.
                if (Mathf.Abs(d.y) > 0.15f) continue;
                float reach = q.size * 0.32f + radius;
                d.y = 0f;
                if (d.sqrMagnitude > reach * reach) continue;
                // A quad scale of 0.25 or more counts in full. Freshness stays 1 until age reaches
                // 20% of clear, then falls to 0.2 at clear. Older pools were skipped above.
                fresh = Mathf.Max(fresh, Mathf.Clamp01(q.size / 0.25f) * Mathf.Clamp01(1.2f - age / clear));
            }
            return fresh;
        }

        // A bloody footprint along the heading; `left` mirrors it, `strength` sets how dark it prints.
        public static void Footprint(Vector3 point, Vector3 normal, Vector3 forward, bool left, float strength)
        {
            if (!On || strength <= 0.02f) return;
            var g = Instance;
            g.TrimPools();
            // 0.105 × 0.6, divided by the Pool fraction of 0.6, gives a quad 0.105 wide. The
            // stretch makes it 0.27 long.
            var q = g.Decal(g.transform, point, normal, 0.105f * s_Shapes[(int)BloodShape.Pool].Item3, Mathf.Clamp01(strength), BloodShape.Pool, forward, 2.5714288f);

            // Not round, so drops never merge into a print.
            q.round = false;
            q.print = new Vector4(1, left ? -1 : 1, Mathf.Clamp01(strength), Random.value);
            var c = g.m_Cfg.bloodColor; c.a *= Mathf.Lerp(0.35f, 1f, Mathf.Clamp01(strength));
            // Reapplied because Decal wrote the block before print was set. Alpha runs 35–100%
            // with strength.
            g.Apply(q, c);
            g.m_Pools.Add(q);
        }

        // Something dragged along the floor: a streak on the ground below, along `dir`.
        public static void Smear(Vector3 above, Vector3 dir, float width)
        {
            if (!On) return;                                  // headless servers: no particles, pools or decals
            var g = Instance;
            if (!Physics.Raycast(above + Vector3.up * 0.1f, Vector3.down, out var hit, 0.7f, Layers.Mask(Layers.Default), QueryTriggerInteraction.Ignore)) return;
            g.TrimPools();
            // A streak at half the width with 0.8–1.15 jitter, 90% alpha, and 1.7 times longer
            // than wide.
            var q = g.Decal(g.transform, hit.point, hit.normal, width * Random.Range(0.8f, 1.15f) * 0.5f, 0.9f,
                            BloodShape.Streak, dir, 1.7f);
            g.m_Pools.Add(q);
        }

        void TrimPools()
        {
            // Lower the cap on mobile: many active marks cost measurable frame time on a low-end phone.
            int cap = Mobile ? Mathf.Min(m_Cfg.maxPools, 250) : m_Cfg.maxPools;
            // Removes from the front, oldest first, until one slot is free.
            while (m_Pools.Count >= cap)
            {
                if (m_Pools[0].t != null) Destroy(m_Pools[0].t.gameObject);
                m_Pools.RemoveAt(0);
            }
        }

        // A body's life draining out: one blood pool under the pelvis that keeps spreading for a while,
        // scaled by `scale`.
        public static void DeathPool(Transform owner, Vector3 pelvis, float scale)
        {
            if (!On) return;
            var g = Instance;
            if (!Physics.Raycast(pelvis + Vector3.up * 0.1f, Vector3.down, out var hit, 3f, Layers.Mask(Layers.Default), QueryTriggerInteraction.Ignore)) return;
            g.TrimPools();

            // Scale is clamped, so the pool never exceeds deathPoolSize.
            float size = g.m_Cfg.deathPoolSize * Mathf.Clamp01(scale);
            // Spreads over at least 1 s.
            var q = g.Decal(g.transform, hit.point, hit.normal, size, 1f, BloodShape.Pool, null, 1f, Mathf.Max(1f, g.m_Cfg.deathPoolSpreadTime));
            q.born = Time.time + g.m_Cfg.deathPoolSpreadTime;   // life fade counts from when it settles
            q.round = false;                                    // not merged into by later drops
            g.m_Pools.Add(q);
        }

        void Update()
        {
            // Refills 60 marks per second, up to 40.
            m_PoolBudget = Mathf.Min(40f, m_PoolBudget + Time.deltaTime * 60f);
            float now = Time.time;
            Shader.SetGlobalFloat(s_Time, now);
            for (int i = m_Pools.Count - 1; i >= 0; i--)
            {
                var q = m_Pools[i];
                if (q.t == null) { m_Pools.RemoveAt(i); continue; }
                if (q.size < q.target)                            // pool merges: eased, not snapped
                {
                    // Grows 0.05 of scale per second toward the merge target.
                    q.size = Mathf.MoveTowards(q.size, q.target, Time.deltaTime * 0.05f);
                    q.t.localScale = new Vector3(q.size, q.size * q.stretch, 1f);
                }
                // Age counts from born, which merges and DeathPool move.
                float age = now - q.born;
                if (age > m_Cfg.poolLifetime) { Destroy(q.t.gameObject); m_Pools.RemoveAt(i); continue; }
                // Fades out over the last 10 s of poolLifetime.
                if (age > m_Cfg.poolLifetime - 10f)
                {
                    var c = m_Cfg.bloodColor; c.a *= Mathf.Clamp01((m_Cfg.poolLifetime - age) / 10f);
                    Apply(q, c);
                }
            }
        }

        // --- Dismemberment pieces --------------------------------------------------------------------------------

        // A piece came off and is flying: a sphere for a head, otherwise a capsule along its long axis, and a
        // rigidbody carrying the cut's momentum.
        public static Rigidbody LaunchPiece(Transform owner, GameObject piece, Vector3 velocity, Vector3 angular,
                                            float mass, Vector3 cutPoint, Vector3 cutNormal, bool head, bool hanging = false)
        {
            // Without an instance, the piece is removed rather than left without physics.
            if (Instance == null) { Destroy(piece); return null; }
            var gore = Instance;
            var c = gore.m_Cfg;

            // Union bounds of the piece's meshes, in the piece's own space.
            var renderers = piece.GetComponentsInChildren<MeshRenderer>();
            // The box starts at the first corner found, so the piece's origin is not forced into
            // it.
            var b = new Bounds(Vector3.zero, Vector3.zero);
            bool any = false;
            foreach (var mr in renderers)
            {
                // Wound decals are left out of the bounds.
                if (mr.GetComponent<WoundDecal>() != null) continue;
                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                foreach (var v in Corners(mf.sharedMesh.bounds))
                {
                    // Corners pass through each renderer's transform into the piece's own space.
                    var p = piece.transform.InverseTransformPoint(mr.transform.TransformPoint(v));
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                    else b.Encapsulate(p);
                }
            }

            if (head)
            {
                var sc = piece.AddComponent<SphereCollider>();
                sc.center = b.center;
                // 1.1 × the smallest half-extent, at least 6 cm.
                sc.radius = Mathf.Max(0.06f, Mathf.Min(b.extents.x, Mathf.Min(b.extents.y, b.extents.z)) * 1.1f);
            }
            else
            {
                // Capsule along the longest extent: a piece can land flat, but it never rolls over like a ball.
                var cap = piece.AddComponent<CapsuleCollider>();
                var e = b.extents;
                int axis = e.x >= e.y && e.x >= e.z ? 0 : e.y >= e.z ? 1 : 2;
                cap.direction = axis;
                cap.center = b.center;
                float length = 2f * e[axis];
                float minor = axis == 0 ? Mathf.Min(e.y, e.z) : axis == 1 ? Mathf.Min(e.x, e.z) : Mathf.Min(e.x, e.y);
                const float minRadius = 0.02f;
                const float styleRadius = 0.5f;
                // 0.8 × the smallest half-extent, at least 2 cm, and no more than half the length.
                // Extents (0.05, 0.2, 0.04) give the y axis, length 0.4 and radius 0.032.
                float radius = Mathf.Max(minRadius, styleRadius * minor * 1.6f);
                cap.radius = Mathf.Min(radius, length * 0.5f);
                cap.height = Mathf.Max(length, cap.radius * 2f);
            }

            var rb = piece.AddComponent<Rigidbody>();
            rb.mass = mass;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            rb.linearDamping = 0.05f;
            rb.angularDamping = 0.4f;
            rb.linearVelocity = velocity;
            rb.angularVelocity = angular;

            // Bleeds from the cut it came off at, with a spurt as it leaves.
            if (On)
            {
                // A hanging piece bleeds at 0.4 of the stump rate with a 6 s half-life, slowly and
                // without pulse. A free piece bleeds at 0.7 with 3.5 s, pulsing.
                Stream(null, piece.transform, cutPoint, -cutNormal, c.stumpStreamRate * (hanging ? 0.4f : 0.7f),
                       hanging ? 6f : 3.5f, hanging ? 0.4f : 1f, !hanging);
                Spurt(cutPoint, -cutNormal, 25f, 2.5f);
            }
            // Hanging pieces get no timer. Here, only the cap or ClearOwner removes them.
            if (!hanging) piece.AddComponent<TimedDestroy>().seconds = c.pieceLifetime;

            gore.m_AllPieces.RemoveAll(p => p == null);
            // At maxPieces, the oldest piece goes first.
            while (gore.m_AllPieces.Count >= c.maxPieces) { Destroy(gore.m_AllPieces[0]); gore.m_AllPieces.RemoveAt(0); }
            gore.m_AllPieces.Add(piece);
            if (owner != null)
            {
                if (!gore.m_PiecesByOwner.TryGetValue(owner, out var list)) gore.m_PiecesByOwner[owner] = list = new List<GameObject>();
                list.Add(piece);
            }
            return rb;
        }

        static IEnumerable<Vector3> Corners(Bounds b)
        {
            var c = b.center; var e = b.extents;
            // Bits 0, 1 and 2 of i pick the sign on x, y and z.
            for (int i = 0; i < 8; i++)
                yield return c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z);
        }

        // --- Per-owner cleanup ---

        // Destroys the pieces, stains and streams that belong to one body.
        public static void ClearOwner(Transform owner)
        {
            if (Instance == null || owner == null) return;
            var g = Instance;
            if (g.m_PiecesByOwner.TryGetValue(owner, out var pieces))
            {
                foreach (var p in pieces) if (p != null) Destroy(p);
                // Keys stay with empty lists. ForgetOwner removes them.
                pieces.Clear();
            }
            if (g.m_StainsByOwner.TryGetValue(owner, out var stains))
            {
                foreach (var s in stains) if (s != null) Destroy(s);
                stains.Clear();
            }
            if (g.m_StreamsByOwner.TryGetValue(owner, out var streams))
            {
                foreach (var s in streams) if (s != null) Destroy(s.gameObject);
                streams.Clear();
            }
        }

        // Hands one body's pieces, stains and streams over to another body's key.
        public static void TransferOwner(Transform from, Transform to)
        {
            if (Instance == null || from == null || to == null) return;
            var g = Instance;
            Move(g.m_PiecesByOwner, from, to);
            Move(g.m_StainsByOwner, from, to);
            Move(g.m_StreamsByOwner, from, to);
        }

        static void Move<T>(Dictionary<Transform, List<T>> map, Transform from, Transform to)
        {
            if (!map.TryGetValue(from, out var list) || list.Count == 0) return;
            if (!map.TryGetValue(to, out var dest)) map[to] = dest = new List<T>();
            // Appended after whatever `to` already holds. The `from` key stays, with an empty
            // list.
            dest.AddRange(list);
            list.Clear();
        }

        // The body is done with: drop the lists, not just their contents.
        public static void ForgetOwner(Transform owner)
        {
            if (Instance == null || owner == null) return;
            ClearOwner(owner);           // contents first, then the keys
            Instance.m_PiecesByOwner.Remove(owner);
            Instance.m_StainsByOwner.Remove(owner);
            Instance.m_StreamsByOwner.Remove(owner);
        }
        /// <summary>
        /// Pools and gibs only. Severed pieces, stains and streams stay with their owners.
        /// </summary>
        public static void ClearFloor()
        {
            if (Instance == null) return;
            foreach (var q in Instance.m_Pools)
                if (q.t != null) Destroy(q.t.gameObject);
            Instance.m_Pools.Clear();
            foreach (var g in Instance.m_Gibs)
                if (g != null) Destroy(g);
            Instance.m_Gibs.Clear();
        }
    }
}
