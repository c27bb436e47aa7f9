/*
 * Boots the game scene and drives the video capture hook the way a client would. The test shows
 * the tablet, checks where it sits relative to the head, and queries the hook's debug commands. It
 * then presses Record once before and once after a tracking ID is set, and hides the tablet to
 * stop the recording. Status text changes as soon as the ID is set, so it is read after each step.
 * The engine is reset in the finally block even when an assertion fails.
 */
using AlsaTo.Core;
using AlsaTo.Player;
using Liv.Lck;
using Liv.Lck.DependencyInjection;
using Liv.Lck.Settings;
using UnityEngine;
using Xunit;

namespace AlsaTo.Tests
{
    public class CaptureTests
    {
        // The video camera as a client starts it: the tablet comes out in front of the head, the pointer
        // answers its debug commands and presses Record (refused until the game has a LIV tracking ID), and
        // putting the tablet away stops the recording.
        [Fact]
        public void TabletShowsPressesRecordAndHidingStopsTheRecording()
        {
            try
            {
                EngineLoop.Boot(GameScene.Build);
                Assert.True(CaptureHook.Available);
                Assert.Equal("Waiting for this game's LIV tracking ID: it cannot record yet", CaptureHook.Status);

                CaptureHook.Toggle();
                Assert.True(CaptureHook.Shown);
                Transform head = LocalPlayerRig.Instance.headCamera.transform;
                Vector3 ahead = Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;
                Vector3 tablet = GameObject.Find("LCK Tablet").transform.position;
                // The expected spot is 0.45 m ahead along the head's forward flattened onto the
                // ground plane, then 0.2 m down, so the head's pitch does not raise or lower it; 1
                // cm of error is allowed.
                Assert.True((tablet - (head.position + ahead * 0.45f + Vector3.down * 0.2f)).magnitude < 0.01f);
                Frames(2);
                Assert.StartsWith("6 buttons:", CaptureHook.DebugCommand("list"));
                Assert.Contains("tablet out True", CaptureHook.DebugCommand("state"));
                Assert.Equal("no button named 'Nope'", CaptureHook.DebugCommand("press:Nope"));

                ILckService lck = LckDiContainer.Instance.GetService<ILckService>();
                Press("Record");
                // With no tracking ID the press goes through, but the service reports no
                // recording.
                Assert.False(lck.IsRecording().Result);

                LckSettings.Instance.TrackingId = "alsato-test";
                // Setting the ID alone switches the status text; no frame runs in between.
                Assert.Equal("Records video and photos to this PC", CaptureHook.Status);
                Press("Record");
                Assert.True(lck.IsRecording().Result);
                Assert.Equal("off", CaptureHook.DebugCommand("off"));

                CaptureHook.Toggle();
                Assert.False(CaptureHook.Shown);
                Assert.False(lck.IsRecording().Result);
            }
            finally
            {
                EngineLoop.Reset();
            }
        }

        static void Press(string button)
        {
            // The press is echoed with its in-use state and held for two frames, then released and
            // followed by two more frames.
            Assert.Equal($"press {button} (in use: False)", CaptureHook.DebugCommand("press:" + button));
            Frames(2);
            Assert.Equal("released", CaptureHook.DebugCommand("release"));
            Frames(2);
        }

        static void Frames(int n)
        {
            // Each frame advances the engine by a fixed 0.02 s.
            for (int i = 0; i < n; i++)
                EngineLoop.Frame(0.02f);
        }
    }
}
