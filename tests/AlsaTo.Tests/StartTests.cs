/*
 * Checks startup. A dedicated server process keeps running after bootstrap. Bootstrap sets the
 * physics rate and layer collisions before the scene is built. Flag lookup ignores case and falls
 * back to defaults, and the default config builds the anatomy. The assembly attribute below turns
 * off parallel test runs for the whole test assembly, because tests swap CommandLine's static
 * arguments and boot the shared EngineLoop.
 */
using System.Reflection;
using AlsaTo.Config;
using AlsaTo.Core;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlsaTo.Tests
{
    public class StartTests
    {
        [Fact]
        public void ServerStartRunsBootstrapAndKeepsRunning()
        {
            using var server = new GameProcess("-server");
            Assert.NotNull(server.WaitFor("[AlsaTo] Dedicated server mode"));
            // After the mode message, a 500 ms wait followed by HasExited being false shows the
            // server did not quit right after bootstrap.
            System.Threading.Thread.Sleep(500);
            Assert.False(server.HasExited, server.Output);
        }

        [Fact]
        public void BootstrapSetsPhysicsRateAndCollisionMatrixBeforeTheScene()
        {
            float fixedStepInScene = 0f;
            // The scene-build callback records Time.fixedDeltaTime as it stands while the scene is
            // built. Seeing 1/90 s, to 5 decimal places, proves the rate was set before.
            EngineLoop.Boot(() => fixedStepInScene = Time.fixedDeltaTime);
            Assert.Equal(1f / 90f, fixedStepInScene, 5);
            Assert.True(Physics.GetIgnoreLayerCollision(Layers.Weapon, Layers.Interactor));
            Assert.False(Physics.GetIgnoreLayerCollision(Layers.Weapon, Layers.Default));
            Assert.False(Physics.GetIgnoreLayerCollision(Layers.Prop, Layers.RemoteBody));
        }

        [Fact]
        public void CommandLineReadsFlagsCaseInsensitivelyWithFallback()
        {
            FieldInfo args = typeof(CommandLine).GetField("s_Args", BindingFlags.NonPublic | BindingFlags.Static);
            object saved = args.GetValue(null);
            try
            {
                args.SetValue(null, new[] { "game", "-Server", "-port", "7790", "-connect" });
                Assert.True(CommandLine.Has("-server"));
                Assert.False(CommandLine.Has("-dummy"));
                // Flags match whatever their case: "-PORT" finds "-port", and "-server" finds
                // "-Server".
                Assert.Equal("7790", CommandLine.Get("-PORT"));
                Assert.Equal("127.0.0.1", CommandLine.Get("-connect", "127.0.0.1"));
                // Without a fallback, a flag that is absent yields null.
                Assert.Null(CommandLine.Get("-backend"));
            }
            finally
            {
                args.SetValue(null, saved);
            }
        }

        [Fact]
        public void DefaultConfigBuildsTheAnatomy()
        {
            GameConfig cfg = GameConfig.CreateDefault();
            AnatomyConfig a = cfg.anatomy;
            foreach (RegionType r in new[] { RegionType.Head, RegionType.Neck, RegionType.Torso, RegionType.Arm, RegionType.Leg })
                Assert.Equal(r, a.Region(r).region);
            Assert.False(a.Region(RegionType.Head).severable);
            Assert.True(a.Region(RegionType.Neck).severable);

            Assert.Equal(OrganConsequence.InstantKill, a.Organ(OrganType.Brain).consequence);
            Assert.Equal(OrganConsequence.None, a.Organ(OrganType.Heart).consequence);
            Assert.Equal(9f, a.Organ(OrganType.Heart).bleedRate);

            Assert.Contains(a.volumes, v => v.name == "Abdomen" && v.bone == Bone.Pelvis && v.region == RegionType.Torso);
            Assert.Contains(a.volumes, v => v.name == "UpperArmL" && v.bone == Bone.UpperArmL && v.region == RegionType.Arm);
            Assert.Contains(a.organVolumes, v => v.name == "Liver" && v.bone == Bone.Pelvis && v.organ == OrganType.Liver);
            Assert.Contains(a.organVolumes, v => v.name == "BrachialR" && v.bone == Bone.UpperArmR && v.organ == OrganType.Artery);
            // Every volume's bone lies below Bone.Count, so it is a valid index into the bone
            // range.
            Assert.All(a.volumes, v => Assert.True(v.bone < Bone.Count));
        }
    }
}
