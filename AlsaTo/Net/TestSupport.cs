/*
 * Runs a scripted end-to-end check of the networked game when launched with a role argument, then
 * exits with code 0 on pass or 1 on fail. Detect creates a persistent object carrying this
 * component; Start applies the timeout and expected-connection overrides, waits for GameNetwork,
 * and starts a host, server or client for those three roles. Update then drives a per-role stage
 * machine every frame until Finish is called. Stages share m_Stage and m_StageTime through Next,
 * so each stage's waits are timed from the moment the previous stage passed. Finish acts once and
 * hands off to Quit, which shuts netcode down before exiting.
 */
using System.Globalization;
using System.Collections;
using AlsaTo.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AlsaTo.Net
{
    /// <summary>
    /// Opt-in end-to-end run of the real netcode, started with -smoketest &lt;role&gt; (server, host, client,
    /// victim, returning; any other role attacks). The server and victim assert server-confirmed facts,
    /// the attacker gets owner effects and reads the server's reward.
    /// </summary>
    public sealed class SmokeTest : MonoBehaviour
    {
        /// <summary>
        /// Set once in Detect; false when the argument is missing or empty, in which case no test
        /// object exists.
        /// </summary>
        public static bool Active { get; private set; }
        public static string Role { get; private set; }
        /// <summary>
        /// True for the host and victim roles, which stand still as the target and run VictimStep.
        /// </summary>
        static bool Victim => Role == "host" || Role == "victim";

        /// <summary>
        /// Runs once after the first scene has loaded; without the argument it returns before
        /// creating anything.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Detect()
        {
            // A null default means Role stays null when the argument is absent, which makes Active
            // false below.
            Role = CommandLine.Get("-smoketest", null);
            Active = !string.IsNullOrEmpty(Role);
            if (!Active)
                return;
            var go = new GameObject("SmokeTest");
            // Keeps the object across scene loads so the stage state and the Update loop survive
            // level changes.
            DontDestroyOnLoad(go);
            go.AddComponent<SmokeTest>();
            Debug.Log("SMOKE: role " + Role);
        }

        /// <summary>
        /// Seconds of real time after m_Start before Update fails the whole run; -smoketimeout
        /// overrides it.
        /// </summary>
        float m_Timeout = 240f;
        /// <summary>
        /// Number of non-server client connections the server must count before it may pass;
        /// -smokeexpect overrides it.
        /// </summary>
        int m_Expect = 2;

        /// <summary>
        /// The local player's source for the test's scenario: victim and host hold still, everyone else
        /// holds the sword and approaches a target to attack.
        /// </summary>
        public static void ConfigureLocalSource(Player.ScriptedPoseSource s)
        {
            // Idle, no sword and no approach keep the victim in place as a stationary target.
            if (Victim)
            {
                s.mode = Player.ScriptedPoseSource.Mode.Idle;
                s.holdSword = false;
                s.approachTarget = false;
                return;
            }
            // Every other role attacks with the sword and closes to 0.9 of the target before
            // swinging.
            s.mode = Player.ScriptedPoseSource.Mode.Attack;
            s.holdSword = true;
            s.approachTarget = true;
            s.approachDistance = 0.9f;
        }

        IEnumerator Start()
        {
            // The invariant culture makes '.' the decimal separator whatever the machine's locale.
            if (CommandLine.Get("-smoketimeout", null) is string t)
                float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out m_Timeout);
            // A missing argument gives null, TryParse fails, and the default of 2 stays.
            if (int.TryParse(CommandLine.Get("-smokeexpect", null), out int expect))
                m_Expect = expect;
            // Polls once per frame until the network singleton exists, since the role switch needs
            // it.
            while (GameNetwork.Instance == null)
                yield return null;
            var net = GameNetwork.Instance;
            // Roles other than host, server and client start nothing here; the victim and the
            // attacking player enter a session through JoinRoom in their stages.
            switch (Role)
            {
                case "host": net.StartHost(); break;
                case "server":
                    net.StartServer();
                    // Count every client other than the server's own that connects.
                    net.manager.OnClientConnectedCallback += id =>
                    {
                        // The server's own id is skipped so only remote clients count; each
                        // connect event counts, so a client that leaves and joins again counts
                        // twice.
                        if (id != Unity.Netcode.NetworkManager.ServerClientId)
                            m_Connections++;
                    };
                    break;
                case "client":
                    // Because this yields before m_Start is set, Update stays idle and the overall
                    // timeout clock does not run during the 7 s wait.
                    yield return new WaitForSecondsRealtime(7f);
                    net.StartClient(CommandLine.Get("-connect", "127.0.0.1"), 0);
                    break;
            }
            // Setting m_Start to a non-zero time is what lets Update begin running stages; both
            // clocks start together.
            m_Start = m_StageTime = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// m_Start stays 0 until Start completes, which Update treats as not started yet.
        /// </summary>
        float m_Start, m_StageTime;
        int m_Stage;
        bool m_Done;
        ushort m_VictimLifeSeen;
        int m_Connections;
        bool m_SawClients;
        /// <summary>
        /// A negative value means no empty-server period is being timed.
        /// </summary>
        float m_EmptySince = -1f;
        double m_DeathServerTime;
        float m_DeathSeenAt;
        int m_Deaths;

        /// <summary>
        /// Logs the passed stage, advances to the next one and restarts the stage clock, so each
        /// step's dt measures time since its own stage began.
        /// </summary>
        void Next(string msg)
        {
            Debug.Log("SMOKE: " + msg);
            m_Stage++;
            m_StageTime = Time.realtimeSinceStartup;
        }

        void Update()
        {
            // Does nothing before Start has finished or after Finish has run.
            if (m_Done || m_Start <= 0)
                return;
            // Measured from m_Start rather than the stage clock, so it bounds the whole run; the
            // message carries the last recorded account or death-screen line.
            if (Time.realtimeSinceStartup - m_Start > m_Timeout)
            {
                Finish(false, $"timeout in stage {m_Stage} ({m_LastLine})");
                return;
            }
            // "host" shares the victim flow; the default branch covers any other role, including
            // "client".
            switch (Role)
            {
                case "server": ServerStep(); break;
                case "victim":
                case "host": VictimStep(); break;
                case "returning": ReturningStep(); break;
                default: AttackerStep(); break;
            }
        }

        /// <summary>
        /// Returns the first player that is neither locally owned nor a bot, or null until such a
        /// player has spawned.
        /// </summary>
        static NetworkPlayer Other()
        {
            foreach (var p in NetworkPlayer.All)
                if (!p.IsOwner && !p.IsBot.Value)
                    return p;
            return null;
        }

        /// <summary>
        /// The server only watches connections: it passes after the expected clients have all come
        /// and gone.
        /// </summary>
        void ServerStep()
        {
            // Server: exits shortly after every expected client has connected and left.
            var nm = Unity.Netcode.NetworkManager.Singleton;
            // Counts 0 when no NetworkManager exists or it is not acting as server.
            int connected = nm != null && nm.IsServer ? nm.ConnectedClientsIds.Count : 0;
            // Any connected client marks that clients were seen and cancels a running empty timer.
            if (connected > 0)
            {
                m_SawClients = true;
                m_EmptySince = -1f;
                return;
            }
            // Only after the expected number of clients have actually connected.
            if (m_SawClients && m_Connections >= m_Expect)
            {
                // The first empty frame stamps the time; the run passes only after more than 3 s
                // of continuous emptiness, and a reconnect resets the stamp through the branch
                // above.
                if (m_EmptySince < 0f)
                    m_EmptySince = Time.realtimeSinceStartup;
                else if (Time.realtimeSinceStartup - m_EmptySince > 3f)
                {
                    var prog = ServerProgression.Instance;
                    // The null-conditional reads print empty when no ServerProgression exists.
                    Finish(true, $"shard {GameNetwork.Instance.ShardId} served {m_Connections} connections; rewards granted {prog?.Awarded}, refused {prog?.Refused}");
                }
            }
        }

        /// <summary>
        /// Remembers that onboarding appeared, so ReadyStage can report a first-time setup instead
        /// of a returning account.
        /// </summary>
        bool m_WasOnboarding;

        /// <summary>
        /// Completes onboarding for a new account and reports whether the account is ready.
        /// </summary>
        bool AccountReady(string name)
        {
            // Fails the run when the account service is missing or offline, submits onboarding
            // when asked, and otherwise just reports readiness; callers poll it each frame.
            var acct = Accounts.AccountService.Instance;
            if (acct == null)
            {
                Finish(false, "no AccountService in the scene");
                return false;
            }
            // Refreshed on every call so a timeout message shows the last account state seen.
            m_LastLine = $"account {acct.Current}: {acct.Message}";
            if (acct.Current == Accounts.AccountService.State.Offline)
            {
                Finish(false, "account backend unreachable: " + acct.Message);
                return false;
            }
            // Submitting only while not Busy keeps a second CompleteOnboarding from being sent
            // while one is in flight.
            if (acct.Current == Accounts.AccountService.State.NeedsOnboarding && !acct.Busy)
            {
                if (!m_WasOnboarding)
                    Debug.Log("SMOKE: first launch shows onboarding (new account)");
                m_WasOnboarding = true;
                acct.CompleteOnboarding(name, "snap45", "male");
            }
            // Ready needs all four checks, so a profile still loading or not yet onboarded keeps
            // the caller waiting.
            return acct.Current == Accounts.AccountService.State.Ready && !acct.Busy && acct.Profile != null && acct.Profile.onboarded;
        }

        static bool InLobbyRoom()
        {
            // True only when the lobby flag is set, the lobby room and rig exist, and the head
            // camera is inside the room's bounds.
            var rig = Player.LocalPlayerRig.Instance;
            return Player.LobbyRoom.InLobby && Player.LobbyRoom.Instance != null
                && rig != null && Player.LobbyRoom.Instance.Contains(rig.headCamera.transform.position);
        }

        /// <summary>Shared ready stage: account ready and the player in the lobby room.</summary>
        bool ReadyStage(string name, out bool done)
        {
            // done turns true only when this method has failed the run; callers here discard it.
            done = false;
            // Returns without advancing while the account is not ready; Update calls again next
            // frame.
            if (!AccountReady(name))
                return false;
            var profile = Accounts.AccountService.Instance.Profile;
            // The lobby check runs only once the account is ready, so an early frame cannot fail
            // it.
            if (!InLobbyRoom())
            {
                Finish(false, "signed in but the player is not in the lobby room");
                done = true;
                return false;
            }
            // Advances to stage 1 and logs the profile, noting whether onboarding happened in this
            // run.
            Next($"account ready ({(m_WasOnboarding ? "first-time setup completed" : "returning")}): {profile.displayName}, {profile.coins} coins, " +
                 $"owns [{string.Join(",", profile.owned)}], loadout {profile.primary}+{profile.secondary}; player is in the lobby room");
            return true;
        }

        bool CheckDeathScreen(NetworkPlayer me, Player.LocalPlayerRig rig)
        {
            // A missing rig or blackout counts the same as a view that is not black, and locked
            // controls are also required; any failure ends the run.
            var blackout = rig != null ? rig.blackout : null;
            if (blackout == null || !blackout.IsBlack)
            {
                Finish(false, "death confirmed but the view is not fading to black");
                return false;
            }
            if (rig.ControlsEnabled)
            {
                Finish(false, "death confirmed but controls still enabled");
                return false;
            }
            return true;
        }

        void VictimStep()
        {
            var me = NetworkPlayer.Local;
            var rig = Player.LocalPlayerRig.Instance;
            // Time since the last Next, used by the stages that wait or time out.
            float dt = Time.realtimeSinceStartup - m_StageTime;
            switch (m_Stage)
            {
                case 0:
                    // The host skips the account stages and advances as soon as its local player
                    // exists.
                    if (Role == "host") { if (me != null) Next("host up"); }
                    else ReadyStage("Smoke Victim", out _);
                    break;
                case 1:
                    // A host is already in a session; the victim joins the room given by -room, or
                    // 0 when absent or unparsable. Next runs in the same frame, so this is sent
                    // once.
                    if (Role != "host")
                        GameNetwork.Instance.JoinRoom(int.TryParse(CommandLine.Get("-room", null), out int victimRoom) ? victimRoom : 0);
                    // Baseline for the award counter, compared in stage 11 to prove the victim
                    // earned nothing.
                    m_AwardsAtStart = NetworkPlayer.AwardCount;
                    Next("joining a room");
                    break;
                case 2:
                    // Waits until the local player and a remote human are both present and the
                    // local player is alive.
                    if (me != null && Other() != null && !me.IsDead)
                    {
                        // Joining a room moves the player out of the lobby room.
                        if (InLobbyRoom()) { Finish(false, "joined a room but still in the lobby room"); break; }
                        Next($"both players in the room (moved to the battleground; primary {me.Primary?.WeaponId}, secondary {me.Secondary?.WeaponId})");
                    }
                    break;
                case 3:
                    // Server-confirmed damage.
                    if (me.Health.Value.health < me.Health.Value.maxHealth - 0.5f)
                        Next($"took server-confirmed damage, health {me.Health.Value.health:F1}");
                    break;
                case 4:
                // Stages 4–6 and 7–9 run the same death, respawn and restore checks twice, once
                // per kill.
                case 7:
                    if (me.IsDead)
                    {
                        if (!CheckDeathScreen(me, rig))
                            break;
                        m_Deaths++;
                        m_DeathSeenAt = Time.realtimeSinceStartup;
                        m_DeathServerTime = me.Life.Value.deathTime;
                        var life = me.Life.Value;
                        // The gap comes from the server-stamped times: death at 12.00 with respawn
                        // at 17.00 gives 5.00 and passes, while 17.02 is off by more than 0.01 and
                        // fails.
                        float gap = (float)(life.respawnTime - life.deathTime);
                        if (Mathf.Abs(gap - 5f) > 0.01f)
                        {
                            Finish(false, $"respawn scheduled {gap:F2} s after death, expected 5");
                            break;
                        }
                        Next($"death {m_Deaths} confirmed ({life.cause}, wound: {WoundText.Describe(in life.wound)}); view fading to black; controls locked; " +
                             $"ragdoll corpses here: {Body.Corpse.Count}" +
                             (me.Dismember.Value.Any ? "; body was dismembered" : ""));
                    }
                    break;
                case 5:
                case 8:
                {
                    var blackout = rig.blackout;
                    if (me.IsDead)
                    {
                        // The text shows only once the fade has completed.
                        if (blackout.FullyBlack && blackout.TextAlpha > 0.95f && m_LastLine != blackout.Line)
                        {
                            m_LastLine = blackout.Line;
                            if (!blackout.Line.StartsWith(WoundText.DeathPrefix))
                            {
                                Finish(false, $"death text wrong: \"{blackout.Line}\"");
                                break;
                            }
                            // When fully black the head camera must draw only the overlay layer.
                            if (rig.headCamera.cullingMask != Layers.Mask(Layers.Overlay))
                            {
                                Finish(false, "fully black but the scene still renders");
                                break;
                            }
                            Debug.Log($"SMOKE: death screen shows \"{blackout.Line}\" (white, faded in) with countdown {blackout.SecondsLeft}; only the overlay renders");
                        }
                        // dt runs from the death-confirmed Next, so the respawn must come within 7
                        // s of it.
                        if (dt > 7f) { Finish(false, "no respawn within 7 s of death"); break; }
                    }
                    else
                    {
                        // Measured locally from the moment the death screen was seen.
                        float sinceDeath = Time.realtimeSinceStartup - m_DeathSeenAt;
                        if (string.IsNullOrEmpty(m_LastLine))
                        {
                            Finish(false, "death screen text never fully faded in");
                            break;
                        }
                        if (sinceDeath < 4f || sinceDeath > 6.5f)
                        {
                            Finish(false, $"respawned {sinceDeath:F1} s after death (expected ~5)");
                            break;
                        }
                        // Cleared so the second death's stage must record its own fully faded-in
                        // line.
                        m_LastLine = "";
                        Next($"respawned automatically {sinceDeath:F1} s after death (life {me.Life.Value.lifeId})");
                    }
                    break;
                }
                case 6:
                case 9:
                    // After each respawn.
                    if (dt >= 1.2f)
                    {
                        var hp = me.Health.Value;
                        bool holstered = true;
                        // Stays true only if every item exists and is holstered; an empty list
                        // stays true, but the count check below still needs exactly two items.
                        foreach (var it in me.Items)
                            holstered &= it != null && it.follower.CurrentMode == AlsaTo.Weapons.SwordPhysicsFollower.Mode.Holstered;
                        // Restored means full health within 0.01, no bleeding, no missing limbs,
                        // the view back and controls enabled.
                        bool restored = hp.health >= hp.maxHealth - 0.01f && hp.bleedRate <= 0f &&
                                        !me.Dismember.Value.Any && !rig.blackout.IsBlack &&
                                        rig.headCamera.cullingMask != Layers.Mask(Layers.Overlay) && rig.ControlsEnabled;
                        if (!(restored && holstered) || me.Items.Count != 2)
                        {
                            Finish(false, $"respawn did not restore health/limbs/view/controls/loadout (hp {hp.health:F0}, items {me.Items.Count}, black {rig.blackout.IsBlack})");
                            break;
                        }
                        Next("respawn restored full health, limbs, view (faded back in), controls and the holstered loadout");
                    }
                    break;
                case 10:
                    // The attacker's last stage knocks this life down with a thrown prop: wait for it (at most 15 s).
                    if (!m_SuicideSent && (dt > 2f && me.Knock.Value.start > 0d && me.Knock.Value.lifeId == me.Life.Value.lifeId || dt > 15f) && !me.IsDead)
                    {
                        me.DebugSuicideRpc();
                        m_SuicideSent = true;
                    }
                    if (me.IsDead && m_SuicideSent)
                    {
                        // A death with another cause, such as a prop kill, clears the flag so
                        // DebugSuicideRpc is sent again after that respawn.
                        if (me.Life.Value.cause != Core.DeathCause.Debug) { m_SuicideSent = false; break; }
                        var selfKill = me.Life.Value;
                        string line = WoundText.DeathLine(in selfKill.wound);
                        Next($"self-kill: \"{line}\"");
                    }
                    break;
                case 11:
                    if (!me.IsDead)
                    {
                        // Any award since stage 1 fails the run, since only the other player's
                        // kills should pay.
                        if (NetworkPlayer.AwardCount != m_AwardsAtStart) { Finish(false, "the victim received coins"); break; }
                        GameNetwork.Instance.Leave();
                        Next("respawned after the self-kill; the victim never received coins; leaving the room");
                    }
                    break;
                case 12:
                    // Left the room: back to the lobby room.
                    if (dt >= 1.5f)
                    {
                        if (!InLobbyRoom()) { Finish(false, "left the room but not back in the lobby room"); break; }
                        Finish(true, "victim flow complete (back in the lobby room)");
                    }
                    break;
            }
        }

        /// <summary>Returning-player flow: onboarding never shows again once a display name exists.</summary>
        void ReturningStep()
        {
            // Has no stages: it fails on any sign of onboarding or an offline backend, and passes
            // once the account has been ready for 1.5 s since Start set the stage clock and the
            // player is in the lobby.
            var acct = Accounts.AccountService.Instance;
            if (acct == null) { Finish(false, "no AccountService"); return; }
            if (acct.Current == Accounts.AccountService.State.NeedsOnboarding)
            {
                Finish(false, "a returning player was shown onboarding again");
                return;
            }
            if (acct.Current == Accounts.AccountService.State.Offline)
            {
                Finish(false, "backend unreachable: " + acct.Message);
                return;
            }
            if (acct.Current != Accounts.AccountService.State.Ready || acct.Busy || acct.Profile == null)
                return;
            if (Time.realtimeSinceStartup - m_StageTime < 1.5f)
                return;
            if (!InLobbyRoom()) { Finish(false, "returning player not in the lobby room"); return; }
            var p = acct.Profile;
            Finish(true, $"returning player skipped onboarding: {p.displayName}, {p.coins} coins, {p.deaths} deaths, " +
                         $"loadout {p.primary}+{p.secondary}, in the lobby room");
        }

        /// <summary>
        /// Award counter baseline, shared by the victim and attacking flows.
        /// </summary>
        int m_AwardsAtStart;
        /// <summary>
        /// Set when the self-kill request is sent, so it is sent only once per attempt.
        /// </summary>
        bool m_SuicideSent;

        // Prop stages: take authority over a crate in the room and throw it at another player.
        NetworkProp m_Prop;
        NetworkPlayer m_PropTarget;
        /// <summary>
        /// Target health just before the throw, shown in the hit report.
        /// </summary>
        float m_PropTargetHealth;
        /// <summary>
        /// Knock start time before the throw; a hit counts only if a later knockdown appears.
        /// </summary>
        double m_PropKnockBefore;
        /// <summary>
        /// The target's life id at the throw, so a death and respawn in between does not count.
        /// </summary>
        ushort m_PropLife;
        /// <summary>
        /// Failed throws so far; the third ends the run.
        /// </summary>
        int m_PropTries;

        /// <summary>
        /// Signs in, quick-joins, waits for two paid kills, buys and equips the axe, rejoins, then
        /// throws a crate at a player before leaving.
        /// </summary>
        void AttackerStep()
        {
            var nm = Unity.Netcode.NetworkManager.Singleton;
            var other = Other();
            var acct = Accounts.AccountService.Instance;
            float dt = Time.realtimeSinceStartup - m_StageTime;
            switch (m_Stage)
            {
                case 0:
                    ReadyStage("Smoke Attacker", out _);
                    break;
                case 1:
                    // Waits 6 s after the account is ready before joining.
                    if (dt >= 6f)
                    {
                        m_AwardsAtStart = NetworkPlayer.AwardCount;
                        // Quick join picks the fullest room.
                        GameNetwork.Instance.JoinRoom(0);
                        Next("quick-joining (fullest room)");
                    }
                    break;
                case 2:
                    if (NetworkPlayer.Local != null && other != null)
                    {
                        m_VictimLifeSeen = other.Life.Value.lifeId;
                        Next($"joined the victim's room {(ShardMatchmaker.Instance.HasJoined ? ShardMatchmaker.Instance.Joined.shard : 0)} with {NetworkPlayer.Local.Primary?.WeaponId}");
                    }
                    break;
                case 3:
                case 4:
                    // One server reward per kill of the victim, counted since joining.
                    if (NetworkPlayer.AwardCount >= m_AwardsAtStart + (m_Stage - 2))
                    {
                        int balance = acct.Profile.coins;
                        // Each kill must pay exactly 20 coins.
                        if (NetworkPlayer.LastAward != 20)
                        {
                            Finish(false, $"kill reward was {NetworkPlayer.LastAward}, expected 20");
                            break;
                        }
                        Next($"kill {m_Stage - 2} rewarded by the backend: +{NetworkPlayer.LastAward} coins, balance {balance}");
                    }
                    else if (nm == null || !nm.IsConnectedClient)
                    {
                        Finish(false, "disconnected before the kills");
                    }
                    break;
                case 5:
                    // Stop holding the sword and leave the room.
                    if (NetworkPlayer.Local != null && NetworkPlayer.Local.Source is Player.ScriptedPoseSource ls) { ls.holdSword = false; ls.mode = Player.ScriptedPoseSource.Mode.Idle; }
                    if (dt >= 1f)
                    {
                        GameNetwork.Instance.Leave();
                        Next("leaving the room");
                    }
                    break;
                case 6:
                    // Back in the lobby room: the backend balance is still there.
                    if (dt >= 2.5f && !acct.Busy)
                    {
                        if (!InLobbyRoom()) { Finish(false, "left the room but not back in the lobby room"); break; }
                        // Two kills at 20 each give at least 40; a higher balance is allowed.
                        if (acct.Profile.coins < 40)
                        {
                            Finish(false, $"backend balance {acct.Profile.coins} after two kills (expected 40)");
                            break;
                        }
                        Next($"back in the lobby room; backend balance {acct.Profile.coins} coins");
                        // Sent once, because Next has already moved past this stage in the same
                        // frame.
                        acct.Buy("axe");
                    }
                    break;
                case 7:
                    // Gives the purchase request at least 0.5 s and waits until it is no longer
                    // busy.
                    if (!acct.Busy && dt >= 0.5f)
                    {
                        if (!acct.Owns("axe")) { Finish(false, "axe purchase failed: " + acct.Message); break; }
                        Next($"bought the axe ({acct.Message}); balance {acct.Profile.coins}");
                        // Puts the axe in the primary slot and keeps the current secondary; stage
                        // 8 checks the primary.
                        acct.Equip("axe", acct.Profile.secondary);
                    }
                    break;
                case 8:
                    if (!acct.Busy && dt >= 0.5f)
                    {
                        if (acct.Profile.primary != "axe") { Finish(false, "equip failed: " + acct.Message); break; }
                        Next($"equipped loadout {acct.Profile.primary}+{acct.Profile.secondary}; rejoining");
                        GameNetwork.Instance.JoinRoom(0);
                    }
                    break;
                case 9:
                {
                    var me = NetworkPlayer.Local;
                    // Waits up to 25 s for a local player holding both weapons after the rejoin.
                    if (me == null || me.Primary == null || me.Secondary == null)
                    {
                        if (dt > 25f) Finish(false, "rejoin failed");
                        break;
                    }
                    if (me.Primary.kind != Core.ItemKind.Axe)
                    {
                        Finish(false, $"rejoined with primary {me.Primary.kind}, expected the purchased axe");
                        break;
                    }
                    // The extension finds the pose source through the weapon's player and sets it
                    // idle.
                    if (me.Primary.Source() is Player.ScriptedPoseSource s) { s.holdSword = false; s.mode = Player.ScriptedPoseSource.Mode.Idle; }
                    Next("rejoined with the purchased loadout: " + me.Primary.WeaponId + " + " + me.Secondary.WeaponId);
                    break;
                }
                // Prop stages: walk to a crate among the room's props and take authority over it.
                case 10:
                {
                    // Picks the nearest prop of mass 6 to 14 once, steers the pose source to it,
                    // and requests authority each frame while close.
                    var me = NetworkPlayer.Local;
                    if (me == null || !me.HasDisplayPose)
                        break;
                    if (NetworkProp.All.Count == 0)
                    {
                        if (dt > 10f) Finish(false, "no loose props in the room");
                        break;
                    }
                    if (m_Prop == null)
                    {
                        float nearestSqr = float.MaxValue;
                        foreach (var p in NetworkProp.All)
                        {
                            // Null props and those outside the 6–14 mass range are skipped.
                            if (p == null || p.Mass < 6f || p.Mass > 14f) continue;
                            float sqr = (p.transform.position - me.DisplayPose.headPos).sqrMagnitude;
                            if (sqr < nearestSqr) { nearestSqr = sqr; m_Prop = p; }
                        }
                        if (m_Prop == null)
                        {
                            Finish(false, "no crate among the room's props");
                            break;
                        }
                        // Walk to it and keep re-aiming while it moves.
                        if (me.Source is Player.ScriptedPoseSource s0)
                        {
                            var target = m_Prop;
                            // The local copy pins the lambda to this prop; it yields null once the
                            // prop is destroyed.
                            s0.targetProvider = () => target != null ? (Vector3?)target.transform.position : null;
                            s0.approachTarget = true;
                            s0.approachDistance = 1.3f;
                            s0.walkSpeed = 2.5f;
                        }
                        Debug.Log($"SMOKE: {NetworkProp.All.Count} loose props in the room; walking to {m_Prop.name} {Mathf.Sqrt(nearestSqr):F1} m away");
                    }
                    // Height is dropped so only horizontal distance counts.
                    var toProp = m_Prop.transform.position - me.DisplayPose.headPos;
                    toProp.y = 0f;
                    // Asked every frame while within 3.5 m, until the server grants authority.
                    if (toProp.magnitude < 3.5f)
                        m_Prop.RequestAuthority(true);
                    // Simulates turns true once authority is granted; the stage allows up to 45 s.
                    if (m_Prop.Simulates)
                        Next("the server let this client take " + m_Prop.name);
                    else if (dt > 45f)
                        Finish(false, $"never got to simulate a prop (still {toProp.magnitude:F1} m from it)");
                    break;
                }
                case 11:
                {
                    // Hold the prop just ahead of the player's shoulders and throw it at another player's
                    // head once close enough.
                    var me = NetworkPlayer.Local;
                    if (me == null || !me.HasDisplayPose)
                        break;
                    if (m_Prop == null || !m_Prop.Simulates) { Finish(false, "lost the prop before throwing it"); break; }
                    // Keeps the previous target only while it is still spawned, alive and posed.
                    var target = m_PropTarget != null && m_PropTarget.IsSpawned && !m_PropTarget.IsDead && m_PropTarget.HasDisplayPose ? m_PropTarget : null;
                    if (target == null)
                    {
                        // Takes the first other living, posed player; bots are not filtered out
                        // here.
                        foreach (var p in NetworkPlayer.All)
                            if (p != me && p != null && !p.IsDead && p.HasDisplayPose) { target = p; break; }
                        if (target == null)
                        {
                            if (dt > 30f) Finish(false, "nobody in the room to throw a prop at");
                            break;
                        }
                        m_PropTarget = target;
                        // Approach the target's head.
                        if (me.Source is Player.ScriptedPoseSource st)
                        {
                            // The lambda reads the field, so it follows m_PropTarget when a retry
                            // picks a new one.
                            st.targetProvider = () => m_PropTarget != null && m_PropTarget.HasDisplayPose ? (Vector3?)m_PropTarget.DisplayPose.headPos : null;
                            st.approachTarget = true;
                            st.approachDistance = 1.3f;
                            st.walkSpeed = 2.5f;
                        }
                    }
                    var rb = m_Prop.GetComponent<Rigidbody>();
                    var displayPose = me.DisplayPose;
                    var facing = Quaternion.Euler(0f, displayPose.torsoYaw, 0f);
                    // The hold point is 0.6 up and 0.75 forward of the head in the torso's yaw
                    // frame: at yaw 90 forward is +x, giving head + (0.75, 0.6, 0).
                    var rest = displayPose.headPos + facing * new Vector3(0f, 0.6f, 0.75f);
                    // Writing both the rigidbody and the transform each frame pins the prop there;
                    // zeroing velocity stops it falling, with a slow spin about the vertical axis.
                    rb.position = rest;
                    m_Prop.transform.position = rest;
                    rb.linearVelocity = Vector3.zero;
                    rb.angularVelocity = new Vector3(0f, 1f, 0f);
                    var headPos = target.DisplayPose.headPos;
                    var toTarget = headPos - rest;
                    // dir keeps the vertical part for aiming at the head, while toTarget is
                    // flattened for the distance test.
                    var dir = toTarget;
                    toTarget.y = 0f;
                    // Throws at 9 toward the head once within 1 m horizontally and after holding
                    // for at least 1.5 s.
                    if (toTarget.magnitude <= 1f && dt >= 1.5f)
                    {
                        rb.linearVelocity = dir.normalized * 9f;
                        // Snapshots health, knock time and life id for the comparison in stage 12.
                        m_PropTargetHealth = target.Health.Value.health;
                        m_PropKnockBefore = target.Knock.Value.start;
                        m_PropLife = target.Life.Value.lifeId;
                        Next($"threw {m_Prop.name} ({m_Prop.Mass:F0} kg) at {target.Name} from {toTarget.magnitude:F1} m");
                    }
                    else if (dt > 60f)
                        Finish(false, $"never got near {target.Name} with the prop ({toTarget.magnitude:F1} m)");
                    break;
                }
                case 12:
                {
                    var t = m_PropTarget;
                    // The same life id must still hold, so a hit is never credited across a
                    // respawn.
                    bool sameLife = t != null && t.IsSpawned && t.Life.Value.lifeId == m_PropLife;
                    bool knocked = sameLife && t.Knock.Value.start > m_PropKnockBefore && t.Knock.Value.lifeId == m_PropLife;
                    // A kill counts only if the recorded wound came from a prop.
                    bool killed = sameLife && t.IsDead && t.Life.Value.wound.weapon == (byte)Core.ItemKind.Prop;
                    if (knocked || killed)
                    {
                        var hitLife = t.Life.Value;
                        Next("the thrown prop hit: " + t.Name + " " +
                             (killed ? "killed (" + WoundText.Describe(in hitLife.wound) + ")" : $"knocked down for {t.Knock.Value.downFor:F1} s") +
                             $", health {m_PropTargetHealth:F0} -> {t.Health.Value.health:F0}");
                    }
                    else if (dt >= 4f || !sameLife || t.IsDead)
                    {
                        // The pre-increment ends the run on the third miss.
                        if (++m_PropTries >= 3)
                            Finish(false, "three thrown props did nothing (last target " + (t != null ? t.Name : "gone") + ")");
                        else
                        {
                            m_PropTarget = null;
                            Debug.Log("SMOKE: that throw did not count; throwing again");
                            // Steps back to stage 11 directly rather than through Next, clearing
                            // the target and restarting the clock so a new target is chosen and
                            // the 1.5 s hold repeats; the same prop is reused.
                            m_Stage = 11;
                            m_StageTime = Time.realtimeSinceStartup;
                        }
                    }
                    break;
                }
                case 13:
                    // Pauses 2 s after the hit before leaving.
                    if (dt >= 2f)
                    {
                        GameNetwork.Instance.Leave();
                        Next("leaving");
                    }
                    break;
                case 14:
                    // Left the room: back to the lobby room with the progression kept.
                    if (dt >= 2f && !acct.Busy)
                    {
                        if (!InLobbyRoom()) { Finish(false, "not back in the lobby room"); break; }
                        // The purchase and the equipped primary must both survive leaving the
                        // room.
                        if (!acct.Owns("axe") || acct.Profile.primary != "axe")
                        {
                            Finish(false, "progression lost after leaving");
                            break;
                        }
                        Finish(true, $"attacker flow complete: {acct.Profile.coins} coins, owns [{string.Join(",", acct.Profile.owned)}], " +
                                     $"loadout {acct.Profile.primary}+{acct.Profile.secondary}");
                    }
                    break;
            }
        }

        void Finish(bool pass, string msg)
        {
            // Only the first call counts; later passes or failures are ignored, so one verdict and
            // one exit code result.
            if (m_Done)
                return;
            m_Done = true;
            if (pass)
                Debug.Log("SMOKE PASS: " + msg);
            else
                Debug.LogError("SMOKE FAIL: " + msg);
            // Exit code 0 for a pass and 1 for a failure.
            StartCoroutine(Quit(pass ? 0 : 1));
        }

        /// <summary>
        /// Holds the last account status or death-screen line, and appears in the timeout message.
        /// </summary>
        string m_LastLine = "";

        System.Collections.IEnumerator Quit(int code)
        {
            // Real-time waits surround the netcode shutdown so the time scale cannot stretch them;
            // Application.Quit then passes the exit code.
            yield return new WaitForSecondsRealtime(0.5f);
            if (Unity.Netcode.NetworkManager.Singleton != null)
                Unity.Netcode.NetworkManager.Singleton.Shutdown();
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit(code);
        }
    }

    static class SmokeExt
    {
        /// <summary>
        /// Returns null when the sword or its player is missing, so callers can pattern-match the
        /// result directly.
        /// </summary>
        public static Player.IPoseSource Source(this NetworkSword s) => s != null && s.Player != null ? s.Player.Source : null;
    }
}
