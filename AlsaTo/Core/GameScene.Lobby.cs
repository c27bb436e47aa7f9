/*
 * Builds the client's player-facing scene in code: the account service, the XR rig with its head
 * overlays, the walled lobby room at s_LobbyAt with its boards, mirror body and display rack, the
 * room menu tablet, the boot splash and the desktop HUD. Small helpers at the end make every node,
 * quad, card, text, button, slider and keyboard, and the page builders place those parts and hand
 * them to the components that drive them. The only shared state is the lazily made quad mesh. The
 * rig is built before the splash, whose fade hangs off the rig's head camera.
 */
using AlsaTo.Accounts;
using AlsaTo.Body;
using AlsaTo.Net;
using AlsaTo.Phys;
using AlsaTo.Player;
using AlsaTo.UI;
using TMPro;
using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.XR.Interaction.Toolkit.Inputs.Haptics;
using UnityEngine.XR.Interaction.Toolkit.Interactables;
using UnityEngine.XR.Interaction.Toolkit.Interactors;
using UnityEngine.XR.Interaction.Toolkit.Locomotion.Movement;
using UnityEngine.XR.Interaction.Toolkit.Locomotion.Turning;

namespace AlsaTo.Core
{
    public static partial class GameScene
    {
        /// <summary>Where the lobby room stands, well away from the arena.</summary>
        static readonly Vector3 s_LobbyAt = new Vector3(30f, 0f, 0f);

        /// <summary>The weapons the shop sells, by the backend's catalog ids.</summary>
        static readonly string[] s_ShopIds = { "sword", "shield", "axe", "mace", "spear", "bow", "crossbow" };

        /// <summary>
        /// The single quad mesh behind every LobbyQuad: made on first use, then reused by all
        /// boards, cards and head overlays for as long as the static lives.
        /// </summary>
        static Mesh s_BoardQuad;

        /// <summary>
        /// The player's side of the scene: the account service, the XR rig, the lobby room with its start
        /// point, boards and the body that mirrors the player, the room menu by the arena, the splash and the
        /// flat-screen HUD. Everything a headless shard has no use for is ClientOnly.
        /// </summary>
        static partial void BuildLobby()
        {
            new GameObject("AccountService").AddComponent<AccountService>();

            // The rig comes first because BuildSplash needs its head camera to hang the splash
            // fade on.
            LocalPlayerRig rig = BuildRig();
            BuildLobbyRoom();
            BuildRoomMenu();
            BuildSplash(rig.headCamera);
            new GameObject("Desktop HUD").AddComponent<DesktopHud>();
        }

        // ------------------------------------------------------------------ the rig

        /// <summary>
        /// The XR origin: the head camera (the scene's Main Camera, with the death blackout and the vitals
        /// overlay), the two controllers with their direct interactors and haptics, snap turn and stick
        /// movement, the physical hands.
        /// </summary>
        static LocalPlayerRig BuildRig()
        {
            // The rig root and the lobby root both sit at s_LobbyAt, so the player starts inside
            // the lobby room rather than in the arena.
            var root = new GameObject("XR Origin") { layer = Layers.PlayerCapsule };
            root.AddComponent<ClientOnly>();
            root.transform.position = s_LobbyAt;
            var offset = LobbyNode("Camera Offset", root.transform, 0f, 0f, 0f);

            // Reuses a Main Camera already in the scene, else makes one; the tag is what
            // Camera.main looks up.
            GameObject head = GameObject.Find("Main Camera") ?? new GameObject("Main Camera");
            head.tag = "MainCamera";
            head.transform.SetParent(offset, false);
            head.transform.localPosition = new Vector3(0f, 1.7f, 0f);
            // TryGetComponent keeps a camera the found object already has instead of adding a
            // second one.
            var camera = head.TryGetComponent(out Camera found) ? found : head.AddComponent<Camera>();
            // Anything nearer to the eye than 2 cm is clipped.
            camera.nearClipPlane = 0.02f;
            head.AddComponent<UniversalAdditionalCameraData>();
            head.AddComponent<AudioListener>();

            // The three head-locked quads are 0.5 m squares on the Overlay layer, ordered by
            // distance from the eye: vitals at 0.07, death fade at 0.08, splash fade at 0.09. Each
            // starts with its renderer off, as LobbyQuad leaves it.
            var blackout = head.AddComponent<DeathBlackout>();
            blackout.fade = LobbyQuad(head.transform, "Death Fade", 0.08f, 0.5f, Layers.Overlay);
            var overlay = LobbyNode("Overlay Text", head.transform, 0f, 0f, 0.6f);
            // Set before the texts are made, because LobbyText copies its parent's layer; this
            // puts the three blackout lines on the Overlay layer too.
            overlay.gameObject.layer = Layers.Overlay;
            blackout.message = LobbyText(overlay, "Death Line", 0f, 0.03f, 0.02f);
            blackout.countdown = LobbyText(overlay, "Countdown", 0f, -0.04f, 0.015f);
            blackout.toast = LobbyText(overlay, "Toast", 0f, -0.12f, 0.015f);
            var vitals = head.AddComponent<VitalsFx>();
            vitals.overlay = LobbyQuad(head.transform, "Vitals Overlay", 0.07f, 0.5f, Layers.Overlay);

            var origin = root.AddComponent<XROrigin>();
            origin.Camera = camera;
            // A 1.7 m capsule centred at half its height spans from the origin's floor level up to
            // 1.7 m, level with the head camera's starting height.
            var cc = root.AddComponent<CharacterController>();
            cc.height = 1.7f;
            cc.center = new Vector3(0f, 0.85f, 0f);

            // One manager, parented under the rig root, serves both controllers' interactors.
            var manager = new GameObject("XR Interaction Manager").AddComponent<XRInteractionManager>();
            manager.transform.SetParent(root.transform, false);

            var rig = root.AddComponent<LocalPlayerRig>();
            rig.origin = origin;
            rig.headCamera = camera;
            rig.characterController = cc;
            rig.blackout = blackout;
            rig.vitals = vitals;
            // The two controllers differ only in side and in x offset, -0.2 and 0.2; the out
            // parameters fill the rig's interactor, haptics and ghost fields in place.
            rig.leftController = LobbyController(offset, "Left Controller", -0.2f, InteractorHandedness.Left, manager,
                out rig.leftInteractor, out rig.leftHaptics, out rig.leftGhost);
            rig.rightController = LobbyController(offset, "Right Controller", 0.2f, InteractorHandedness.Right, manager,
                out rig.rightInteractor, out rig.rightHaptics, out rig.rightGhost);

            var locomotion = LobbyNode("Locomotion", root.transform, 0f, 0f, 0f).gameObject;
            // Both providers live on one child object and are kept as plain Behaviours in
            // rig.locomotion.
            rig.locomotion = new Behaviour[] { locomotion.AddComponent<SnapTurnProvider>(), locomotion.AddComponent<ContinuousMoveProvider>() };

            // Each reference carries only its XRI action path as a name; LobbyAction sets nothing
            // else on it.
            rig.headTracked = LobbyAction("XRI Head/Is Tracked");
            rig.headTrackingState = LobbyAction("XRI Head/Tracking State");
            rig.leftTracked = LobbyAction("XRI Left/Is Tracked");
            rig.leftTrackingState = LobbyAction("XRI Left/Tracking State");
            rig.rightTracked = LobbyAction("XRI Right/Is Tracked");
            rig.rightTrackingState = LobbyAction("XRI Right/Tracking State");
            rig.leftPrimary = LobbyAction("XRI Left/Primary Button");
            rig.rightPrimary = LobbyAction("XRI Right/Primary Button");
            rig.leftSecondary = LobbyAction("XRI Left/Secondary Button");
            rig.rightSecondary = LobbyAction("XRI Right/Secondary Button");
            rig.menu = LobbyAction("XRI Left/Menu");
            rig.leftStickClick = LobbyAction("XRI Left/Thumbstick Click");
            rig.leftGripValue = LobbyAction("XRI Left/Grip Value");
            rig.leftTriggerValue = LobbyAction("XRI Left/Trigger Value");
            rig.rightGripValue = LobbyAction("XRI Right/Grip Value");
            rig.rightTriggerValue = LobbyAction("XRI Right/Trigger Value");

            // Added last, after every rig field it is given access to has been filled.
            root.AddComponent<PhysHands>().rig = rig;
            return rig;
        }

        static Transform LobbyController(Transform offset, string name, float x, InteractorHandedness side, XRInteractionManager manager,
            out XRDirectInteractor interactor, out HapticImpulsePlayer haptics, out Renderer ghost)
        {
            // Each controller node starts 1.2 m up and 0.3 m ahead inside the camera offset.
            var c = LobbyNode(name, offset, x, 1.2f, 0.3f);
            haptics = c.gameObject.AddComponent<HapticImpulsePlayer>();
            var direct = LobbyNode("Direct Interactor", c, 0f, 0f, 0f);
            // The direct interactor finds interactables through the 8 cm trigger sphere added to
            // this same object, on the Interactor layer.
            direct.gameObject.layer = Layers.Interactor;
            interactor = direct.gameObject.AddComponent<XRDirectInteractor>();
            interactor.handedness = side;
            interactor.interactionManager = manager;
            // Grabbed items attach 5 cm ahead of the interactor.
            interactor.attachTransform = LobbyNode("Attach", direct, 0f, 0f, 0.05f);
            var trigger = direct.gameObject.AddComponent<SphereCollider>();
            trigger.isTrigger = true;
            trigger.radius = 0.08f;
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            g.name = "Ghost";
            // DestroyImmediate removes the sphere's collider at once rather than at frame end, so
            // the 9 cm ghost has no collider to touch the interactor's trigger or the world.
            Object.DestroyImmediate(g.GetComponent<Collider>());
            g.transform.SetParent(c, false);
            g.transform.localScale = Vector3.one * 0.09f;
            ghost = g.GetComponent<MeshRenderer>();
            return c;
        }

        static InputActionReference LobbyAction(string name)
        {
            // InputActionReference is a ScriptableObject, so it is made with CreateInstance rather
            // than new.
            var r = ScriptableObject.CreateInstance<InputActionReference>();
            r.name = name;
            return r;
        }

        // ------------------------------------------------------------------ the lobby room

        /// <summary>
        /// The walled lobby floor with its start point, the onboarding board and the lobby boards in the same
        /// spot (the room shows one or the other), the body that mirrors the player, the character preview and
        /// the weapons on the display wall.
        /// </summary>
        static void BuildLobbyRoom()
        {
            // The lobby root is ClientOnly and shares s_LobbyAt with the rig, so its local
            // coordinates are offsets from the player's starting area.
            var root = new GameObject("Lobby");
            root.AddComponent<ClientOnly>();
            root.transform.position = s_LobbyAt;
            var lobby = root.AddComponent<LobbyRoom>();

            // The floor is 0.2 m thick centred at -0.1, so its top is at y 0. Walls are 0.2 m
            // thick centred at ±5.1, putting their inner faces at ±5.0 on the floor's edges; the
            // north and south walls run 10.4 m to close the corners the 10 m east and west walls
            // leave open. All walls span y 0 to 3.
            LobbyBlock(root.transform, "Floor", new Vector3(0f, -0.1f, 0f), new Vector3(10f, 0.2f, 10f));
            LobbyBlock(root.transform, "Wall North", new Vector3(0f, 1.5f, 5.1f), new Vector3(10.4f, 3f, 0.2f));
            LobbyBlock(root.transform, "Wall South", new Vector3(0f, 1.5f, -5.1f), new Vector3(10.4f, 3f, 0.2f));
            LobbyBlock(root.transform, "Wall East", new Vector3(5.1f, 1.5f, 0f), new Vector3(0.2f, 3f, 10f));
            LobbyBlock(root.transform, "Wall West", new Vector3(-5.1f, 1.5f, 0f), new Vector3(0.2f, 3f, 10f));
            // The start point is 1.2 m south of the room's centre.
            lobby.start = LobbyNode("Start", root.transform, 0f, 0f, -1.2f);

            var preview = LobbyNode("Character Preview", root.transform, 1.4f, 0f, 0.6f).gameObject.AddComponent<CharacterPreview>();
            // Turned 180° about y so the preview faces -z, toward the start point's side of the
            // room.
            preview.transform.rotation = Quaternion.Euler(0f, 180f, 0f);

            // One preview object serves both the onboarding board and the lobby boards.
            lobby.onboarding = BuildOnboarding(root.transform, preview);
            lobby.lobbyBoards = BuildLobbyBoards(root.transform, preview);

            // The mirroring body stands at the room's centre on an avatar of its own.
            var bodyGo = LobbyNode("Lobby Body", root.transform, 0f, 0f, 0f).gameObject;
            bodyGo.AddComponent<LobbyBody>().avatar = LobbyAvatar(bodyGo.transform);

            string[] rack = { "sword", "shield", "axe" };
            for (int i = 0; i < rack.Length; i++)
            {
                GameObject w = GameObject.CreatePrimitive(rack[i] == "shield" ? PrimitiveType.Cylinder : PrimitiveType.Cube);
                w.name = "Display " + rack[i];
                w.layer = Layers.Weapon;
                w.transform.SetParent(root.transform, false);
                w.transform.localPosition = new Vector3(-4.7f, 1.2f, -1f + i * 0.8f);
                w.transform.localScale = rack[i] == "shield" ? new Vector3(0.5f, 0.02f, 0.5f) : new Vector3(0.05f, 0.9f, 0.05f);
                // Kinematic, so the piece hangs in place instead of falling before it is grabbed.
                w.AddComponent<Rigidbody>().isKinematic = true;
                w.AddComponent<DisplayWeapon>().grab = w.AddComponent<XRGrabInteractable>();
            }
        }

        /// <summary>The mannequin the lobby shows in the player's place: an avatar with its sixteen bones.</summary>
        static AvatarView LobbyAvatar(Transform parent)
        {
            var go = LobbyNode("Avatar", parent, 0f, 0f, 0f).gameObject;
            var avatar = go.AddComponent<AvatarView>();
            avatar.bones = new Transform[(int)Bone.Count];
            for (int i = 0; i < avatar.bones.Length; i++)
                avatar.bones[i] = LobbyNode(((Bone)i).ToString(), go.transform, 0f, 0f, 0f);
            // View and mannequin point at each other; unlike the training dummy, this mannequin
            // gets no materials here.
            avatar.mannequin = go.AddComponent<Mannequin>();
            avatar.mannequin.view = avatar;
            return avatar;
        }

        /// <summary>
        /// The board of a signed-out player: the welcome page (status, "Set up fighter", a retry when the
        /// account server is away) and the setup page (name pickers, snap turn, body, "Create account"), with a
        /// keyboard for a name of one's own.
        /// </summary>
        static GameObject BuildOnboarding(Transform lobby, CharacterPreview preview)
        {
            // The board hangs 1.35 m up; its backing sits 1 cm behind the content, away from the
            // viewer on the -z side.
            var board = LobbyNode("Onboarding", lobby, 0f, 1.35f, 0f);
            LobbyCard(board, "Backing", 0f, 0f, 0.9f, 0.7f, 0.01f);
            var panel = board.gameObject.AddComponent<OnboardingPanel>();
            panel.preview = preview;

            // The welcome and setup pages both sit at the board's origin and overlap; the panel is
            // handed each page's GameObject.
            var welcome = LobbyNode("Welcome", board, 0f, 0f, 0f);
            panel.welcomePage = welcome.gameObject;
            panel.status = LobbyText(welcome, "Status", 0f, 0.15f);
            panel.continueButton = LobbyButton(welcome, "Set Up", 0f, -0.05f, 0.24f, ButtonLook.Primary);
            panel.retryButton = LobbyButton(welcome, "Retry", 0f, -0.15f, 0.24f);

            var setup = LobbyNode("Setup", board, 0f, 0f, 0f);
            panel.setupPage = setup.gameObject;
            panel.nameText = LobbyText(setup, "Name", 0f, 0.27f);
            // The name pickers come in pairs: adjective arrows at x -0.3 and -0.22, noun arrows at
            // 0.22 and 0.3, each 6 cm wide, so the 8 cm step leaves 2 cm between them.
            panel.prevAdjective = LobbyButton(setup, "Adjective <", -0.3f, 0.19f, 0.06f);
            panel.nextAdjective = LobbyButton(setup, "Adjective >", -0.22f, 0.19f, 0.06f);
            panel.prevNoun = LobbyButton(setup, "Noun <", 0.22f, 0.19f, 0.06f);
            panel.nextNoun = LobbyButton(setup, "Noun >", 0.3f, 0.19f, 0.06f);
            panel.randomName = LobbyButton(setup, "Random Name", -0.09f, 0.19f, 0.16f);
            panel.typeName = LobbyButton(setup, "Type Name", 0.09f, 0.19f, 0.16f);
            panel.turnText = LobbyText(setup, "Turn", -0.1f, 0.08f);
            panel.turnButton = LobbyButton(setup, "Turn", 0.3f, 0.08f, 0.12f);
            panel.bodyText = LobbyText(setup, "Body", -0.1f, -0.02f);
            panel.bodyButton = LobbyButton(setup, "Body", 0.3f, -0.02f, 0.12f);
            panel.createButton = LobbyButton(setup, "Create", 0f, -0.2f, 0.26f, ButtonLook.Primary);

            // The keyboard hangs from the whole board, not from either page.
            panel.keyboard = LobbyKeyboard(board);
            return board.gameObject;
        }

        /// <summary>
        /// The signed-in player's boards: one tabbed board (profile, rooms, shop, settings) under the account
        /// header, which the menu button brings up in front of the player while in the lobby.
        /// </summary>
        static GameObject BuildLobbyBoards(Transform lobby, CharacterPreview preview)
        {
            var boards = LobbyNode("Lobby Boards", lobby, 0f, 0f, 0f);
            var menu = LobbyNode("Lobby Menu", boards, 0f, 1.35f, 0f);
            // Flagged true as the lobby board, where the room menu's summon is flagged false.
            menu.gameObject.AddComponent<MenuSummon>().lobbyBoard = true;
            LobbyCard(menu, "Backing", 0f, 0f, 0.9f, 0.8f, 0.01f);
            menu.gameObject.AddComponent<MenuHeader>().text = LobbyText(menu, "Header", 0f, 0.37f);

            var tabs = menu.gameObject.AddComponent<UiTabs>();
            string[] names = { "Profile", "Rooms", "Shop", "Settings" };
            tabs.buttons = new TouchButton[names.Length];
            tabs.pages = new GameObject[names.Length];
            // Tab buttons step 0.2 m from x -0.3 to 0.3 at 0.18 m wide, leaving 2 cm gaps. Button
            // i and page i share an index, and the page builders below take pages 0 to 3 in the
            // order of names, so reordering names means reordering those calls too.
            for (int i = 0; i < names.Length; i++)
            {
                tabs.buttons[i] = LobbyButton(menu, names[i] + " Tab", -0.3f + i * 0.2f, 0.3f, 0.18f, ButtonLook.Tab);
                tabs.buttons[i].SetLabel(names[i]);
                tabs.pages[i] = LobbyNode(names[i], menu, 0f, 0f, 0f).gameObject;
            }
            BuildProfilePage(tabs.pages[0].transform, preview);
            BuildRoomsPage(tabs.pages[1].transform);
            BuildShopPage(tabs.pages[2].transform);
            BuildSettingsPage(tabs.pages[3].transform);
            return boards.gameObject;
        }

        static void BuildProfilePage(Transform page, CharacterPreview preview)
        {
            var profile = page.gameObject.AddComponent<ProfileBoard>();
            profile.preview = preview;
            var record = LobbyNode("Record", page, 0f, 0f, 0f);
            profile.record = record.gameObject;
            profile.title = LobbyText(record, "Title", 0f, 0.22f, 0.04f);
            profile.coins = LobbyText(record, "Coins", -0.25f, 0.12f, 0.04f);
            profile.kills = LobbyText(record, "Kills", 0f, 0.12f, 0.04f);
            profile.deaths = LobbyText(record, "Deaths", 0.25f, 0.12f, 0.04f);
            profile.details = LobbyText(record, "Details", 0f, 0f);
            profile.message = LobbyText(record, "Message", 0f, -0.12f);
            profile.renameButton = LobbyButton(record, "Rename", -0.25f, -0.25f, 0.2f);
            profile.bodyButton = LobbyButton(record, "Body", 0f, -0.25f, 0.2f);
            profile.refreshButton = LobbyButton(record, "Refresh", 0.25f, -0.25f, 0.2f);
            // The profile page gets its own keyboard, separate from the onboarding board's.
            profile.keyboard = LobbyKeyboard(page);
        }

        static void BuildRoomsPage(Transform page)
        {
            var rooms = page.gameObject.AddComponent<RoomBoard>();
            // Four fixed rows, named Room 1 to Room 4, stepping 8 cm down from y 0.2 to -0.04; the
            // buttons and status below them sit at -0.17 and -0.27.
            rooms.rows = new RoomBoard.Row[4];
            for (int i = 0; i < rooms.rows.Length; i++)
            {
                var row = LobbyNode("Room " + (i + 1), page, 0f, 0.2f - i * 0.08f, 0f);
                rooms.rows[i] = new RoomBoard.Row
                {
                    label = LobbyText(row, "Label", -0.28f, 0f),
                    players = LobbyText(row, "Players", -0.02f, 0f),
                    ping = LobbyText(row, "Ping", 0.16f, 0f),
                    join = LobbyButton(row, "Join", 0.32f, 0f, 0.12f),
                };
            }
            rooms.quickJoin = LobbyButton(page, "Quick Join", -0.15f, -0.17f, 0.24f, ButtonLook.Primary);
            rooms.refresh = LobbyButton(page, "Refresh", 0.15f, -0.17f, 0.24f);
            rooms.status = LobbyText(page, "Status", 0f, -0.27f);
        }

        static void BuildShopPage(Transform page)
        {
            var shop = page.gameObject.AddComponent<ShopBoard>();
            // One row per shop id, in s_ShopIds order, stepping 6.5 cm down from y 0.22; the
            // seventh lands at -0.17, and an eighth id would put a row at -0.235, just above the
            // loadout text at -0.27.
            shop.rows = new ShopBoard.Row[s_ShopIds.Length];
            for (int i = 0; i < s_ShopIds.Length; i++)
            {
                var row = LobbyNode("Shop " + s_ShopIds[i], page, 0f, 0.22f - i * 0.065f, 0f);
                shop.rows[i] = new ShopBoard.Row
                {
                    weaponId = s_ShopIds[i],
                    label = LobbyText(row, "Label", -0.33f, 0f),
                    price = LobbyText(row, "Price", -0.13f, 0f),
                    buy = LobbyButton(row, "Buy", 0.06f, 0f, 0.1f),
                    equipPrimary = LobbyButton(row, "Primary", 0.18f, 0f, 0.12f),
                    equipSecondary = LobbyButton(row, "Secondary", 0.33f, 0f, 0.14f),
                };
            }
            shop.loadout = LobbyText(page, "Loadout", 0f, -0.27f);
        }

        static void BuildSettingsPage(Transform page)
        {
            var settings = page.gameObject.AddComponent<SettingsPanel>();
            settings.turnText = LobbyText(page, "Turn", -0.1f, 0.22f);
            settings.turnButton = LobbyButton(page, "Turn", 0.32f, 0.22f, 0.12f);
            settings.micButton = LobbyButton(page, "Mic", 0.32f, 0.13f, 0.12f);
            settings.sensitivity = LobbySlider(page, "Sensitivity", -0.1f, 0.06f);
            // The mic meter: a 4 mm-wide level card and a slightly taller threshold card 1 mm in
            // front of it; the level is kept as a UiPanel, the threshold only as its Transform.
            var meter = LobbyNode("Mic Meter", page, -0.1f, 0.005f, 0f);
            settings.micLevel = LobbyCard(meter, "Level", 0f, 0f, 0.004f, 0.02f, 0f);
            settings.micThreshold = LobbyCard(meter, "Threshold", 0f, 0f, 0.004f, 0.03f, -0.001f).transform;
            settings.voiceVolume = LobbySlider(page, "Voice Volume", -0.1f, -0.06f);
            settings.goreButton = LobbyButton(page, "Gore", 0.32f, -0.13f, 0.12f);
            settings.cameraButton = LobbyButton(page, "Camera", 0.32f, -0.21f, 0.12f);
            settings.cameraText = LobbyText(page, "Camera", -0.1f, -0.21f);
            settings.hint = LobbyText(page, "Hint", 0f, -0.3f, 0.018f);
        }

        // ------------------------------------------------------------------ the room menu

        /// <summary>
        /// The tablet by the arena that the menu button brings up while in a room: the account header, the
        /// room's status with leave, debug, gore, mic and camera, the voice volume, and everyone else in the room
        /// with mute and report.
        /// </summary>
        static void BuildRoomMenu()
        {
            // The room menu stands in world space at (0, 1.1, -6), under neither the arena nor the
            // lobby, and is ClientOnly.
            var menu = new GameObject("Room Menu");
            menu.AddComponent<ClientOnly>();
            menu.transform.SetPositionAndRotation(new Vector3(0f, 1.1f, -6f), Quaternion.identity);
            menu.AddComponent<MenuSummon>().lobbyBoard = false;
            Transform t = menu.transform;
            LobbyCard(t, "Backing", 0f, 0f, 0.9f, 0.8f, 0.01f);
            menu.AddComponent<MenuHeader>().text = LobbyText(t, "Header", 0f, 0.37f);

            var room = menu.AddComponent<LobbyPanel>();
            room.status = LobbyText(t, "Status", 0f, 0.3f);
            room.leaveButton = LobbyButton(t, "Leave", -0.32f, 0.22f, 0.14f, ButtonLook.Caution);
            room.debugButton = LobbyButton(t, "Debug", -0.16f, 0.22f, 0.14f);
            room.goreButton = LobbyButton(t, "Gore", 0f, 0.22f, 0.14f);
            room.micButton = LobbyButton(t, "Mic", 0.16f, 0.22f, 0.14f);
            room.cameraButton = LobbyButton(t, "Camera", 0.32f, 0.22f, 0.14f);
            room.voiceVolume = LobbySlider(t, "Voice Volume", -0.1f, 0.13f);

            var players = menu.AddComponent<RoomPlayersPanel>();
            // Seven fixed player rows stepping 5.5 cm down from y 0.05 to -0.28; the Empty text
            // sits below them at -0.35.
            players.rows = new RoomPlayersPanel.Row[7];
            for (int i = 0; i < players.rows.Length; i++)
            {
                var row = LobbyNode("Player " + (i + 1), t, 0f, 0.05f - i * 0.055f, 0f);
                players.rows[i] = new RoomPlayersPanel.Row
                {
                    root = row.gameObject,
                    name = LobbyText(row, "Name", -0.2f, 0f),
                    talking = LobbyCard(row, "Talking", 0.06f, 0f, 0.02f, 0.02f, 0f),
                    mute = LobbyButton(row, "Mute", 0.18f, 0f, 0.12f),
                    report = LobbyButton(row, "Report", 0.33f, 0f, 0.12f, ButtonLook.Caution),
                };
            }
            players.empty = LobbyText(t, "Empty", 0f, -0.35f);
        }

        // ------------------------------------------------------------------ the splash

        /// <summary>
        /// The opening: the letters of the name and the fish on the splash layer, ahead of the head, and a
        /// head-locked black quad for the fade into the lobby.
        /// </summary>
        static void BuildSplash(Camera head)
        {
            // The splash object sits at the world origin with its logo on the Overlay layer; only
            // its fade quad is tied to the head.
            var go = new GameObject("Boot Splash");
            var splash = go.AddComponent<BootSplash>();
            splash.headCamera = head;
            var logo = LobbyNode("Logo", go.transform, 0f, 0f, 0f);
            logo.gameObject.layer = Layers.Overlay;
            splash.logo = logo;

            const string word = "PellaLix";
            splash.letters = new Renderer[word.Length];
            splash.letterHeights = new float[word.Length];
            for (int i = 0; i < word.Length; i++)
            {
                // Letters step 0.24 m and centre on the logo: with eight letters the first is at
                // (0 - 3.5) × 0.24 = -0.84 and the last at 0.84. Upper-case letters and 'l' stand
                // 0.3 m tall, the rest 0.2 m, and each is raised by half its height so every
                // bottom rests on y 0.
                float x = (i - (word.Length - 1) * 0.5f) * 0.24f;
                float h = char.IsUpper(word[i]) || word[i] == 'l' ? 0.3f : 0.2f;
                GameObject letter = GameObject.CreatePrimitive(PrimitiveType.Cube);
                letter.name = word[i].ToString();
                Object.DestroyImmediate(letter.GetComponent<Collider>());
                letter.layer = Layers.Overlay;
                letter.transform.SetParent(logo, false);
                letter.transform.localPosition = new Vector3(x, h * 0.5f, 0f);
                letter.transform.localScale = new Vector3(0.16f, h, 0.03f);
                splash.letters[i] = letter.GetComponent<MeshRenderer>();
                splash.letterHeights[i] = h;
            }
            // Reads split from BootSplash's own value. Since 0.12 is half of 0.24, the range runs
            // from 0.1 left of the centre of letter number split to 0.1 right of the last letter's
            // centre, i.e. to 0.94.
            splash.fishLettersX = new Vector2((splash.split - (word.Length - 1) * 0.5f) * 0.24f - 0.1f, (word.Length - 1) * 0.12f + 0.1f);

            GameObject fish = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            fish.name = "Fish";
            Object.DestroyImmediate(fish.GetComponent<Collider>());
            fish.layer = Layers.Overlay;
            fish.transform.SetParent(logo, false);
            // The fish is centred at y 0.15, halfway up the tall letters, and stretched to 1.05 m
            // wide.
            fish.transform.localPosition = new Vector3(0f, 0.15f, 0f);
            fish.transform.localScale = new Vector3(1.05f, 0.35f, 0.1f);
            splash.fish = fish.GetComponent<MeshRenderer>();
            splash.status = LobbyText(logo, "Status", 0f, -0.2f, 0.06f);
            splash.fade = LobbyQuad(head.transform, "Splash Fade", 0.09f, 0.5f, Layers.Overlay);
        }

        // ------------------------------------------------------------------ parts

        static Transform LobbyNode(string name, Transform parent, float x, float y, float z)
        {
            // SetParent with worldPositionStays false, so x, y and z are offsets in the parent's
            // space; every helper below builds on this.
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(x, y, z);
            return go.transform;
        }

        /// <summary>A solid block of the room (floor or wall).</summary>
        static void LobbyBlock(Transform parent, string name, Vector3 position, Vector3 size)
        {
            // CreatePrimitive keeps the cube's BoxCollider, which makes floor and walls solid for
            // the character controller.
            GameObject b = GameObject.CreatePrimitive(PrimitiveType.Cube);
            b.name = name;
            b.transform.SetParent(parent, false);
            b.transform.localPosition = position;
            b.transform.localScale = size;
        }

        /// <summary>A flat quad facing the viewer (toward -z), as boards and head-locked overlays use.</summary>
        static MeshRenderer LobbyQuad(Transform parent, string name, float z, float size, int layer)
        {
            // Vertices lie in the xy plane; triangles 0-2-1 and 0-3-2 wind clockwise as seen from
            // -z, which Unity renders as the front, so the quad shows toward a viewer on that
            // side.
            if (s_BoardQuad == null)
            {
                s_BoardQuad = new Mesh { name = "Quad" };
                s_BoardQuad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) };
                s_BoardQuad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
                s_BoardQuad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
                s_BoardQuad.RecalculateNormals();
                s_BoardQuad.RecalculateBounds();
            }
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, 0f, z);
            // x and y take the size; z stays 1 since the quad is flat.
            go.transform.localScale = new Vector3(size, size, 1f);
            go.AddComponent<MeshFilter>().sharedMesh = s_BoardQuad;
            var r = go.AddComponent<MeshRenderer>();
            // Returned hidden: LobbyCard switches it on, while the head overlays stay off until
            // their own components show them.
            r.enabled = false;
            return r;
        }

        /// <summary>A rounded card of a board (UiPanel on a quad), a little behind its content.</summary>
        static UiPanel LobbyCard(Transform parent, string name, float x, float y, float w, float h, float z)
        {
            // Made at unit size, so the card's measurements live in UiPanel.size; LobbyQuad placed
            // it only along z, so x and y are set here.
            MeshRenderer r = LobbyQuad(parent, name, z, 1f, Layers.UI);
            r.enabled = true;
            r.transform.localPosition = new Vector3(x, y, z);
            var panel = r.gameObject.AddComponent<UiPanel>();
            panel.size = new Vector2(w, h);
            panel.pad = 0.004f;
            return panel;
        }

        static WorldText LobbyText(Transform parent, string name, float x, float y, float lineHeight = 0.025f)
        {
            // Inherits the parent's layer, so text under an Overlay node is Overlay too. The 2 mm
            // step toward -z puts it in front of its parent's plane, and billboard off keeps it
            // flat on the board.
            var go = new GameObject(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(x, y, -0.002f);
            go.AddComponent<TextMeshPro>();
            var text = go.AddComponent<WorldText>();
            text.lineHeight = lineHeight;
            text.billboard = false;
            return text;
        }

        /// <summary>A touch button: its box, and the card and label that sink in when it is pressed.</summary>
        static TouchButton LobbyButton(Transform parent, string name, float x, float y, float width, ButtonLook look = default)
        {
            // The button's box is width × 5 cm × 8 cm on the UI layer; its card is 4.5 cm tall, a
            // little inside the box. With no look argument it gets default(ButtonLook), the enum's
            // zero value.
            var go = LobbyNode(name, parent, x, y, 0f).gameObject;
            go.layer = Layers.UI;
            var button = go.AddComponent<TouchButton>();
            button.size = new Vector3(width, 0.05f, 0.08f);
            button.look = look;
            var visual = LobbyNode("Visual", go.transform, 0f, 0f, 0f);
            button.visual = visual;
            button.panel = LobbyCard(visual, "Card", 0f, 0f, width, 0.045f, 0f);
            button.label = LobbyText(visual, "Label", 0f, 0f, 0.02f);
            return button;
        }

        /// <summary>A slider: the track, its fill from the left, the knob and the value beside it.</summary>
        static UiSlider LobbySlider(Transform parent, string name, float x, float y)
        {
            var go = LobbyNode(name, parent, x, y, 0f).gameObject;
            var slider = go.AddComponent<UiSlider>();
            // Track and fill take the slider's own width value, read before anything is set here;
            // the fill lies 1 mm in front of the track, and the value text sits 0.1 m past the
            // track's right end.
            slider.track = LobbyCard(go.transform, "Track", 0f, 0f, slider.width, 0.012f, 0f);
            slider.fillBar = LobbyCard(go.transform, "Fill", 0f, 0f, slider.width, 0.012f, -0.001f);
            GameObject knob = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            knob.name = "Knob";
            Object.DestroyImmediate(knob.GetComponent<Collider>());
            knob.transform.SetParent(go.transform, false);
            knob.transform.localScale = Vector3.one * 0.03f;
            slider.knob = knob.transform;
            slider.valueText = LobbyText(go.transform, "Value", slider.width * 0.5f + 0.1f, 0f, 0.02f);
            return slider;
        }

        /// <summary>A name keyboard: letters and digits, shift, space, backspace, done and cancel; put away until opened.</summary>
        static NameKeyboard LobbyKeyboard(Transform parent)
        {
            var go = LobbyNode("Keyboard", parent, 0f, 0f, -0.005f).gameObject;
            var keyboard = go.AddComponent<NameKeyboard>();
            // 36 keys in one string; starts marks the row bounds, giving rows of 10 digits and 10,
            // 9 and 7 letters. A key's index in keys equals its index in the string, and its value
            // is the lower-case character.
            const string rows = "1234567890qwertyuiopasdfghjklzxcvbnm";
            int[] starts = { 0, 10, 20, 29, 36 };
            keyboard.keys = new NameKeyboard.Key[rows.Length];
            for (int r = 0; r < 4; r++)
            {
                for (int i = starts[r]; i < starts[r + 1]; i++)
                {
                    // Centres each row: in the last row i runs from 29 to 35, so x runs from (0 -
                    // 3) × 0.065 = -0.195 to 0.195. Rows sit at y 0.12, 0.055, -0.01 and -0.075.
                    float x = (i - starts[r] - (starts[r + 1] - starts[r] - 1) * 0.5f) * 0.065f;
                    var key = LobbyButton(go.transform, "Key " + rows[i], x, 0.12f - r * 0.065f, 0.06f);
                    // Only the character keys are marked frontOnly; the function keys below are
                    // not.
                    key.frontOnly = true;
                    keyboard.keys[i] = new NameKeyboard.Key { button = key, value = rows[i].ToString() };
                }
            }
            keyboard.shift = LobbyButton(go.transform, "Shift", -0.3f, -0.14f, 0.12f);
            keyboard.space = LobbyButton(go.transform, "Space", -0.07f, -0.14f, 0.3f);
            keyboard.backspace = LobbyButton(go.transform, "Backspace", 0.2f, -0.14f, 0.12f);
            keyboard.cancel = LobbyButton(go.transform, "Cancel", -0.15f, -0.22f, 0.18f);
            keyboard.done = LobbyButton(go.transform, "Done", 0.15f, -0.22f, 0.18f, ButtonLook.Primary);
            // Function keys are labelled with their object names; character keys get no label
            // here.
            foreach (TouchButton key in new[] { keyboard.shift, keyboard.space, keyboard.backspace, keyboard.cancel, keyboard.done })
                key.SetLabel(key.name);
            keyboard.display = LobbyText(go.transform, "Display", 0f, 0.27f, 0.04f);
            keyboard.note = LobbyText(go.transform, "Note", 0f, 0.2f, 0.018f);
            // Built inactive, so the keyboard stays put away until something activates it.
            go.SetActive(false);
            return keyboard;
        }
    }
}
