using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using AlsaTo.Body;
using AlsaTo.Combat;
using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Feedback;
using AlsaTo.Net;
using AlsaTo.Phys;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace AlsaTo.Tests
{
    public class BodyTests
    {
        // The host's own fighter is drawn as the procedural mannequin: its parts hang on the skeleton's bones
        // under the names the mannequin gives them and stand where the solved pose puts them; the training
        // dummy beside the arena stands as a ragdoll held up, a hard blow knocks it down, it lies still where it
        // fell till its down time is up, and gets back up.
        [Fact]
        public void FighterIsBuiltOnItsSkeletonAndTheDummyIsKnockedDownAndGetsUp()
        {
            Host(me =>
            {
                Transform[] bones = me.avatar.bones;
                Assert.True(me.avatar.mannequin.Built);
                foreach (var (bone, part) in new[] { (Bone.Pelvis, "Pelvis"), (Bone.Chest, "Chest"), (Bone.Head, "Jaw"), (Bone.ForearmL, "Forearm"),
                             (Bone.HandR, "Palm"), (Bone.ThighL, "Thigh"), (Bone.FootR, "Heel") })
                    Assert.NotNull(Part(bones[(int)bone], part));
                Assert.Equal(5, bones[(int)Bone.HandL].GetComponentsInChildren<Transform>().Count(t => t.name.EndsWith("_2")));

                // Standing as the solved pose has it, once its feet have stepped under it: the head at eye height over them.
                Pump(() => false, 1.2f);
                Vector3 head = Part(bones[(int)Bone.Head], "Head").position, foot = Part(bones[(int)Bone.FootL], "Foot").position;
                // Head 1.4 to 1.75 m above the foot and within 0.4 m of it horizontally.
                Assert.InRange(head.y - foot.y, 1.4f, 1.75f);
                Assert.InRange(new Vector2(head.x - foot.x, head.z - foot.z).magnitude, 0f, 0.4f);

                // The dummy stands held up and falls to a hard enough blow.
                var dummy = Object.FindAnyObjectByType<TrainingDummy>();
                Pump(() => false, 1);
                Assert.True(HeadHeight(dummy) > 1.4f, dummy.Report());
                // 500 is hard enough that Down is set at once, inside the call.
                dummy.Impact(null, 500f);
                Assert.True(dummy.Down);
                Assert.True(Pump(() => HeadHeight(dummy) < 0.6f, 3), dummy.Report());
                // A knocked-down dummy leaves no corpse.
                Assert.Equal(0, Corpse.Count);
                Assert.True(Pump(() => !dummy.Down, 6), dummy.Report());
                // It gets up only after lying still: head below 0.6 m and no part faster than 0.1
                // m/s.
                Assert.True(HeadHeight(dummy) < 0.6f && FastestPart(dummy) < 0.1f, dummy.Report());
                Assert.True(Pump(() => HeadHeight(dummy) > 1.4f, 3), dummy.Report());
            });
        }

        // A server-confirmed cut into the upper arm: a wound decal laid on the arm's surface opens, and the
        // artery it struck pours a stream; with gore off, none of it.
        [Fact]
        public void ConfirmedCutOpensAWoundAndAnArteryStreams()
        {
            Host(me =>
            {
                AnatomyConfig anatomy = GameConfig.Instance.anatomy;
                Transform arm = me.avatar.bones[(int)Bone.UpperArmL];
                // A point on the upper arm's surface, given in the bone's own space.
                Vector3 point = arm.TransformPoint(new Vector3(-0.047f, 0.13f, 0f));
                var hit = new HitReport
                {
                    victimObjectId = me.NetworkObjectId, point = point, normal = -arm.right, bladeVelocity = arm.forward * 4f,
                    impactType = (byte)ImpactType.Slash, damage = 18f, bleedRate = 2f, depthCm = 2.5f,
                    volume = (byte)Array.FindIndex(anatomy.volumes, v => v.bone == Bone.UpperArmL), organMask = (ushort)(1 << (int)OrganType.Artery),
                };
                // With gore switched off the body only flinches.
                GoreFX.LocalGoreEnabled = false;
                try { me.HitReportRpc(hit); }
                finally { GoreFX.LocalGoreEnabled = true; }
                Assert.Empty(arm.GetComponentsInChildren<WoundDecal>());
                Assert.Empty(arm.GetComponentsInChildren<BloodStream>());

                me.HitReportRpc(hit);
                WoundDecal wound = arm.GetComponentsInChildren<WoundDecal>().First(w => w.name == "Wound");
                Assert.True(wound.enabled);
                foreach (Vector3 v in wound.GetComponent<MeshFilter>().sharedMesh.vertices)
                    Assert.InRange(new Vector2(v.x, v.z).magnitude, 0.03f, 0.06f);
                Pump(() => false, 0.5f);
                Assert.False(wound.enabled);
                Assert.NotEmpty(arm.GetComponentsInChildren<BloodStream>());
            });
        }

        // Cuts as the server records them: a forearm cut clean through flies off as a severed piece and leaves
        // a capped stump, a thigh cut most of the way hangs by its flap, and a cut neck throws the head.
        [Fact]
        public void CutsSeverHangAndBehead()
        {
            Host(me =>
            {
                // All three cuts take effect when the changed state is written back as one value.
                DismemberState cut = me.Dismember.Value;
                cut.ApplyCut(Bone.ForearmL, 0.5f, Vector3.up);
                cut.ApplyCut(Bone.ThighR, 0.4f, Vector3.up, hanging: true);
                cut.ApplyCut(Bone.Neck, 0.5f, Vector3.up);
                me.Dismember.Value = cut;

                var forearm = GameObject.Find("Severed_ForearmL").GetComponent<Rigidbody>();
                Assert.NotNull(GameObject.Find("Severed_Neck"));
                Assert.Equal(GameObject.Find("Severed_ThighR").GetComponent<Rigidbody>(), HangingLimb.PieceOf(me.avatar.transform, LimbChain.RightLeg));
                Assert.Equal(3, Part(me.avatar.bones[(int)Bone.ForearmL], "Forearm").GetComponent<MeshFilter>().sharedMesh.subMeshCount);
                Assert.False(Part(me.avatar.bones[(int)Bone.HandL], "Palm").GetComponent<MeshRenderer>().enabled);

                // The severed forearm must fall more than 5 cm in 0.3 s.
                float y = forearm.position.y;
                Pump(() => false, 0.3f);
                Assert.True(forearm.position.y < y - 0.05f);
            });
        }

        // A killing blow: the body falls as a ragdoll with the blow's impulse, and goes once its time is up.
        [Fact]
        public void DeathLeavesARagdollThatFallsAndIsRemoved()
        {
            Host(me =>
            {
                GoreConfig gore = GameConfig.Instance.gore;
                float lifetime = gore.corpseLifetime;
                // A 1 s lifetime so the removal can be seen; the config's value is restored in
                // finally.
                gore.corpseLifetime = 1f;
                try
                {
                    // Standing where it spawned first: killed while its body still slides there, the ragdoll is stretched.
                    Pump(() => false, 1.2f);
                    Vector3 chest = me.avatar.bones[(int)Bone.Chest].position;
                    GameSession.Instance.Kill(me, new FatalWound
                    {
                        cause = DeathCause.HealthDepleted, bone = (byte)Bone.Chest, point = chest, impulse = me.transform.forward * 60f,
                        region = FatalWound.None, organ = FatalWound.None, impactType = FatalWound.None, weapon = FatalWound.None,
                    });
                    Assert.Equal(1, Corpse.Count);
                    Corpse corpse = Object.FindObjectsByType<Corpse>(FindObjectsSortMode.None).First(c => c.name == "Corpse");
                    Rigidbody body = corpse.BodyOf(Bone.Chest);

                    Pump(() => false, 0.6f);
                    // The impulse is forward × 60, so the chest must land more than 0.1 m forward
                    // and 0.1 m lower.
                    Assert.True(Vector3.Dot(body.position - chest, me.transform.forward) > 0.1f);
                    Assert.True(body.position.y < chest.y - 0.1f);
                    Assert.True(Pump(() => Corpse.Count == 0 && corpse == null, 5));
                }
                finally
                {
                    gore.corpseLifetime = lifetime;
                }
            });
        }

        /// <summary>
        /// Reads the number out of the dummy's report text; the invariant culture keeps "." as the
        /// decimal point.
        /// </summary>
        static float HeadHeight(TrainingDummy d) => float.Parse(Regex.Match(d.Report(), @"head (-?[\d.]+) m").Groups[1].Value, CultureInfo.InvariantCulture);

        static float FastestPart(TrainingDummy d) => float.Parse(Regex.Match(d.Report(), @"fastest part (-?[\d.]+) m/s").Groups[1].Value, CultureInfo.InvariantCulture);

        static Transform Part(Transform bone, string name) => bone.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

        static void Host(Action<NetworkPlayer> test)
        {
            FieldInfo args = typeof(CommandLine).GetField("s_Args", BindingFlags.NonPublic | BindingFlags.Static);
            object saved = args.GetValue(null);
            args.SetValue(null, new[] { "game", "-port", GameProcess.FreePort().ToString() });
            try
            {
                EngineLoop.Boot(GameScene.Build);
                Assert.True(GameNetwork.Instance.StartHost());
                // The local player exists and has a pose to draw, within 5 s of game time.
                Assert.True(Pump(() => NetworkPlayer.Local != null && NetworkPlayer.Local.HasDisplayPose, 5));
                Pump(() => false, 0.2f);
                test(NetworkPlayer.Local);
            }
            finally
            {
                GameNetwork.Instance?.Leave();
                EngineLoop.Reset();
                args.SetValue(null, saved);
            }
        }

        // Frames of game time, until done or the time is up.
        static bool Pump(Func<bool> done, float seconds)
        {
            // Game time in 0.02 s frames with no sleeping; Pump(() => false, s) only advances
            // time.
            for (float t = 0f; t < seconds; t += 0.02f)
            {
                EngineLoop.Frame(0.02f);
                if (done()) return true;
            }
            // Also checked when seconds ≤ 0, where no frame runs.
            return done();
        }
    }
}
