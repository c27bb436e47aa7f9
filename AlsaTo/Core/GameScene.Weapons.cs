/*
 * Fills the config's weapon catalog and builds the held-weapon network prefabs from it.
 * BuildCatalog puts entries with id, name, kind and list price on the config. BuildWeapons later
 * reads GameConfig.Instance, makes the sword and shield prefabs the session falls back to, gives
 * catalog entries of those kinds the same prefabs, builds a prefab from a generated Definition for
 * the other striking kinds, and then calls BuildRanged. WeaponPrefab wires each item's components,
 * and Part draws it from builtin primitives. If the config BuildWeapons reads has no catalog, only
 * the sword and shield are registered.
 */
using AlsaTo.Config;
using AlsaTo.Feedback;
using AlsaTo.Net;
using AlsaTo.Weapons;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Interactables;

namespace AlsaTo.Core
{
    public static partial class GameScene
    {
        /// <summary>
        /// The config's weapon catalog: what the shop sells and a loadout may hold, at the backend's list
        /// prices. The prefabs are made with the scene (<see cref="BuildWeapons"/>).
        /// </summary>
        static partial void BuildCatalog(GameConfig cfg)
        {
            // Created at runtime as an instance rather than loaded as an asset, so it lasts only
            // as long as this run.
            var catalog = ScriptableObject.CreateInstance<WeaponCatalog>();
            catalog.name = "WeaponCatalog";
            // The sword and shield cost 0. BuildWeapons and BuildRanged walk the entries in this
            // order.
            catalog.entries = new[]
            {
                Entry("sword", "Sword", ItemKind.Sword, 0),
                Entry("shield", "Shield", ItemKind.Shield, 0),
                Entry("axe", "Axe", ItemKind.Axe, 40),
                Entry("mace", "Mace", ItemKind.Mace, 60),
                Entry("spear", "Spear", ItemKind.Spear, 60),
                Entry("bow", "Bow", ItemKind.Bow, 80),
                Entry("crossbow", "Crossbow", ItemKind.Crossbow, 100),
            };
            cfg.catalog = catalog;
        }

        /// <summary>
        /// The prefab is left unset here and filled in later by BuildWeapons or BuildRanged.
        /// </summary>
        static CatalogEntry Entry(string id, string name, ItemKind kind, int price)
            => new CatalogEntry { id = id, displayName = name, kind = kind, listPrice = price };

        /// <summary>
        /// The held weapons as network prefabs: the sword and shield every fighter starts with (the session's
        /// fallbacks), and the catalog's other melee weapons. Bows and crossbows come with the ranged weapons.
        /// </summary>
        static void BuildWeapons(NetworkManager manager, GameSession session)
        {
            GameConfig cfg = GameConfig.Instance;
            // A null definition makes WeaponPrefab use cfg.sword for the sword, while the shield
            // branch takes its shape from cfg.shield instead.
            session.swordPrefab = WeaponPrefab("Sword", ItemKind.Sword, null, cfg);
            session.shieldPrefab = WeaponPrefab("Shield", ItemKind.Shield, null, cfg);
            manager.AddNetworkPrefab(session.swordPrefab);
            manager.AddNetworkPrefab(session.shieldPrefab);
            // Without a catalog this returns before BuildRanged, so no bows or crossbows are
            // registered.
            if (cfg.catalog == null) return;

            CatalogEntry[] entries = cfg.catalog.entries;
            for (int i = 0; i < entries.Length; i++)
            {
                // Sword and shield entries reuse the fallback prefabs, which are already
                // registered once above.
                if (entries[i].kind == ItemKind.Sword) entries[i].prefab = session.swordPrefab;
                else if (entries[i].kind == ItemKind.Shield) entries[i].prefab = session.shieldPrefab;
                else if (ItemKinds.Strikes(entries[i].kind))
                {
                    // Entries that match no branch keep a null prefab here; BuildRanged fills the
                    // ones ItemKinds.IsRanged accepts.
                    entries[i].prefab = WeaponPrefab(entries[i].displayName, entries[i].kind,
                        Definition(entries[i].id, entries[i].displayName, entries[i].kind), cfg);
                    manager.AddNetworkPrefab(entries[i].prefab);
                }
            }
            // Runs after the loop, against the same catalog entries and network manager.
            BuildRanged(manager, cfg);
        }

        /// <summary>
        /// A held item: a networked body that follows the hand by forces, with its lodge, collision guard and
        /// local feedback wired, its colliders on the Weapon layer and its parts drawn in blank materials.
        /// <paramref name="def"/> null = the config's sword.
        /// </summary>
        static GameObject WeaponPrefab(string name, ItemKind kind, SwordDefinition def, GameConfig cfg)
        {
            GameObject go = Prefab(name);
            go.layer = Layers.Weapon;
            go.AddComponent<NetworkObject>();
            var body = go.AddComponent<Rigidbody>();
            // The item starts kinematic, and the follower is handed this same body to drive.
            body.isKinematic = true;
            var follower = go.AddComponent<SwordPhysicsFollower>();
            follower.body = body;
            var sword = go.AddComponent<NetworkSword>();
            sword.kind = kind;
            sword.definition = def;
            sword.body = body;
            sword.follower = follower;
            sword.interactable = go.AddComponent<XRSimpleInteractable>();
            sword.lodge = go.AddComponent<SwordLodge>();
            sword.lodge.sword = sword;
            sword.guard = go.AddComponent<SwordCollisionGuard>();
            sword.guard.sword = sword;
            sword.feedback = go.AddComponent<SwordLocalFeedback>();
            // The lodge, guard and feedback each get a reference back to the NetworkSword, which
            // in turn holds all three.
            sword.feedback.sword = sword;

            var material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
            // The shield returns early, so it gets no BladeBlood, capsule or drawn parts. Its
            // renderer gets the same material in two slots.
            if (kind == ItemKind.Shield)
            {
                ShieldDefinition shield = cfg.shield;
                go.AddComponent<MeshFilter>().sharedMesh = ShieldMesh.Visual(shield);
                go.AddComponent<MeshRenderer>().sharedMaterials = new[] { material, material };
                var plate = go.AddComponent<MeshCollider>();
                plate.sharedMesh = ShieldMesh.Collider(shield);
                // Unity only simulates a mesh collider on a non-kinematic rigidbody when it is
                // convex.
                plate.convex = true;
                return go;
            }

            // Only the visuals, collider and BladeBlood see this fallback; sword.definition was
            // already set above and stays null.
            if (def == null) def = cfg.sword;
            go.AddComponent<BladeBlood>().definition = def;
            var haft = go.AddComponent<CapsuleCollider>();
            haft.direction = 1;
            // The capsule runs along local Y (direction 1), and its radius is the largest of the
            // three values.
            haft.radius = Mathf.Max(def.gripRadius, def.contactRadius, cfg.handling.bladeCollisionRadius);
            // The capsule spans pommel to tip. For a tip at 0.56 and a pommel at -0.12, the height
            // is 0.68 and the centre is at 0.22.
            haft.height = def.TipY - def.pommelY;
            haft.center = new Vector3(0f, (def.TipY + def.pommelY) * 0.5f, 0f);

            Mesh cube = Resources.GetBuiltinResource<Mesh>("Cube.fbx");
            Mesh cylinder = Resources.GetBuiltinResource<Mesh>("Cylinder.fbx");
            // When the guard is not above the pommel, the grip runs up to the blade instead.
            // Generated definitions set guardY equal to pommelY, so for the axe the grip spans
            // -0.12 to 0.40: centred at 0.14, with a Y scale of 0.26 because the cylinder mesh is
            // two units tall.
            float gripTop = def.guardY > def.pommelY ? def.guardY : def.bladeStartY;
            Part(go, "Grip", cylinder, material, new Vector3(0f, (def.pommelY + gripTop) * 0.5f, 0f),
                new Vector3(def.gripRadius * 2f, (gripTop - def.pommelY) * 0.5f, def.gripRadius * 2f));
            // Definition sets guardWidth to 0, so axes, maces and spears get no guard part.
            if (def.guardWidth > 0f)
                Part(go, "Guard", cube, material, new Vector3(0f, def.guardY, 0f), new Vector3(def.guardWidth, 0.02f, 0.03f));
            // bladeOffset's x and y become local X and Z. The axe's 0.07 shifts its bit beside the
            // haft, with the head centre at 0.40 + 0.16/2 = 0.48.
            Vector3 head = new Vector3(def.bladeOffset.x, def.bladeStartY + def.bladeLength * 0.5f, def.bladeOffset.y);
            Part(go, "Head", cube, material, head, new Vector3(def.bladeWidth, def.bladeLength, def.bladeThickness));
            return go;
        }

        /// <summary>
        /// Adds a visual child with no collider; the scale is applied directly to the mesh, so cube
        /// sizes are in metres.
        /// </summary>
        static void Part(GameObject weapon, string name, Mesh mesh, Material material, Vector3 position, Vector3 scale)
        {
            var part = new GameObject(name) { layer = Layers.Weapon };
            part.transform.SetParent(weapon.transform, false);
            part.transform.localPosition = position;
            part.transform.localScale = scale;
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        /// <summary>The catalog's other melee weapons: an axe with its bit beside the haft, a mace with a
        /// round head that only bludgeons, and a long spear that thrusts and is held along its shaft.</summary>
        static SwordDefinition Definition(string id, string name, ItemKind kind)
        {
            // Any field not set below keeps the SwordDefinition default.
            var d = ScriptableObject.CreateInstance<SwordDefinition>();
            d.name = name;
            d.weaponId = id;
            d.displayName = name;
            d.kind = kind;
            d.guardWidth = 0f;
            // Kinds not listed here, such as the bow and crossbow from RangedDefinition, get only
            // the common fields set, and their callers set the rest.
            switch (kind)
            {
                case ItemKind.Axe:
                    d.description = "Bearded axe: a short, heavy bit that bites deep; thrown, it spins.";
                    d.pommelY = d.guardY = -0.12f;
                    d.bladeStartY = 0.40f;
                    d.bladeLength = 0.16f;
                    d.bladeWidth = 0.12f;
                    d.bladeOffset = new Vector2(0.07f, 0f);
                    d.singleEdge = true;
                    d.canThrust = false;
                    d.slashScale = 1.2f;
                    d.penetrationScale = 0.8f;
                    d.blockStartY = -0.1f;
                    d.mass = 1.2f;
                    d.centerOfMass = new Vector3(0.02f, 0.36f, 0f);
                    d.inertiaTensor = new Vector3(0.07f, 0.004f, 0.07f);
                    // A grip slide from -0.1 to 0.25 along the haft.
                    d.gripSlideMin = -0.1f;
                    d.gripSlideMax = 0.25f;
                    d.throwable = true;
                    break;
                case ItemKind.Mace:
                    d.description = "Flanged mace: no edge, but it breaks what it meets.";
                    d.pommelY = d.guardY = -0.1f;
                    d.bladeStartY = 0.38f;
                    d.bladeLength = 0.12f;
                    d.bladeWidth = 0.09f;
                    d.bladeThickness = 0.09f;
                    d.contactRadius = 0.045f;
                    d.canSlash = false;
                    d.canThrust = false;
                    d.bluntScale = 1.6f;
                    d.blockStartY = -0.05f;
                    d.mass = 1.4f;
                    d.centerOfMass = new Vector3(0f, 0.34f, 0f);
                    d.inertiaTensor = new Vector3(0.06f, 0.002f, 0.06f);
                    break;
                case ItemKind.Spear:
                    d.description = "Spear: reach and a point that goes deep; two hands slide along the shaft.";
                    // With the blade starting at 1.0, the drawn shaft is 1.9 m long and the point
                    // ends at 1.25.
                    d.pommelY = d.guardY = -0.9f;
                    d.bladeStartY = 1.0f;
                    d.bladeLength = 0.25f;
                    d.bladeWidth = 0.04f;
                    d.slashScale = 0.5f;
                    d.thrustScale = 1.3f;
                    d.penetrationScale = 1.3f;
                    d.blockStartY = -0.9f;
                    d.mass = 1.8f;
                    d.centerOfMass = new Vector3(0f, 0.15f, 0f);
                    d.inertiaTensor = new Vector3(0.45f, 0.003f, 0.45f);
                    d.gripSlideMin = -0.7f;
                    d.gripSlideMax = 0.5f;
                    d.holster = HolsterStyle.Back;
                    d.throwable = true;
                    break;
            }
            return d;
        }
    }
}
