using AlsaTo.Net;
using AlsaTo.Phys;
using Unity.Netcode;
using UnityEngine;

namespace AlsaTo.Core
{
    public static partial class GameScene
    {
        /// <summary>
        /// The room's loose things: the floor they lie on, and the spawner that sets out two crates
        /// that break into boards and a barrel that does not, clear of the spawn points, each a
        /// network prefab.
        /// </summary>
        static partial void BuildProps(Transform arena)
        {
            // BuildNetwork must have run first. Otherwise manager is null and AddNetworkPrefab
            // throws.
            var manager = Object.FindFirstObjectByType<NetworkManager>();

            GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.name = "Floor";
            floor.transform.SetParent(arena, false);
            // The floor is a 30 m square slab, 1 m thick, centred at y -0.5. Its top is at y 0,
            // where the props rest.
            floor.transform.localPosition = new Vector3(0f, -0.5f, 0f);
            floor.transform.localScale = new Vector3(30f, 1f, 30f);

            // A crate is 0.5 × 0.45 × 0.6 m and 10 kg, and it breaks at 60 N s. The barrel is 30
            // kg.
            GameObject crate = PropPrefab("Crate", PrimitiveType.Cube, new Vector3(0.5f, 0.45f, 0.6f), "a crate", 10f, 60f);
            GameObject barrel = PropPrefab("Barrel", PrimitiveType.Cylinder, new Vector3(0.55f, 0.45f, 0.55f), "a barrel", 30f, 0f);
            manager.AddNetworkPrefab(crate);
            manager.AddNetworkPrefab(barrel);

            var go = new GameObject("PropSpawner");
            go.transform.SetParent(arena, false);
            // Each height is half the prop's height. A crate is 0.45 tall, so 0.225. The cylinder
            // mesh is 2 units tall, so the barrel's 0.45 scale gives 0.9 m, and half of that is
            // 0.45.
            go.AddComponent<PropSpawner>().entries = new[]
            {
                new PropSpawner.Entry { prefab = crate, position = new Vector3(1.8f, 0.225f, 1.8f), yaw = 20f },
                new PropSpawner.Entry { prefab = crate, position = new Vector3(-1.8f, 0.225f, -1.8f), yaw = -35f },
                new PropSpawner.Entry { prefab = barrel, position = new Vector3(-2f, 0.45f, 2f), yaw = 0f },
            };
        }

        /// <summary>
        /// A loose wooden thing of the given shape (a cube or a cylinder), size (m), mass (kg) and
        /// break impulse (N s, 0: it does not break), on the Prop layer. The NetworkProp comes before
        /// the PhysProp so that a throw's hit reaches the server before the break it causes.
        /// </summary>
        static GameObject PropPrefab(string name, PrimitiveType shape, Vector3 size, string title, float mass, float breakImpulse)
        {
            GameObject go = Prefab(name);
            // For the cylinder shape, size.y is half the real height, because the built-in mesh is
            // 2 units tall.
            go.transform.localScale = size;
            go.layer = Layers.Prop;
            bool box = shape == PrimitiveType.Cube;
            go.AddComponent<MeshFilter>().sharedMesh = Resources.GetBuiltinResource<Mesh>(box ? "Cube.fbx" : "Cylinder.fbx");
            go.AddComponent<MeshRenderer>();
            if (box) go.AddComponent<BoxCollider>(); else go.AddComponent<CapsuleCollider>();
            go.AddComponent<NetworkObject>();
            // The body is kinematic, so gravity and contacts leave it in place until isKinematic
            // is cleared.
            go.AddComponent<Rigidbody>().isKinematic = true;
            go.AddComponent<NetworkProp>().title = title;
            var prop = go.AddComponent<PhysProp>();
            prop.material = PhysMat.Wood;
            prop.mass = mass;
            prop.breakImpulse = breakImpulse;
            return go;
        }
    }
}
