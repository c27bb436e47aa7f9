using AlsaTo.Config;
using UnityEngine;

namespace AlsaTo.Core
{
    /// <summary>
    /// The start: what the Unity player does for a build. Registers the config asset, hands the engine
    /// the game's scene and runs the player loop until Application.Quit; its code is the exit code.
    /// Flags are Unity-style: -server, -port, -connect, -backend, -profile, -smoketest …
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Registered before the scene is built, since the build reads GameConfig.Instance.
            Resources.Register(GameConfig.ResourcePath, GameScene.CreateConfig());
            return EngineLoop.Run(GameScene.Build);
        }
    }
}
