using AlsaTo.Config;
using AlsaTo.Net;
using UnityEngine;
using UnityEngine.Rendering;

namespace AlsaTo.Core
{
    /// <summary>
    /// Process-level setup. Runs before any scene is loaded.
    /// </summary>
    public static class AppBootstrap
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Init()
        {
            var cfg = GameConfig.Instance;

            // Floored at 30 Hz so a zero or negative rate cannot divide by zero; a rate of 20
            // still steps at 1/30 ≈ 0.033 s.
            Time.fixedDeltaTime = 1f / Mathf.Max(30, cfg.physicsRate);
            // Caps physics catch-up to 0.1 s per frame after a stall.
            Time.maximumDeltaTime = 0.1f;

            Layers.ApplyCollisionMatrix();

            Physics.defaultSolverIterations = Mathf.Max(Physics.defaultSolverIterations, 8);

            // Dedicated server must not burn a core waiting on vsync.
            Application.runInBackground = true;
            if (Application.isBatchMode || AlsaTo.Net.DedicatedServer.Active)
            {
                Application.targetFrameRate = cfg.physicsRate;
                QualitySettings.vSyncCount = 0;
            }
        }
    }
}
