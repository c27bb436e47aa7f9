// Part of the Unity engine stand-in: the microphone. It has one stand-in device. While it records, its
// looping clip fills in real time from the WAV file the setting names (`-micwav FILE` on the command line,
// else the environment variable ALSATO_MIC_WAV), mixed to mono, resampled to the asked rate and repeated;
// without a WAV it records silence.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class Microphone
    {
        static readonly string[] s_Devices = { "AlsaTo stand-in microphone" };

        static AudioClip s_Clip;
        static bool s_Loop;
        static double s_StartedAt;
        static long s_Written;
        static float[] s_Wav;
        static int s_WavRate;

        public static string[] devices => s_Devices;

        /// <summary>Zero for both: the device takes any rate.</summary>
        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq)
        {
            minFreq = 0;
            maxFreq = 0;
        }

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            s_Clip = AudioClip.Create(deviceName, lengthSec * frequency, 1, frequency, false);
            s_Loop = loop;
            s_StartedAt = Time.realtimeSinceStartupAsDouble;
            s_Written = 0;
            s_Wav = null;
            string path = Core.CommandLineFlags.Get("-micwav") ?? Environment.GetEnvironmentVariable("ALSATO_MIC_WAV");
            if (!string.IsNullOrEmpty(path))
            {
                try
                {
                    s_Wav = ReadWav(path, out s_WavRate);
                }
                catch (Exception e) when (e is IOException || e is InvalidDataException || e is UnauthorizedAccessException)
                {
                    Debug.LogWarning($"Microphone: cannot read WAV '{path}' ({e.Message}); recording silence");
                }
            }
            return s_Clip;
        }

        public static void End(string deviceName) => s_Clip = null;

        /// <summary>The frame the recording has reached in its clip; records up to now first.</summary>
        public static int GetPosition(string deviceName)
        {
            if (s_Clip == null)
                return 0;
            int n = s_Clip.samples;
            long due = (long)((Time.realtimeSinceStartupAsDouble - s_StartedAt) * s_Clip.frequency);
            if (!s_Loop)
                due = Math.Min(due, n);
            s_Written = Math.Max(s_Written, due - n);
            for (; s_Written < due; s_Written++)
                s_Clip.m_Data[s_Written % n] = s_Wav != null && s_Wav.Length > 0 ? WavAt(s_Written * (double)s_WavRate / s_Clip.frequency) : 0f;
            return s_Loop ? (int)(due % n) : (int)due;
        }

        // The repeated WAV at a fractional source frame, linearly interpolated.
        static float WavAt(double t)
        {
            int len = s_Wav.Length;
            long i = (long)t;
            float f = (float)(t - i);
            return s_Wav[i % len] * (1f - f) + s_Wav[(i + 1) % len] * f;
        }

        // A RIFF/WAVE reader: 16-bit PCM or 32-bit float (plain or extensible), any channel count mixed to mono.
        static float[] ReadWav(string path, out int rate)
        {
            using var r = new BinaryReader(File.OpenRead(path));
            if (Tag(r) != "RIFF" || r.ReadInt32() < 0 || Tag(r) != "WAVE")
                throw new InvalidDataException("not a RIFF/WAVE file");
            int format = 0, channels = 0, bits = 0;
            rate = 0;
            while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
            {
                string id = Tag(r);
                int size = r.ReadInt32();
                long next = r.BaseStream.Position + size + (size & 1);
                if (id == "fmt ")
                {
                    format = r.ReadUInt16();
                    channels = r.ReadUInt16();
                    rate = r.ReadInt32();
                    r.ReadInt32();
                    r.ReadUInt16();
                    bits = r.ReadUInt16();
                    if (format == 0xFFFE && size >= 40)
                    {
                        r.ReadBytes(8);
                        format = r.ReadUInt16();
                    }
                }
                else if (id == "data")
                {
                    bool pcm16 = format == 1 && bits == 16, float32 = format == 3 && bits == 32;
                    if (channels <= 0 || rate <= 0 || !(pcm16 || float32))
                        throw new InvalidDataException($"unsupported format {format}, {bits} bits, {channels} channels");
                    int width = bits / 8;
                    byte[] bytes = r.ReadBytes(size);
                    var mono = new float[bytes.Length / (width * channels)];
                    for (int f = 0, o = 0; f < mono.Length; f++)
                    {
                        float sum = 0f;
                        for (int c = 0; c < channels; c++, o += width)
                            sum += pcm16 ? BitConverter.ToInt16(bytes, o) / 32768f : BitConverter.ToSingle(bytes, o);
                        mono[f] = sum / channels;
                    }
                    return mono;
                }
                r.BaseStream.Position = next;
            }
            throw new InvalidDataException("no data chunk");
        }

        static string Tag(BinaryReader r) => Encoding.ASCII.GetString(r.ReadBytes(4));
    }
}
