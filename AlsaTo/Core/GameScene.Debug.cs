using AlsaTo.Debugging;
using AlsaTo.Player;
using AlsaTo.UI;
using TMPro;
using UnityEngine;

namespace AlsaTo.Core
{
    public static partial class GameScene
    {
        /// <summary>
        /// The debug tools: the line drawer with its (blank) vertex-colour material, and the combat debug
        /// view with its hit label, switched by the rig's debug toggle (F1, or holding B/Y) as well as by
        /// the lobby panel's button. -shot makes its own camera (DebugShot).
        /// </summary>
        static partial void BuildDebug()
        {
            var debug = new GameObject("Debug");
            debug.AddComponent<DebugLines>().material = new Material(Shader.Find("Hidden/Internal-Colored")) { name = "DebugLines" };
            debug.AddComponent<CombatDebugView>().labelPrefab = HitLabel();

            // This only finds a rig that already exists when it runs. Without one, the lobby
            // panel's button is the only switch left.
            LocalPlayerRig rig = Object.FindAnyObjectByType<LocalPlayerRig>();
            // A static method group, so nothing here unsubscribes it when the rig goes away.
            if (rig != null) rig.DebugToggled += CombatDebugView.Toggle;
        }

        /// <summary>The world-space text a hit's report is written on.</summary>
        static WorldText HitLabel()
        {
            GameObject go = Prefab("HitLabel");
            // TextMeshPro goes on before WorldText, in the same order LobbyText uses.
            go.AddComponent<TextMeshPro>();
            return go.AddComponent<WorldText>();
        }
    }
}
