using AlsaTo.Body;
using AlsaTo.Net;
using AlsaTo.Player;
using AlsaTo.UI;
using Unity.Netcode;
using UnityEngine;

namespace AlsaTo.Core
{
    public static partial class GameScene
    {
        /// <summary>
        /// The network part of the scene: the NetworkManager and GameNetwork with the room browser and
        /// status answerer, the network prefabs (the fighter, and the weapons GameScene.Weapons makes), the
        /// session that spawns them at the arena's spawn points, the server's combat and rewards, and
        /// the network clock.
        /// </summary>
        static partial void BuildNetwork(Transform arena)
        {
            // One object carries the manager, its transport and the network services. GameNetwork
            // is handed this manager.
            var network = new GameObject("Network");
            var manager = network.AddComponent<NetworkManager>();
            network.AddComponent<UnityTransport>();
            network.AddComponent<GameNetwork>().manager = manager;
            network.AddComponent<ShardMatchmaker>();
            network.AddComponent<ShardStatusServer>();
            network.AddComponent<NetClock>();

            GameObject player = PlayerPrefab();
            // Netcode spawns only registered prefabs, so the fighter is added here before the
            // session is given it.
            manager.AddNetworkPrefab(player);

            var session = new GameObject("GameSession");
            // With false, the session keeps its local position, rotation and scale under the
            // arena.
            session.transform.SetParent(arena, false);
            var gs = session.AddComponent<GameSession>();
            gs.playerPrefab = player;
            // The weapons are built against the same manager and session.
            BuildWeapons(manager, gs);
            session.AddComponent<ServerCombat>();
            session.AddComponent<ServerProgression>();
        }

        /// <summary>
        /// A fighter: the networked player, a scripted source for when it is the dummy, its voice, the
        /// avatar's sixteen bones with the mannequin drawn on them and the capsule that keeps walkers
        /// out of a remote body, and a health bar.
        /// </summary>
        static GameObject PlayerPrefab()
        {
            GameObject go = Prefab("Player");
            go.AddComponent<NetworkObject>();
            var np = go.AddComponent<NetworkPlayer>();
            np.scripted = go.AddComponent<ScriptedPoseSource>();
            go.AddComponent<PlayerVoice>().player = np;

            var avatarGo = new GameObject("Avatar");
            avatarGo.transform.SetParent(go.transform, false);
            var avatar = avatarGo.AddComponent<AvatarView>();
            // There is one bone per Bone value. bones[i] is named after (Bone)i and stands for it,
            // so the array order follows the enum.
            avatar.bones = new Transform[(int)Bone.Count];
            for (int i = 0; i < avatar.bones.Length; i++)
            {
                var bone = new GameObject(((Bone)i).ToString());
                bone.transform.SetParent(avatarGo.transform, false);
                avatar.bones[i] = bone.transform;
            }
            var blocker = new GameObject("BodyBlocker") { layer = Layers.RemoteBody };
            blocker.transform.SetParent(avatarGo.transform, false);
            avatar.bodyBlocker = blocker.AddComponent<CapsuleCollider>();
            // Only the radius is set, at 0.16 m. The capsule's other sizes stay at the collider's
            // defaults.
            avatar.bodyBlocker.radius = 0.16f;
            var mannequin = avatarGo.AddComponent<Mannequin>();
            mannequin.view = avatar;
            mannequin.leather = Placeholder("Leather");
            mannequin.linen = Placeholder("Linen");
            avatar.mannequin = mannequin;
            np.avatar = avatar;

            var barGo = new GameObject("HealthBar");
            barGo.transform.SetParent(go.transform, false);
            // The bar floats 2.1 m above the fighter's root.
            barGo.transform.localPosition = new Vector3(0f, 2.1f, 0f);
            var bar = barGo.AddComponent<HealthBar>();
            GameObject fill = GameObject.CreatePrimitive(PrimitiveType.Cube);
            fill.name = "Fill";
            // CreatePrimitive adds a collider. DestroyImmediate removes it at once, so the bar has
            // nothing to hit or block.
            Object.DestroyImmediate(fill.GetComponent<Collider>());
            fill.transform.SetParent(barGo.transform, false);
            // The fill starts at full width, bar.width. It is 4 cm tall and 5 mm deep.
            fill.transform.localScale = new Vector3(bar.width, 0.04f, 0.005f);
            bar.fill = fill.transform;
            bar.fillRenderer = fill.GetComponent<MeshRenderer>();
            np.healthBar = bar;
            return go;
        }
    }
}
