/*
 * Draws an immediate-mode debug window each OnGUI pass from live singletons: account and shop
 * state, then either the address and password fields with the room list or in-room controls,
 * followed by the last confirmed hit and a control reference. The typed address and password are
 * kept locally and pushed into the network service only when a join or refresh button is pressed.
 * F2, read in Update, flips visibility, and Start disables the whole component in batch mode or on
 * a dedicated server.
 */
using System;
using Unity.Netcode;
using UnityEngine;
using AlsaTo.Accounts;
using AlsaTo.Core;
using AlsaTo.Feedback;
using AlsaTo.Net;
using AlsaTo.Config;
using AlsaTo.Debugging;
using AlsaTo.Player;

namespace AlsaTo.UI
{
    /// <summary>
    /// Flat-screen debug HUD for testing without headsets: a small window with server address, password, server list,
    /// room controls and the combat debug toggle. F2 hides it.
    /// </summary>
    public sealed class DesktopHud : MonoBehaviour
    {
        private string m_Address;
        private string m_Password;
        private bool m_Visible = true;
        private Vector2 m_Scroll;

        private void Start()
        {
            var net = GameNetwork.Instance;
            // Seed the editable fields from the network service once, or leave them empty when it
            // does not exist yet.
            m_Address = net != null ? net.ServerAddress : "";
            m_Password = net != null ? net.Password : "";

            // No flat-screen HUD in batch mode or on a dedicated server.
            if (Application.isBatchMode || DedicatedServer.Active)
            {
                // A disabled MonoBehaviour gets neither Update nor OnGUI, so nothing is drawn and
                // F2 is ignored.
                enabled = false;
            }
        }

        private void Update()
        {
            // Input System keyboard; it is null when no keyboard is attached, hence the guard.
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard != null && keyboard.f2Key.wasPressedThisFrame)
            {
                m_Visible = !m_Visible;
            }
        }

        private void OnGUI()
        {
            // Hidden by F2 or while the boot splash is up; the splash check is repeated every
            // pass, so the window reappears by itself once the splash ends.
            if (!m_Visible || BootSplash.Showing)
            {
                return;
            }

            var net = GameNetwork.Instance;
            var nm = NetworkManager.Singleton;
            var mm = ShardMatchmaker.Instance;
            var acc = AccountService.Instance;
            // Only the network service and NetworkManager are required; the matchmaker and account
            // service are null-checked where they are used.
            if (net == null || nm == null)
            {
                return;
            }

            // Read once per pass: it decides between the lobby controls (not listening) and the
            // in-room controls, and also gates the shop.
            bool listening = nm.IsListening;
            // A 10 px margin on every side, with the full height minus 20 px, so the scroll view
            // can take long bot lists.
            GUILayout.BeginArea(new Rect(10f, 10f, 470f, Screen.height - 20f), GUI.skin.box);
            // OnGUI is immediate mode, so the scroll offset has to be kept in a field between
            // passes or the view would jump back to the top.
            m_Scroll = GUILayout.BeginScrollView(m_Scroll);
            // Rich text is turned on so the <b> tag renders as bold instead of showing literally.
            GUILayout.Label("<b>AlsaTo</b>  (F2 hide)", new GUIStyle(GUI.skin.label) { richText = true });

            if (acc != null)
            {
                var p = acc.Profile;
                GUILayout.Label($"Account: {acc.Current}" + (p != null ? $"  {p.displayName}  {p.coins} coins  {p.kills} kills" : ""));
                if (!string.IsNullOrEmpty(acc.Message))
                {
                    GUILayout.Label(acc.Message);
                }
                if (p != null)
                {
                    GUILayout.Label($"Device check: {p.integrity}" + (string.IsNullOrEmpty(p.integrityDetail) ? "" : $" ({p.integrityDetail})"));
                }
                if (acc.Current == AccountService.State.Offline && GUILayout.Button("Retry sign-in"))
                {
                    acc.SignIn();
                }
                if (acc.Current == AccountService.State.NeedsOnboarding)
                {
                    var panel = FindAnyObjectByType<OnboardingPanel>(FindObjectsInactive.Include);
                    // Use the name typed on the in-world onboarding panel if one exists, even
                    // inactive; otherwise a generated name is used, with a number from 10 to 98
                    // because the int Range upper bound is exclusive.
                    string typed = panel != null ? panel.FighterName : "Desk Fighter " + UnityEngine.Random.Range(10, 99);
                    if (GUILayout.Button($"Create account as \"{typed}\""))
                    {
                        // Without a panel, the turn style falls back to "snap45"; the third
                        // argument is always "male" here.
                        acc.CompleteOnboarding(typed, panel != null ? panel.TurnStyle : "snap45", "male");
                    }
                }

                // The shop only shows while outside a room.
                if (p != null && acc.Current == AccountService.State.Ready && !listening)
                {
                    ShopGui(acc, p);
                }
            }
            GUILayout.Space(6f);

            // The matchmaker status wins while it has something to say and we are not yet a
            // connected client; otherwise the network service status is shown.
            GUILayout.Label(mm != null && !string.IsNullOrEmpty(mm.Status) && !nm.IsConnectedClient ? mm.Status : net.Status);
            if (!string.IsNullOrEmpty(net.JoinError))
            {
                GUILayout.Label(net.JoinError);
            }

            if (!listening)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Server", GUILayout.Width(60f));
                // TextField returns the edited text each pass, so storing it is what makes typing
                // stick; it does not reach the network service until a button is pressed.
                m_Address = GUILayout.TextField(m_Address, GUILayout.Width(220f));
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                GUILayout.Label("Password", GUILayout.Width(60f));
                m_Password = GUILayout.PasswordField(m_Password, '*', GUILayout.Width(220f));
                GUILayout.EndHorizontal();

                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Quick join"))
                {
                    // Quick join pushes both typed fields before joining, so edits made since
                    // Start take effect.
                    net.ServerAddress = m_Address;
                    net.Password = m_Password;
                    net.JoinRoom(0);
                }
                if (GUILayout.Button("Refresh rooms"))
                {
                    net.ServerAddress = m_Address;
                    // Browsing only needs the address; the password is not sent here.
                    net.BrowseRooms();
                }
                GUILayout.EndHorizontal();

                if (mm != null)
                {
                    foreach (var shard in mm.Shards)
                    {
                        GUILayout.BeginHorizontal();
                        // Rooms that did not answer show as offline with no counts, for example
                        // "Room 2: offline" instead of "Room 2: 3/8, 42 ms".
                        GUILayout.Label(shard.responded
                            ? $"Room {shard.shard}: {shard.players}/{shard.max}, {shard.pingMs:F0} ms"
                            : $"Room {shard.shard}: offline", GUILayout.Width(220f));
                        // GUI.enabled is global IMGUI state, so Join is greyed out for silent or
                        // full rooms and must be reset afterwards, or every later control would
                        // stay disabled.
                        GUI.enabled = shard.responded && !shard.Full;
                        if (GUILayout.Button("Join", GUILayout.Width(60f)))
                        {
                            // The shard number from the list picks the room; only the password is
                            // refreshed from the field first.
                            net.Password = m_Password;
                            net.JoinRoom(shard.shard);
                        }
                        GUI.enabled = true;
                        GUILayout.EndHorizontal();
                    }
                }
            }
            else
            {
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Leave room"))
                {
                    net.Leave();
                }
                if (GUILayout.Button($"Debug: {(CombatDebugView.Enabled ? "ON" : "OFF")} (F1)"))
                {
                    CombatDebugView.Toggle();
                }
                if (GUILayout.Button($"Gore: {(GoreFX.LocalGoreEnabled ? "ON" : "OFF")}"))
                {
                    GoreFX.LocalGoreEnabled = !GoreFX.LocalGoreEnabled;
                }
                if (NetworkPlayer.Local != null && GUILayout.Button("Kill me (K)"))
                {
                    NetworkPlayer.Local.DebugSuicideRpc();
                }
                GUILayout.EndHorizontal();

                // Per-body state (headless bots included) so the debug rig can be poked at without headsets.
                foreach (var np in NetworkPlayer.All)
                {
                    // Health is a network variable, so this shows the replicated snapshot for
                    // every body, headless bots included.
                    var h = np.Health.Value;
                    // Dead bodies show their wound description; living ones show health to one
                    // decimal over max with none, for example 37.46 of 100 prints "37.5/100".
                    string state = np.IsDead
                        ? "DEAD (" + WoundText.Describe(np.Life.Value.wound) + ")"
                        : $"{h.health:F1}/{h.maxHealth:F0}";
                    // "(you)" marks the locally owned human body; bots owned here are excluded.
                    // Bleed only appears above 0.01 HP/s.
                    GUILayout.Label($"{np.Name}{(np.IsOwner && !np.IsBot.Value ? " (you)" : "")}: {state}" +
                                    (h.bleedRate > 0.01f ? $"  bleed {h.bleedRate:F2} HP/s" : "") +
                                    $"  life #{np.Life.Value.lifeId}");
                }

                var local = LocalPlayerRig.Instance;
                if (local != null && local.blackout != null && local.blackout.IsBlack)
                {
                    GUILayout.Label($"<b>{local.blackout.Line}</b>  respawn in {local.blackout.SecondsLeft}",
                        new GUIStyle(GUI.skin.label) { richText = true });
                }

                // Clients show round-trip time to the server, whose Netcode client id is 0, plus
                // interpolation delay; both are seconds values converted to ms by multiplying by
                // 1000.
                if (!nm.IsServer)
                {
                    GUILayout.Label($"RTT {nm.NetworkConfig.NetworkTransport.GetCurrentRtt(0)} ms   remote view delay {NetClock.InterpolationDelay * 1000f:F0} ms");
                }
                else if (ServerCombat.Instance != null)
                {
                    // The host or server shows instead the combat delay and how many poses, blade
                    // hits and throws the server rejected.
                    GUILayout.Label($"Combat delay {ServerCombat.Instance.CombatDelay * 1000f:F0} ms   rejected poses {ServerCombat.Instance.RejectedPoses} blades {ServerCombat.Instance.RejectedBlades} throws {ServerCombat.Instance.RejectedThrows}");
                }
            }

            // Last server-approved contact, so injuries (blood, depth, severed bones) can be verified on flat screen.
            if (CombatFeedback.HasLastHit)
            {
                var h = CombatFeedback.LastHit;
                // Code 0 means nothing was severed; otherwise the bone enum value is the code
                // minus one, so code 3 prints Bone value 2.
                string extra = h.severedBoneCode != 0 ? $"  SEVERED {(Bone)(byte)(h.severedBoneCode - 1)}" : "";
                GUILayout.Label(
                    $"Last confirmed strike #{CombatFeedback.HitCount}: {(h.projectile ? "projectile " : "")}{(ImpactType)h.impactType} -> {(RegionType)h.region}{extra}\n" +
                    $"speed {h.contactSpeed:F1} m/s, energy {h.energy:F1} J, alignment {h.alignment:F2}\n" +
                    $"penetration {h.depthCm:F1} cm (path {h.pathDepthCm:F1}, energy {h.energyDepthCm:F1})\n" +
                    (h.blocked ? "BLOCKED" : $"damage {h.damage:F1}, bleed {h.bleedRate:F2}/s{(h.killed ? ", KILL" : "")}"));
            }

            // Static control reference for VR players, drawn on every pass whatever the connection
            // state.
            GUILayout.Label(
                "VR: grip = grab, A/X = recall weapons, Menu = boards / room menu,\n" +
                "hold B/Y or click L-stick = debug view, L-stick = move, R-stick = snap turn.\n" +
                "Bow: reach over your shoulder + grip for an arrow, nock on the string, pull, let go.\n" +
                "Crossbow: pull the string back to the latch, take a bolt, lay it on the rail, trigger.\n" +
                "Throw the axe by letting go mid-swing.");

            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        /// <summary>The catalogue as buttons: everything it sells, what is owned, and buy/equip.</summary>
        private static void ShopGui(AccountService acc, ProfileDto p)
        {
            // Without a catalogue the shop draws nothing at all, not even the loadout line.
            var cat = GameConfig.Instance.catalog;
            if (cat == null)
            {
                return;
            }
            GUILayout.Label($"Loadout: {cat.NameOf(p.primary)} + {cat.NameOf(p.secondary)}");
            foreach (var entry in cat.entries)
            {
                GUILayout.BeginHorizontal();
                bool owned = acc.Owns(entry.id);
                // Price comes from the account service rather than the catalogue entry.
                int price = acc.PriceOf(entry.id);
                GUILayout.Label(entry.displayName + " " + (owned ? "(owned)" : $"{price} coins"), GUILayout.Width(190f));
                // Every shop button is disabled while the account service is busy with a request.
                GUI.enabled = !acc.Busy;
                if (!owned)
                {
                    // Buy needs an idle service, a non-negative price and enough coins, so a
                    // 50-coin item with 40 coins in the purse is greyed out.
                    GUI.enabled = !acc.Busy && price >= 0 && p.coins >= price;
                    if (GUILayout.Button("Buy", GUILayout.Width(50f)))
                    {
                        acc.Buy(entry.id);
                    }
                }
                else
                {
                    // Shields never get a Primary button, only Secondary.
                    if (entry.kind != ItemKind.Shield && GUILayout.Button("Primary", GUILayout.Width(70f)))
                    {
                        // Making the current secondary the primary swaps the old primary into the
                        // secondary slot, so the same item is never equipped twice: with sword
                        // primary and axe secondary, making the axe primary gives axe + sword.
                        acc.Equip(entry.id, p.secondary == entry.id ? p.primary : p.secondary);
                    }
                    // The button is drawn before the check runs, so it still shows for the current
                    // primary, but clicking it does nothing.
                    if (GUILayout.Button("Secondary", GUILayout.Width(80f)) && entry.id != p.primary)
                    {
                        acc.Equip(p.primary, entry.id);
                    }
                }
                // Reset the global enabled flag so the next row and the rest of the window are not
                // left disabled.
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
        }
    }
}
