/*
 * Drives the lobby the way a player does. Each test boots the game scene inside the test process
 * through the nested Game wrapper, which caches the flags where CommandLine keeps them and
 * captures console output. The test then presses the boards' touch buttons and pumps frames until
 * account, matchmaking or network state reaches what it awaits. xUnit starts one LobbyBackend
 * process for the whole class, so every test signs in with a fresh profile. The room test adds a
 * shard and a second player as processes. Post and SignUp call the backend directly with the shard
 * key to stage kills and accounts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using AlsaTo.Accounts;
using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Debugging;
using AlsaTo.Feedback;
using AlsaTo.Net;
using AlsaTo.Player;
using AlsaTo.UI;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit.Locomotion.Turning;
using Xunit;

namespace AlsaTo.Tests
{
    /// <summary>The account backend stand-in, one for the lobby tests, with a shard key to sign tickets.</summary>
    public sealed class LobbyBackend : IDisposable
    {
        /// <summary>
        /// The same key goes to the backend, to the shard process in the room test, and into Post's
        /// X-Server-Key header.
        /// </summary>
        public const string Key = "lobby-test-key";
        readonly GameProcess m_Process;
        /// <summary>
        /// The backend's data file lives in the temp folder, is unique per fixture and is deleted
        /// in Dispose.
        /// </summary>
        readonly string m_Data = Path.Combine(Path.GetTempPath(), "alsato-lobby-" + Guid.NewGuid().ToString("N") + ".json");

        public LobbyBackend()
        {
            int port = GameProcess.FreePort();
            Url = "http://127.0.0.1:" + port;
            m_Process = new GameProcess($"--port {port} --data {m_Data} --serverKey {Key}", "AlsaTo.Backend.dll");
            // WaitFor returns null if the line has not appeared within 30 seconds or the process
            // exits, so a backend that fails to start fails the fixture here.
            Assert.NotNull(m_Process.WaitFor("[Backend] listening on " + Url));
        }

        public string Url { get; }

        public void Dispose()
        {
            m_Process.Dispose();
            File.Delete(m_Data);
        }
    }

    /// <summary>
    /// xUnit builds one LobbyBackend for all tests in this class and disposes it after them, so
    /// accounts made by one test remain on the backend for the next.
    /// </summary>
    public class LobbyTests : IClassFixture<LobbyBackend>
    {
        readonly LobbyBackend m_Backend;

        public LobbyTests(LobbyBackend backend) { m_Backend = backend; }

        /// <summary>
        /// The game's scene booted in this process with the given flags (set where CommandLine caches them),
        /// its log captured, frames pumped on demand.
        /// </summary>
        sealed class Game : IDisposable
        {
            static readonly FieldInfo s_Args = typeof(CommandLine).GetField("s_Args", BindingFlags.NonPublic | BindingFlags.Static);
            /// <summary>
            /// Field initializers run before the constructor body, so this value and the console
            /// writers below are captured before the constructor replaces them; Dispose puts all
            /// three back.
            /// </summary>
            readonly object m_SavedArgs = s_Args.GetValue(null);
            readonly TextWriter m_Out = Console.Out, m_Err = Console.Error;
            readonly StringWriter m_Log = new StringWriter(), m_Errors = new StringWriter();

            public Game(params string[] flags)
            {
                // The cached array starts with "game", followed by the flags; for example, new
                // Game("-nosplash") caches { "game", "-nosplash" }.
                s_Args.SetValue(null, new[] { "game" }.Concat(flags).ToArray());
                // The Synchronized wrappers make writes to the captures thread-safe.
                Console.SetOut(TextWriter.Synchronized(m_Log));
                Console.SetError(TextWriter.Synchronized(m_Errors));
                // A fresh config is installed before each boot, replacing any instance an earlier
                // Game set.
                GameConfig.SetInstance(GameScene.CreateConfig());
                EngineLoop.Boot(GameScene.Build);
            }

            public string Log => m_Log.ToString();
            public string Errors => m_Errors.ToString();

            /// <summary>
            /// Runs frames of 1/60 s, testing until after each one and sleeping 2 ms between them.
            /// It returns true as soon as the condition holds and false when the limit passes; the
            /// limit counts real seconds, not frames.
            /// </summary>
            public bool Pump(Func<bool> until, double seconds = 20)
            {
                var clock = Stopwatch.StartNew();
                while (clock.Elapsed.TotalSeconds < seconds)
                {
                    EngineLoop.Frame(1f / 60f);
                    if (until())
                        return true;
                    Thread.Sleep(2);
                }
                return false;
            }

            /// <summary>
            /// The lambda captures the counter and checks it after each frame. So n = 20 runs
            /// exactly 20 frames, and n of 0 or less still runs one; fewer run if 20 seconds pass
            /// first.
            /// </summary>
            public void Frames(int n) => Pump(() => --n <= 0);

            public void Dispose()
            {
                // Leaves any session and resets the engine while the capture is still in place,
                // and only then restores the console and the cached arguments.
                GameNetwork.Instance?.Leave();
                EngineLoop.Reset();
                Console.SetOut(m_Out);
                Console.SetError(m_Err);
                s_Args.SetValue(null, m_SavedArgs);
            }
        }

        /// <summary>
        /// Includes inactive objects, so boards on hidden tab pages are still found.
        /// </summary>
        static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindAnyObjectByType<T>(FindObjectsInactive.Include);

        static AccountService Accounts => AccountService.Instance;

        static bool InLobbyRoom()
        {
            var rig = LocalPlayerRig.Instance;
            // Both the lobby flag and the head camera's position must agree; the lobby state alone
            // is not enough if the rig stands outside the room.
            return LobbyRoom.InLobby && LobbyRoom.Instance.Contains(rig.headCamera.transform.position);
        }

        /// <summary>Presses a button, then lets the boards refresh what they show.</summary>
        static void Press(Game game, TouchButton button)
        {
            button.Press();
            // Twenty frames let the boards redraw before the caller reads their labels or states.
            game.Frames(20);
        }

        /// <summary>A new device signed in and set up with a fighter, in the lobby.</summary>
        Game ReadyPlayer(string name, params string[] more)
        {
            // A fresh profile is a new device to the backend, so sign-in is expected to end in
            // NeedsOnboarding. The -nosplash flag skips the splash, and more lets a test add
            // flags.
            var game = new Game(new[] { "-backend", m_Backend.Url, "-profile", "lobby-" + Guid.NewGuid().ToString("N"), "-nosplash" }.Concat(more).ToArray());
            try
            {
                // Busy must also be false, so the next step does not start while a request is
                // pending; if the wait fails, the account message is reported.
                Assert.True(game.Pump(() => Accounts.Current == AccountService.State.NeedsOnboarding && !Accounts.Busy), Accounts.Message);
                // Onboards with turn style snap45 and body male, which later tests take as their
                // starting point.
                Accounts.CompleteOnboarding(name, "snap45", "male");
                Assert.True(game.Pump(() => Accounts.Current == AccountService.State.Ready && !Accounts.Busy), Accounts.Message);
                game.Frames(20);
                return game;
            }
            catch
            {
                // A failed setup disposes the game before rethrowing, so the console, the cached
                // arguments and the engine are restored for the next test.
                game.Dispose();
                throw;
            }
        }

        static void Tab(Game game, string page)
        {
            UiTabs tabs = Find<UiTabs>();
            // FindIndex gives -1 for an unknown page name, and indexing buttons with -1 throws.
            int i = Array.FindIndex(tabs.pages, p => p.name == page);
            Press(game, tabs.buttons[i]);
            Assert.True(tabs.pages[i].activeInHierarchy);
            Assert.Equal(page, tabs.buttons[i].label.Text);
        }

        // A new device signs in while the splash plays, is set up on the onboarding board (name, turn and body
        // pickers, "Create account") and is Ready in the lobby, with the lobby boards in place of the setup and
        // the lobby body on the player; started again on the same device, it is a returning player.
        [Fact]
        public void ANewDeviceIsSetUpOnTheOnboardingBoardAndComesBackAsItself()
        {
            // The profile is kept so that the second Game below signs in with the same device
            // credential.
            string profile = "lobby-" + Guid.NewGuid().ToString("N");
            string name;
            using (var game = new Game("-backend", m_Backend.Url, "-profile", profile))
            {
                game.Frames(1);
                Assert.Contains("[AlsaTo] splash: PellaLix", game.Log);
                Assert.True(BootSplash.Showing);
                Assert.True(game.Pump(() => Accounts.Current == AccountService.State.NeedsOnboarding && !Accounts.Busy), Accounts.Message);
                Assert.Equal("Welcome! Set up your fighter.", Accounts.Message);
                // The splash has 15 seconds to finish; its log then reports when the connection
                // came and when the fish formed.
                Assert.True(game.Pump(() => game.Log.Contains("[AlsaTo] splash: done at"), 15), game.Log);
                Assert.Matches(@"splash: connected at [\d.]+s, the fish forms at [\d.]+s", game.Log);
                Assert.Contains("[AlsaTo] lobby: back on the start (splash finished)", game.Log);
                Assert.False(BootSplash.Showing);
                Assert.True(InLobbyRoom());

                // The lobby body stands where the player stands, and goes along when the player is moved.
                var rig = LocalPlayerRig.Instance;
                // The avatar's head bone must stay within 0.3 m of the head camera, both before
                // and after a teleport offset by (2, 0, 1) from the start point with a 90 degree
                // turn.
                Transform head = Find<LobbyBody>().avatar.bones[(int)Bone.Head];
                Assert.True(Vector3.Distance(head.position, rig.headCamera.transform.position) < 0.3f);
                rig.TeleportTo(LobbyRoom.Instance.start.position + new Vector3(2f, 0f, 1f), 90f);
                game.Frames(3);
                Assert.True(Vector3.Distance(head.position, rig.headCamera.transform.position) < 0.3f);

                var board = Find<OnboardingPanel>();
                Assert.True(board.welcomePage.activeInHierarchy);
                Assert.False(board.setupPage.activeInHierarchy);
                Press(game, board.continueButton);
                Assert.True(board.setupPage.activeInHierarchy);

                string before = board.FighterName;
                Press(game, board.nextAdjective);
                // The adjective wraps around: if the name began with the last adjective, the
                // expected one is the first, because (last + 1) % Length is 0.
                int adjective = Array.IndexOf(OnboardingPanel.Adjectives, before.Split(' ')[0]);
                Assert.StartsWith(OnboardingPanel.Adjectives[(adjective + 1) % OnboardingPanel.Adjectives.Length] + " ", board.FighterName);
                Press(game, board.turnButton);
                // The turn choice reaches the rig's SnapTurnProvider at once, before the account
                // is created.
                Assert.Equal("snap30", board.TurnStyle);
                Assert.Equal(30f, rig.locomotion.OfType<SnapTurnProvider>().Single().turnAmount);
                Press(game, board.bodyButton);
                Assert.Equal("female", board.BodyChoice);
                Assert.Equal("Female", board.bodyText.Text);

                name = board.FighterName;
                Press(game, board.createButton);
                Assert.True(game.Pump(() => Accounts.Current == AccountService.State.Ready && !Accounts.Busy), Accounts.Message);
                Assert.Equal((name, "snap30", "female"), (Accounts.Profile.displayName, Accounts.Profile.turnStyle, Accounts.Profile.body));
                game.Frames(2);
                Assert.False(LobbyRoom.Instance.onboarding.activeSelf);
                Assert.True(LobbyRoom.Instance.lobbyBoards.activeSelf);
                Assert.DoesNotContain("Exception", game.Errors);
            }

            // With the same profile and the splash off, the account returns Ready without
            // onboarding and is greeted by the name chosen above.
            using (var again = new Game("-backend", m_Backend.Url, "-profile", profile, "-nosplash"))
            {
                Assert.False(Find<BootSplash>().gameObject.activeSelf);
                Assert.True(again.Pump(() => Accounts.Current == AccountService.State.Ready && !Accounts.Busy), Accounts.Message);
                Assert.Equal("Welcome back, " + name, Accounts.Message);
                again.Frames(2);
                Assert.False(LobbyRoom.Instance.onboarding.activeSelf);
                Assert.DoesNotContain("splash:", again.Log);
            }
        }

        // With no account server at the address, sign-in ends Offline with the address in its message; the
        // splash says so and opens the lobby, whose welcome page offers a retry, and the room board would not join.
        [Fact]
        public void AWrongBackendAddressEndsOfflineAndTheBoardsSaySo()
        {
            // A port just freed by FreePort has no listener, so sign-in requests to it fail.
            string url = "http://127.0.0.1:" + GameProcess.FreePort();
            using var game = new Game("-backend", url, "-profile", "lobby-" + Guid.NewGuid().ToString("N"));
            Assert.True(game.Pump(() => Accounts.Current == AccountService.State.Offline), Accounts.Message);
            Assert.StartsWith($"Account server unreachable ({url}): ", Accounts.Message);
            Assert.True(game.Pump(() => game.Log.Contains("[AlsaTo] splash: done at"), 10), game.Log);
            Assert.Contains("[AlsaTo] splash: account server unreachable at", game.Log);
            Assert.True(InLobbyRoom());

            var board = Find<OnboardingPanel>();
            game.Frames(20);
            Assert.True(LobbyRoom.Instance.onboarding.activeSelf);
            Assert.False(LobbyRoom.Instance.lobbyBoards.activeSelf);
            // While offline, the welcome page shows retry, and continue cannot be pressed.
            Assert.True(board.retryButton.gameObject.activeSelf);
            Assert.False(board.continueButton.Interactable);
            Assert.StartsWith("Account server unreachable", board.status.Text);

            board.retryButton.Press();
            // Retry switches to SigningIn synchronously, within the Press call, and the second
            // attempt ends Offline as well.
            Assert.Equal(AccountService.State.SigningIn, Accounts.Current);
            Assert.True(game.Pump(() => Accounts.Current == AccountService.State.Offline));

            GameNetwork.Instance.JoinRoom(0);
            Assert.Equal("The account server is not answering. Rooms need an account.", GameNetwork.Instance.JoinError);
            Assert.DoesNotContain("Exception", game.Errors);
        }

        // The profile board's name change goes through its keyboard (its keys labelled), which takes no name shorter
        // than three; its body button switches the account's body.
        [Fact]
        public void TheProfileBoardRenamesAndSwitchesTheBody()
        {
            using var game = ReadyPlayer("Profile Tester");
            Tab(game, "Profile");
            var board = Find<ProfileBoard>();
            Assert.Equal("Profile Tester", board.title.Text);

            Press(game, board.renameButton);
            Assert.True(board.keyboard.gameObject.activeInHierarchy);
            Assert.False(board.record.activeSelf);
            Assert.Equal("Profile Tester", board.keyboard.Text);
            NameKeyboard keys = board.keyboard;
            Assert.Equal(new[] { "Shift", "Space", "Backspace", "Cancel", "Done" },
                new[] { keys.shift, keys.space, keys.backspace, keys.cancel, keys.done }.Select(k => k.label.Text));
            // One backspace per character of the current name empties the field.
            for (int i = 0; i < "Profile Tester".Length; i++)
                board.keyboard.backspace.Press();
            foreach (char c in "ka")
                board.keyboard.keys.Single(k => k.value == c.ToString()).button.Press();
            // Two characters are no name: done does nothing yet.
            Press(game, board.keyboard.done);
            Assert.True(board.keyboard.gameObject.activeSelf);
            board.keyboard.keys.Single(k => k.value == "i").button.Press();
            Assert.Equal("Kai", board.keyboard.Text);
            Press(game, board.keyboard.done);
            // The new name reaches the profile only after frames run, so the test pumps until it
            // does and Busy is clear.
            Assert.True(game.Pump(() => Accounts.Profile.displayName == "Kai" && !Accounts.Busy), Accounts.Message);
            Assert.True(board.record.activeSelf);
            Assert.Equal("Name changed to Kai", Accounts.Message);

            // ReadyPlayer onboarded with male, so one press switches to female, and the preview
            // follows once the boards refresh.
            Press(game, board.bodyButton);
            Assert.True(game.Pump(() => Accounts.Profile.body == "female" && !Accounts.Busy), Accounts.Message);
            game.Frames(20);
            Assert.Equal("Female", board.bodyButton.label.Text);
            Assert.Equal(AlsaTo.Body.BodyType.Female, board.preview.Shown);
        }

        // Two kills pay for the axe: the shop buys it, carries it as the primary, and will not sell the mace
        // to an empty purse.
        [Fact]
        public void TheShopBoardBuysWhatThePurseAffordsAndEquipsIt()
        {
            using var game = ReadyPlayer("Shop Tester");
            // A second account, named as the victim of the staged kills.
            string victim = SignUp();
            for (int i = 0; i < 2; i++)
                Post("/v1/server/kill", JsonUtility.ToJson(new KillRequest
                    { killId = Guid.NewGuid().ToString("N"), killer = Accounts.Profile.accountId, victim = victim, shard = 1, weapon = "Sword", wound = "test" }));
            // The kills went straight to the backend, so the client refreshes its profile to learn
            // its coins; two kills come to 40 here.
            Accounts.Refresh();
            Assert.True(game.Pump(() => Accounts.Profile.coins == 40 && !Accounts.Busy), Accounts.Message);

            Tab(game, "Shop");
            var shop = Find<ShopBoard>();
            ShopBoard.Row axe = shop.rows.Single(r => r.weaponId == "axe"), mace = shop.rows.Single(r => r.weaponId == "mace");
            Assert.Equal("40 coins", axe.price.Text);
            // The axe costs all 40 coins, leaving 0.
            Press(game, axe.buy);
            Assert.True(game.Pump(() => Accounts.Owns("axe") && !Accounts.Busy), Accounts.Message);
            Assert.Equal(0, Accounts.Profile.coins);
            game.Frames(20);
            Assert.Equal("owned", axe.price.Text);

            Press(game, axe.equipPrimary);
            Assert.True(game.Pump(() => Accounts.Profile.primary == "axe" && !Accounts.Busy), Accounts.Message);
            Assert.Equal("shield", Accounts.Profile.secondary);
            game.Frames(20);
            Assert.Contains("Axe", shop.loadout.Text);

            // With 0 coins the mace's buy button is not interactable, and pressing it anyway
            // starts no request and buys nothing.
            Assert.False(mace.buy.Interactable);
            Press(game, mace.buy);
            Assert.False(Accounts.Busy);
            Assert.False(Accounts.Owns("mace"));
        }

        // Settings: snap turn steps through its angles, stored in sd.turn and applied to the rig; the mic and
        // gore switches flip; the menu button summons the lobby menu; the lobby panel's debug button toggles
        // the debug view.
        [Fact]
        public void TheSettingsPanelStoresSnapTurnAndSwitchesVoiceAndGore()
        {
            // Removing the stored angle lets the rig start from the onboarded 45°, and the finally
            // block removes it again.
            PlayerPrefs.DeleteKey("sd.turn");
            // The mic and gore switches are static settings, so they are saved here and restored
            // in finally.
            bool mic = VoiceSettings.MicEnabled, gore = GoreFX.LocalGoreEnabled;
            using var game = ReadyPlayer("Settings Tester");
            try
            {
                Tab(game, "Settings");
                var settings = Find<SettingsPanel>();
                var snap = LocalPlayerRig.Instance.locomotion.OfType<SnapTurnProvider>().Single();
                Assert.Equal(45f, snap.turnAmount);
                Press(game, settings.turnButton);
                Assert.Equal(60f, PlayerPrefs.GetFloat("sd.turn"));
                Assert.Equal(60f, snap.turnAmount);
                Assert.Equal("Snap turn, 60° at a time, on the right stick", settings.turnText.Text);
                // Two more presses step on through the cycle to 30°.
                Press(game, settings.turnButton);
                Press(game, settings.turnButton);
                Assert.Equal(30f, snap.turnAmount);

                Press(game, settings.micButton);
                Assert.Equal(!mic, VoiceSettings.MicEnabled);
                Assert.Equal(!mic ? "On" : "Off", settings.micButton.label.Text);
                Press(game, settings.goreButton);
                Assert.Equal(!gore, GoreFX.LocalGoreEnabled);

                // The menu button brings the lobby menu out ahead of the eyes, and the next press sends it home.
                var rig = LocalPlayerRig.Instance;
                // MenuPressed is a private delegate field on the rig; it is read by reflection and
                // invoked directly in place of a button press.
                var menuPressed = (Action)typeof(LocalPlayerRig).GetField("MenuPressed", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(rig);
                Transform menu = Find<UiTabs>().transform, head = rig.headCamera.transform;
                Vector3 home = menu.position;
                menuPressed();
                // The expected spot is 0.55 m along the head's forward and 0.35 m below it, within
                // 1 cm.
                Assert.True(Vector3.Distance(head.position + head.forward * 0.55f + Vector3.down * 0.35f, menu.position) < 0.01f);
                menuPressed();
                Assert.Equal(home, menu.position);

                var panel = Find<LobbyPanel>();
                bool debug = CombatDebugView.Enabled;
                // Two presses toggle the static debug view and leave it as it was.
                Press(game, panel.debugButton);
                Assert.Equal(!debug, CombatDebugView.Enabled);
                Press(game, panel.debugButton);
                Assert.Equal(debug, CombatDebugView.Enabled);
                Assert.DoesNotContain("Exception", game.Errors);
            }
            finally
            {
                VoiceSettings.MicEnabled = mic;
                GoreFX.LocalGoreEnabled = gore;
                PlayerPrefs.DeleteKey("sd.turn");
            }
        }

        // A shard and a second player as processes: the room board lists the room and joins it; the room
        // players panel mutes the other player and reports them on the second press (the shard records it);
        // the lobby panel's leave button brings the player back to the lobby room; quick join goes in again.
        [Fact]
        public void TheRoomBoardJoinsTheRoomPanelsMuteReportAndLeave()
        {
            int port = GameProcess.FreePort();
            string backend = $"-backend {m_Backend.Url}";
            // The shard runs headless on a free port, with the fixture's key and backend address.
            using var shard = new GameProcess($"-server -batchmode -shard 1 -port {port} -serverKey {LobbyBackend.Key} {backend}");
            // Its status line names UDP at the game port plus 100 (40000 gives 40100), and
            // start-up is allowed 60 seconds.
            Assert.NotNull(shard.WaitFor($"[AlsaTo] Shard 1 status on UDP {port + 100}", 60));
            using var game = ReadyPlayer("Room Tester", "-shards", "1");
            GameNetwork.Instance.ServerAddress = "127.0.0.1:" + port;

            Tab(game, "Rooms");
            var rooms = Find<RoomBoard>();
            Press(game, rooms.refresh);
            // The refresh is done when the matchmaker is back to Idle with exactly one shard
            // listed.
            Assert.True(game.Pump(() => ShardMatchmaker.Instance.Current == ShardMatchmaker.Phase.Idle && ShardMatchmaker.Instance.Shards.Count == 1));
            game.Frames(20);
            Assert.Equal("Room one", rooms.rows[0].label.Text);
            Assert.EndsWith("of 8", rooms.rows[0].players.Text);
            // The board refreshes its rooms every few seconds and takes no join meanwhile: a player waits for it.
            Assert.True(game.Pump(() => rooms.rows[0].join.Interactable), ShardMatchmaker.Instance.Status);
            Press(game, rooms.rows[0].join);
            Assert.True(game.Pump(() => NetworkPlayer.Local != null, 30), GameNetwork.Instance.Status + " " + GameNetwork.Instance.JoinError);
            Assert.False(LobbyRoom.InLobby);

            // A temporary prefs file keeps the second process's saved settings apart from this
            // one's, and is deleted in finally.
            string prefs = Path.Combine(Path.GetTempPath(), "alsato-prefs-" + Guid.NewGuid().ToString("N") + ".json");
            using var other = new GameProcess($"-batchmode -smoketest victim -connect 127.0.0.1:{port} -shards 1 -prefs {prefs} {backend}");
            var players = Find<RoomPlayersPanel>();
            int row = -1;
            // The lambda stores the found row index in row as a side effect. The wait allows 60
            // seconds for the other process to connect and prints that process's output on
            // failure.
            Assert.True(game.Pump(() => (row = Array.FindIndex(players.rows, r => r.root.activeSelf && r.name.Text.StartsWith("Smoke Victim"))) >= 0, 60), other.Output);
            try
            {
                Press(game, players.rows[row].mute);
                Assert.True(VoiceSettings.IsMuted("Smoke Victim"));
                Assert.Equal("Muted", players.rows[row].mute.label.Text);

                Press(game, players.rows[row].report);
                Assert.Equal("Sure?", players.rows[row].report.label.Text);
                // A report needs a second press to confirm, after which the shard logs a REPORT
                // line with the reporter's name.
                Press(game, players.rows[row].report);
                Assert.Equal("Reported", players.rows[row].report.label.Text);
                Assert.NotNull(shard.WaitFor("[AlsaTo] REPORT Room Tester", 10));
            }
            finally
            {
                // VoiceSettings keeps the mute, so it is cleared here whatever happened above.
                VoiceSettings.SetMuted("Smoke Victim", false);
                File.Delete(prefs);
            }

            var panel = Find<LobbyPanel>();
            Press(game, panel.leaveButton);
            // Leaving stops the network within the Press call, and the return to the lobby room is
            // given 5 seconds.
            Assert.False(GameNetwork.Instance.IsRunning);
            Assert.True(game.Pump(InLobbyRoom, 5));

            Tab(game, "Rooms");
            // Quick join also waits for the board's refresh to finish before it can be pressed.
            Assert.True(game.Pump(() => rooms.quickJoin.Interactable), ShardMatchmaker.Instance.Status);
            Press(game, rooms.quickJoin);
            Assert.True(game.Pump(() => NetworkPlayer.Local != null, 30), GameNetwork.Instance.JoinError);
            Assert.DoesNotContain("Exception", game.Errors);
        }

        /// <summary>
        /// One HttpClient is shared by every request of the class.
        /// </summary>
        static readonly HttpClient s_Http = new HttpClient();

        /// <summary>
        /// Sends synchronously with the shard key header, fails the test on any non-success status
        /// with the path as the message, and returns the response body as text.
        /// </summary>
        string Post(string path, string json, string token = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, m_Backend.Url + path) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            request.Headers.Add("X-Server-Key", LobbyBackend.Key);
            HttpResponseMessage response = s_Http.Send(request);
            Assert.True(response.IsSuccessStatusCode, path);
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>Another account, signed up straight at the backend; its id.</summary>
        string SignUp()
        {
            // Authenticates a new random device id directly at the backend and reads the resulting
            // account id from the reply.
            string body = Post("/v1/auth/device", JsonUtility.ToJson(new AuthRequest
                { deviceId = Guid.NewGuid().ToString("N"), secret = new string('b', 64), platform = "LinuxPlayer", clientVersion = "test" }));
            return JsonUtility.FromJson<AuthResponse>(body).profile.accountId;
        }
    }
}
