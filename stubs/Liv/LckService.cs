// Stand-in for the LIV creator kit (Liv.Lck) 1.4.7: its recording service, the container that hands it out and
// the settings holding the game's LIV tracking ID. No video is encoded or written: recording is a state that
// starts only once the game has a tracking ID and stops when asked.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Liv.Lck.Settings;
using UnityEngine;

namespace Liv.Lck
{
    public interface ILckService
    {
        Task<bool> IsRecording();
        void StartRecording();
        void StopRecording();
    }

    internal sealed class LckService : ILckService
    {
        private bool m_Recording;

        public Task<bool> IsRecording() => Task.FromResult(m_Recording);

        public void StartRecording()
        {
            LckSettings settings = LckSettings.Instance;
            if (settings == null || string.IsNullOrEmpty(settings.TrackingId))
            {
                Debug.LogWarning("[LCK] No tracking ID: recording refused");
                return;
            }
            m_Recording = true;
            Debug.Log("[LCK] Recording started");
        }

        public void StopRecording()
        {
            if (!m_Recording)
            {
                return;
            }
            m_Recording = false;
            Debug.Log("[LCK] Recording stopped");
        }
    }
}

namespace Liv.Lck.DependencyInjection
{
    public sealed class LckDiContainer
    {
        private readonly Dictionary<Type, object> m_Services = new Dictionary<Type, object>();

        public static LckDiContainer Instance { get; internal set; }

        internal void AddService<T>(T service) => m_Services[typeof(T)] = service;

        public bool HasService<T>() => m_Services.ContainsKey(typeof(T));

        public T GetService<T>() => (T)m_Services[typeof(T)];
    }
}

namespace Liv.Lck.Settings
{
    /// <summary>The kit's settings asset. The game sets no tracking ID, so it is empty.</summary>
    public sealed class LckSettings : ScriptableObject
    {
        public string TrackingId = "";

        public static LckSettings Instance { get; internal set; }
    }
}
