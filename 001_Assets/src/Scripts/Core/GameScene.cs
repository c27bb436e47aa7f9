using AlsaTo.Config;
using AlsaTo.Net;
using UnityEngine;

namespace AlsaTo.Core
{
    /// <summary>
    /// The game's single scene, built in code: the objects the editor scene and its prefabs would hold,
    /// each with the game's components and their fields wired. Prefabs are inactive template objects.
    /// </summary>
    public static class GameScene
    {
        /// <summary>The config asset (Resources/AlsaToConfig).</summary>
        public static GameConfig CreateConfig()
        {
            GameConfig cfg = GameConfig.CreateDefault();
            cfg.name = GameConfig.ResourcePath;
            return cfg;
        }

        public static void Build()
        {
            var camera = new GameObject("Main Camera");
            camera.AddComponent<PostFxPolicy>();

            var arena = new GameObject("Arena");
            for (int i = 0; i < 4; i++)
                Spawn(arena.transform, "Spawn " + i, i, false, new Vector3(Mathf.Sin(i * Mathf.PI * 0.5f) * 3f, 0f, Mathf.Cos(i * Mathf.PI * 0.5f) * 3f));
            Spawn(arena.transform, "Dummy Spawn", 0, true, new Vector3(0f, 0f, 5f));
        }

        static void Spawn(Transform parent, string name, int index, bool dummy, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.position = position;
            go.transform.rotation = Quaternion.LookRotation(-new Vector3(position.x, 0f, position.z));
            var sp = go.AddComponent<SpawnPoint>();
            sp.index = index;
            sp.dummy = dummy;
        }
    }
}
