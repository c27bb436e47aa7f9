// Part of the Unity engine stand-in: the audio listener (plain: no audio output).
namespace UnityEngine
{
    public sealed class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
    }
}
