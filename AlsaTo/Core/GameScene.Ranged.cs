using AlsaTo.Config;
using AlsaTo.Weapons;
using Unity.Netcode;
using UnityEngine;

namespace AlsaTo.Core
{
    public static partial class GameScene
    {
        /// <summary>
        /// The catalog's bows and crossbows as network prefabs, and the arrow and bolt the server launches from
        /// them. A ranged weapon is a held item like the others, with its launcher on top: the limb tips the
        /// string runs from, the two string segments and the local ammunition model the hand, the string and the
        /// shooter's predicted shot show.
        /// </summary>
        static void BuildRanged(NetworkManager manager, GameConfig cfg)
        {
            WeaponCatalog catalog = cfg.catalog;
            // Without a catalog, nothing ranged is built or registered.
            if (catalog == null) return;

            CatalogEntry[] entries = catalog.entries;
            for (int i = 0; i < entries.Length; i++)
            {
                if (!ItemKinds.IsRanged(entries[i].kind)) continue;
                SwordDefinition def = RangedDefinition(entries[i].id, entries[i].displayName, entries[i].kind);
                entries[i].prefab = RangedPrefab(entries[i].displayName, def, cfg);
                manager.AddNetworkPrefab(entries[i].prefab);
                // Only the first bow and the first crossbow lend their definition to the arrow and
                // the bolt. A projectile the catalog already holds is kept.
                if (entries[i].kind == ItemKind.Bow && catalog.arrowPrefab == null)
                    catalog.arrowPrefab = ProjectilePrefab("Arrow", def, false);
                else if (entries[i].kind == ItemKind.Crossbow && catalog.boltPrefab == null)
                    catalog.boltPrefab = ProjectilePrefab("Bolt", def, true);
            }
            // The projectiles are registered once, after the loop, whichever entry built them,
            // including ones the catalog came with.
            if (catalog.arrowPrefab != null) manager.AddNetworkPrefab(catalog.arrowPrefab);
            if (catalog.boltPrefab != null) manager.AddNetworkPrefab(catalog.boltPrefab);
        }

        /// <summary>
        /// A bow stands in the fist with its limbs along the hand and shoots out past the knuckles; a crossbow
        /// sits on its handle with the stock running forward. Both weapon frames are the ranged frame: +Z is the
        /// line of the shot, +Y up.
        /// </summary>
        static SwordDefinition RangedDefinition(string id, string name, ItemKind kind)
        {
            SwordDefinition d = Definition(id, name, kind);
            // A launcher never deals a hit with its own body.
            d.strikes = false;
            d.canSlash = false;
            d.canThrust = false;
            d.canBlock = false;
            d.overrideGrip = true;
            d.gripEuler = new Vector3(90f, 0f, 0f);
            // At most one shot per second.
            d.fireCooldown = 1f;
            if (kind == ItemKind.Bow)
            {
                d.description = "Longbow: reach over the shoulder for an arrow, nock it, draw and let go.";
                // The bottom sits at -0.7, the lower limb tip. The blade runs from 0.06 to 0.06 +
                // 0.64 = 0.70, the upper tip.
                d.pommelY = d.guardY = -0.7f;
                d.bladeStartY = 0.06f;
                d.bladeLength = 0.64f;
                d.bladeWidth = 0.035f;
                d.bladeThickness = 0.025f;
                d.mass = 0.8f;
                d.centerOfMass = Vector3.zero;
                // The bow is light about Y, the limb axis, and heavy about X and Z, so it turns
                // easily only about its length.
                d.inertiaTensor = new Vector3(0.13f, 0.001f, 0.13f);
                d.holster = HolsterStyle.Back;
            }
            else
            {
                d.description = "Crossbow: pull the string to the latch, lay a bolt on the rail and pull the trigger.";
                d.pommelY = d.guardY = -0.12f;
                d.bladeStartY = 0f;
                d.bladeLength = 0.06f;
                d.bladeWidth = 0.05f;
                d.bladeThickness = 0.05f;
                d.gripRadius = 0.02f;
                d.mass = 2.5f;
                d.centerOfMass = new Vector3(0f, 0.04f, 0.08f);
                d.inertiaTensor = new Vector3(0.08f, 0.08f, 0.02f);
                // maxDraw is the nock-to-latch distance: 0.22 - (-0.08) = 0.30.
                d.maxDraw = 0.3f;
                d.projectileMass = 0.06f;
                d.projectileRadius = 0.006f;
                d.projectileLength = 0.35f;
                d.projectileDamageScale = 0.5f;
                // Nock, rest and latch share y 0.05, the height of the prod built in RangedPrefab.
                d.nockLocal = new Vector3(0f, 0.05f, 0.22f);
                d.restLocal = new Vector3(0f, 0.05f, 0.08f);
                d.latchLocal = new Vector3(0f, 0.05f, -0.08f);
            }
            return d;
        }

        /// <summary>
        /// The held launcher: the weapon body every held item has, the limb (or prod) tips at the string's rest, the
        /// string in two segments and the ammunition model.
        /// </summary>
        static GameObject RangedPrefab(string name, SwordDefinition def, GameConfig cfg)
        {
            GameObject go = WeaponPrefab(name, def.kind, def, cfg);
            bool bow = def.kind == ItemKind.Bow;
            // One material serves this launcher's stock, prod, string and ammunition model.
            var material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name + " String" };
            Mesh cube = Resources.GetBuiltinResource<Mesh>("Cube.fbx");
            Mesh cylinder = Resources.GetBuiltinResource<Mesh>("Cylinder.fbx");
            if (!bow)
            {
                // The stock runs from 0.3 behind the latch to the nock. Here back = -0.38, the
                // centre is (-0.38 + 0.22) / 2 = -0.08, and the length is 0.60.
                float back = def.latchLocal.z - 0.3f;
                Part(go, "Stock", cube, material, new Vector3(0f, 0.03f, (back + def.nockLocal.z) * 0.5f),
                    new Vector3(0.05f, 0.04f, def.nockLocal.z - back));
                // The prod is 0.6 wide, so the tips at x ±0.3 below are its ends.
                Part(go, "Prod", cube, material, new Vector3(0f, def.nockLocal.y, def.nockLocal.z), new Vector3(0.6f, 0.03f, 0.03f));
            }

            var ranged = go.AddComponent<RangedWeapon>();
            ranged.item = go.GetComponent<AlsaTo.Net.NetworkSword>();
            // Bow tips are at y ±0.7 in the nock plane, matching the bottom and blade end set in
            // RangedDefinition. Crossbow tips are at x ±0.3.
            Vector3 tip = bow ? new Vector3(0f, 0.7f, def.nockLocal.z) : new Vector3(0.3f, def.nockLocal.y, def.nockLocal.z);
            ranged.limbTop = Node(go.transform, bow ? "Limb Top" : "Prod Left", tip);
            // The second tip mirrors the first: through Y for a bow, through X for a crossbow.
            ranged.limbBottom = Node(go.transform, bow ? "Limb Bottom" : "Prod Right", bow ? new Vector3(0f, -tip.y, tip.z) : new Vector3(-tip.x, tip.y, tip.z));
            ranged.stringA = StringSegment(go.transform, "String A", cylinder, material);
            ranged.stringB = StringSegment(go.transform, "String B", cylinder, material);
            // The ammunition model is an object of its own, not a child of the launcher.
            ranged.ammoVisual = Prefab(bow ? "Arrow Model" : "Bolt Model");
            Shaft(ranged.ammoVisual.transform, def.projectileLength, def.projectileRadius, cylinder, material);
            return go;
        }

        /// <summary>An arrow or bolt the server flies: its network object, the projectile and its shaft.</summary>
        static GameObject ProjectilePrefab(string name, SwordDefinition def, bool bolt)
        {
            GameObject go = Prefab(name);
            go.AddComponent<NetworkObject>();
            var projectile = go.AddComponent<Projectile>();
            projectile.length = def.projectileLength;
            projectile.IsBolt = bolt;
            // Each projectile prefab gets its own material.
            var material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
            Shaft(go.transform, def.projectileLength, def.projectileRadius, Resources.GetBuiltinResource<Mesh>("Cylinder.fbx"), material);
            return go;
        }

        static Transform Node(Transform parent, string name, Vector3 position)
        {
            var node = new GameObject(name) { layer = Layers.Weapon };
            node.transform.SetParent(parent, false);
            node.transform.localPosition = position;
            return node.transform;
        }

        /// <summary>A thin segment of unit length along its +Y (the cylinder mesh is two long), stretched each frame.</summary>
        static Transform StringSegment(Transform parent, string name, Mesh cylinder, Material material)
        {
            Transform segment = Node(parent, name, Vector3.zero);
            // A 2-unit mesh scaled by 0.5 gives 1 m of length. The string is 3 mm thick.
            segment.localScale = new Vector3(0.003f, 0.5f, 0.003f);
            segment.gameObject.AddComponent<MeshFilter>().sharedMesh = cylinder;
            segment.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
            return segment;
        }

        /// <summary>The shaft behind the tip: the pivot is the tip, the shaft runs back along -Z.</summary>
        static void Shaft(Transform parent, float length, float radius, Mesh cylinder, Material material)
        {
            var shaft = new GameObject("Shaft");
            shaft.transform.SetParent(parent, false);
            // The shaft's centre is half a length back, so the shaft ends at the pivot. For a 0.35
            // bolt: z -0.175, y-scale 0.175, diameter 0.012.
            shaft.transform.localPosition = new Vector3(0f, 0f, -length * 0.5f);
            // The quarter turn about X lays the cylinder's Y axis along Z.
            shaft.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            shaft.transform.localScale = new Vector3(radius * 2f, length * 0.5f, radius * 2f);
            shaft.AddComponent<MeshFilter>().sharedMesh = cylinder;
            shaft.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
    }
}
