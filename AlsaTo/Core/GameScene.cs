using AlsaTo.Config;
using AlsaTo.Net;
using UnityEngine;

namespace AlsaTo.Core
{
    /// <summary>
    /// The game's single scene, built in code: the objects the editor scene and its prefabs would hold,
    /// each with the game's components and their fields wired. Prefabs are inactive template objects.
    /// </summary>
    public static partial class GameScene
    {
        /// <summary>The config asset (Resources/AlsaToConfig).</summary>
        public static GameConfig CreateConfig()
        {
            GameConfig cfg = GameConfig.CreateDefault();
            // Named by the same path it is registered under in Program.Main.
            cfg.name = GameConfig.ResourcePath;
            // The rooms and the account backend run on this machine (-connect / -backend point elsewhere).
            cfg.net.serverAddress = "127.0.0.1";
            cfg.net.backendUrl = "http://127.0.0.1:8787";
            // The catalog is part of the config, so it exists before the scene is built.
            BuildCatalog(cfg);
            return cfg;
        }

        static partial void BuildCatalog(GameConfig cfg);

        /// <summary>
        /// Set only by Build. Prefab called before Build would put its template at the scene root,
        /// active.
        /// </summary>
        static Transform s_Prefabs;

        /// <summary>
        /// A new prefab template: an active object under the scene's inactive "Prefabs" holder, so it never runs
        /// itself while its Instantiate clones (made without that parent) are active, as a prefab asset's are.
        /// </summary>
        public static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(s_Prefabs, false);
            return go;
        }

        public static void Build()
        {
            var holder = new GameObject("Prefabs");
            // Deactivated before any template is parented, so no template's components ever start.
            holder.SetActive(false);
            s_Prefabs = holder.transform;

            var camera = new GameObject("Main Camera");
            camera.AddComponent<PostFxPolicy>();

            var arena = new GameObject("Arena");
            // Four spawns 90° apart on a 3 m circle: i=0 at (0,0,3), i=1 at (3,0,0), i=2 at
            // (0,0,-3), i=3 at (-3,0,0).
            for (int i = 0; i < 4; i++)
                Spawn(arena.transform, "Spawn " + i, i, false, new Vector3(Mathf.Sin(i * Mathf.PI * 0.5f) * 3f, 0f, Mathf.Cos(i * Mathf.PI * 0.5f) * 3f));
            // The dummy shares index 0 and is told apart by its dummy flag.
            Spawn(arena.transform, "Dummy Spawn", 0, true, new Vector3(0f, 0f, 5f));

            // Each area adds its part of the scene in its own file (GameScene.<Area>.cs).
            BuildNetwork(arena.transform);
            BuildLobby();
            BuildCapture();
            BuildProps(arena.transform);
            BuildDebug();
            BuildBody(arena.transform);
        }

        static partial void BuildNetwork(Transform arena);
        static partial void BuildLobby();
        static partial void BuildCapture();
        static partial void BuildProps(Transform arena);
        static partial void BuildDebug();
        static partial void BuildBody(Transform arena);

        static void Spawn(Transform parent, string name, int index, bool dummy, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.position = position;
            // Faces the arena centre. A spawn at the centre itself would give a zero look vector.
            go.transform.rotation = Quaternion.LookRotation(-new Vector3(position.x, 0f, position.z));
            var sp = go.AddComponent<SpawnPoint>();
            sp.index = index;
            sp.dummy = dummy;
        }
    }
}
