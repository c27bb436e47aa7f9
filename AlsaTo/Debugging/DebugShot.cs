/*
 * Captures scripted screenshots. After scene load, a -shot argument, ignored on a dedicated
 * server, spawns a persistent Runner whose coroutine builds a hidden camera. For each -shotAt
 * time, counted from the coroutine's start, it waits, renders to a 1280×720 texture and writes a
 * PNG, then quits after the last one. While waiting it fires optional one-time events at their own
 * times: knocking a training dummy, throwing blood before the camera, toggling the capture camera
 * through CaptureHook, and sending queued -shotCam commands. Times are checked once per frame, so
 * each event and shot falls on the first frame at or after its time.
 */
using System.Globalization;
using System.IO;
using AlsaTo.Core;
using AlsaTo.Phys;
using AlsaTo.Player;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace AlsaTo.Debugging
{
    /// <summary>
    /// With -shot &lt;file&gt;, renders a dedicated camera to PNG at the times given by -shotAt
    /// and then quits. Camera position and target are relative to the lobby room.
    /// </summary>
    public static class DebugShot
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            string shot = CommandLine.Get("-shot");
            if (string.IsNullOrEmpty(shot) || Net.DedicatedServer.Active)
            {
                return;
            }
            GameObject host = new GameObject("DebugShot");
            // Kept across scene loads so the coroutine survives any load during the run.
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<Runner>().file = shot;
        }

        /// <summary>
        /// Expects exactly three comma-separated invariant-culture floats such as "1,2.5,-3"; a
        /// null, empty or malformed value gives the fallback.
        /// </summary>
        private static Vector3 Vec(string s, Vector3 fallback)
        {
            if (string.IsNullOrEmpty(s))
            {
                return fallback;
            }
            string[] p = s.Split(',');
            return p.Length == 3
                && float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                && float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)
                    ? new Vector3(x, y, z)
                    : fallback;
        }

        private sealed class Runner : MonoBehaviour
        {
            public string file;

            private System.Collections.IEnumerator Start()
            {
                // Coordinates are relative to the lobby room.
                LobbyRoom room = LobbyRoom.Instance;
                // Without a lobby room the offsets are measured from the world origin.
                Vector3 origin = room != null ? room.transform.position : Vector3.zero;
                Vector3 from = origin + Vec(CommandLine.Get("-shotFrom"), new Vector3(-0.4f, 1.9f, 0.6f));
                Vector3 look = origin + Vec(CommandLine.Get("-shotLook"), new Vector3(-3f, 0.8f, 1.6f));
                System.Collections.Generic.List<float> times = new System.Collections.Generic.List<float>();
                // Defaults to one shot at 6 s; entries that fail to parse are skipped, and if none
                // remain the loop below never runs and the app quits at once.
                foreach (string t in (CommandLine.Get("-shotAt") ?? "6").Split(','))
                {
                    if (float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                    {
                        times.Add(v);
                    }
                }
                times.Sort();
                // -shotKnock, -shotTablet and -shotBlood become −1 when absent or unparsable,
                // which turns that event off.
                float knockAt = float.TryParse(CommandLine.Get("-shotKnock"), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float kv) ? kv : -1f;

                GameObject camGo = new GameObject("DebugShotCamera");
                Camera cam = camGo.AddComponent<Camera>();
                // Disabled so it renders only through the explicit Render call below; its mask
                // leaves out the overlay and debug layers.
                cam.enabled = false;
                cam.fieldOfView = 60f;
                cam.nearClipPlane = 0.05f;
                cam.farClipPlane = 200f;
                cam.cullingMask = ~(Layers.Mask(Layers.Overlay) | Layers.Mask(Layers.DebugViz));
                camGo.transform.SetPositionAndRotation(from,
                    Quaternion.LookRotation(look - from, Vector3.up));
                var cameraData = camGo.AddComponent<UniversalAdditionalCameraData>();
                cameraData.renderPostProcessing = true;
                RenderTexture rt = new RenderTexture(1280, 720, 24);
                Texture2D tex = new Texture2D(1280, 720, TextureFormat.RGB24, false);

                float tabletAt = float.TryParse(CommandLine.Get("-shotTablet"), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float tv) ? tv : -1f;
                float start = Time.time;
                float bloodAt = float.TryParse(CommandLine.Get("-shotBlood"), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float bv) ? bv : -1f;
                bool knocked = false;
                bool tablet = false;
                bool blood = false;

                // -shotCam: TIME=command entries separated by ';', passed to the capture camera.
                var camCommands = new System.Collections.Generic.List<(float, string)>();
                // An entry needs text before '=' that parses as a time, e.g. "2.5=snap" sends
                // "snap" at 2.5 s; others are ignored. Sorting lets the wait loop consume them in
                // order with one index.
                foreach (string e in (CommandLine.Get("-shotCam") ?? "").Split(';'))
                {
                    int eq = e.IndexOf('=');
                    if (eq > 0 && float.TryParse(e.Substring(0, eq), NumberStyles.Float,
                        CultureInfo.InvariantCulture, out float at))
                    {
                        camCommands.Add((at, e.Substring(eq + 1).Trim()));
                    }
                }
                camCommands.Sort((a, b) => a.Item1.CompareTo(b.Item1));
                int camNext = 0;
                if (camCommands.Count > 0)
                {
                    // With any camera commands queued, the overlay layer is rendered too.
                    cam.cullingMask |= Layers.Mask(Layers.Overlay);
                }

                for (int i = 0; i < times.Count; i++)
                {
                    // Waits frame by frame until this shot's time; since the times are sorted,
                    // equal times give consecutive shots with no further wait.
                    while (Time.time - start < times[i])
                    {
                        if (!knocked && knockAt >= 0 && (Time.time - start) >= knockAt)
                        {
                            knocked = true;
                            TrainingDummy d = FindAnyObjectByType<TrainingDummy>();
                            if (d != null)
                            {
                                // The knock is marked done even when no dummy is found, so it is
                                // never retried.
                                d.Impact(null, 500f);
                            }
                            Debug.Log("[AlsaTo] shot: dummy knocked down" + (d == null ? " (no dummy found)" : ""));
                        }
                        if (!blood && bloodAt >= 0 && (Time.time - start) >= bloodAt)
                        {
                            blood = true;
                            // Blood thrown in front of the shot camera.
                            Transform ct = camGo.transform;
                            // Placed 1.4 m ahead of, 0.35 m left of and 0.1 m below the camera,
                            // and thrown toward its right.
                            Vector3 strike = ct.position + ct.forward * 1.4f - ct.right * 0.35f - ct.up * 0.1f;
                            Feedback.GoreFX.Gout(strike, ct.right + Vector3.up * 0.5f, 1.5f);
                            Feedback.GoreFX.Spurt(strike, ct.right + Vector3.up * 0.3f, 40f, 2.5f);
                            Debug.Log("[AlsaTo] shot: blood thrown, gore on: " + Feedback.GoreFX.On);
                        }
                        if (!tablet && tabletAt >= 0 && (Time.time - start) >= tabletAt)
                        {
                            tablet = true;
                            Debug.Log($"[AlsaTo] shot: camera available {CaptureHook.Available}, "
                                + $"status: {CaptureHook.Status}");
                            CaptureHook.Toggle();
                            Debug.Log($"[AlsaTo] shot: tablet shown {CaptureHook.Shown}");
                        }
                        // Every command already due runs in this frame, each logged with
                        // CaptureHook's reply.
                        while (camNext < camCommands.Count
                            && (Time.time - start) >= camCommands[camNext].Item1)
                        {
                            string c = camCommands[camNext++].Item2;
                            Debug.Log("[AlsaTo] shot: camera '" + c + "' -> " + CaptureHook.DebugCommand(c));
                        }
                        yield return null;
                    }
                    // Capture happens at the end of the frame, after its rendering.
                    yield return new WaitForEndOfFrame();
                    // -shotHead frames each shot from beside the local player's head.
                    if (CommandLine.Has("-shotHead"))
                    {
                        LocalPlayerRig r = LocalPlayerRig.Instance;
                        if (r != null && r.headCamera != null)
                        {
                            Transform head = r.headCamera.transform;
                            // The flattened head forward keeps the camera level: it sits 0.12 m
                            // behind, 0.22 m right of and 0.05 m above the head, and looks at a
                            // point 0.45 m ahead and 0.2 m below it.
                            Vector3 flatForward = Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;
                            Vector3 right = Vector3.Cross(Vector3.up, flatForward);
                            Vector3 pos = head.position - flatForward * 0.12f + right * 0.22f + Vector3.up * 0.05f;
                            camGo.transform.SetPositionAndRotation(pos,
                                Quaternion.LookRotation(head.position + flatForward * 0.45f + Vector3.down * 0.2f - pos, Vector3.up));
                        }
                    }
                    cam.targetTexture = rt;
                    cam.Render();
                    // ReadPixels reads from the active render texture, so rt is made active for
                    // the copy and the previous one is restored after.
                    RenderTexture prev = RenderTexture.active;
                    RenderTexture.active = rt;
                    tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
                    tex.Apply();
                    RenderTexture.active = prev;
                    cam.targetTexture = null;
                    // A single time writes to the given path; several add the index, e.g.
                    // shots/a.png with three times gives shots/a_0.png to shots/a_2.png.
                    string path = times.Count == 1
                        ? file
                        : Path.Combine(Path.GetDirectoryName(file) ?? "",
                            Path.GetFileNameWithoutExtension(file) + "_" + i + Path.GetExtension(file));
                    File.WriteAllBytes(path, tex.EncodeToPNG());
                    TrainingDummy dummy = FindAnyObjectByType<TrainingDummy>();
                    Debug.Log($"[AlsaTo] shot {i} at {times[i]:F1} s -> {path}"
                        + (dummy != null ? $" (dummy {dummy.Report()})" : ""));
                }
                Application.Quit(0);
            }
        }
    }
}
