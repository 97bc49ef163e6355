// Stand-in for Unity's audio (UnityEngine, UnityEngine.Audio, UnityEngine.Networking): clips, sources,
// mixer groups, the microphone and the loading of Ogg Vorbis files. The files are decoded for real
// with NVorbis; there is no sound device: a source prints what it plays, and the host says what each
// microphone hears.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN, OGGVORBIS, WAV }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        internal float[] data;
        internal Action fill;

        public int channels { get; internal set; }
        public int frequency { get; internal set; }
        public int samples { get; internal set; }
        public float length => samples / (float)frequency;

        public bool GetData(float[] buffer, int offsetSamples)
        {
            fill?.Invoke();
            for (int i = 0; i < buffer.Length; i++) buffer[i] = data[(offsetSamples * channels + i) % data.Length];
            return true;
        }
    }

    public class AudioSource : Component
    {
        float _end = -1f;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float reverbZoneMix { get; set; } = 1f;
        public bool loop { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying => _end >= 0f && (loop || Time.time < _end);

        public void Play()
        {
            _end = Time.time + clip.length / Math.Max(0.01f, pitch);
            Console.WriteLine($"[Audio] plays {clip.name} at volume {volume:0.000} at {transform.position} on {outputAudioMixerGroup?.name ?? "no mixer group"}");
        }

        public void Stop() { _end = -1f; }
    }

    public static class Microphone
    {
        class Recording
        {
            public AudioClip clip;
            public Func<double, float> hears;
            public double start;
            public long written;

            // Writes what the device heard up to now into the looping clip.
            public void Fill()
            {
                long upTo = (long)((Time.unscaledTime - start) * clip.frequency);
                for (; written < upTo; written++) clip.data[written % clip.data.Length] = hears(start + written / (double)clip.frequency);
            }
        }

        static readonly Dictionary<string, Recording> Recordings = new Dictionary<string, Recording>();

        // Host side: the devices, the first being the default, and what each hears: its sample at a
        // time (Time.unscaledTime, in seconds).
        public static readonly List<(string name, Func<double, float> hears)> plugged = new List<(string, Func<double, float>)>();

        public static string[] devices => plugged.Select(p => p.name).ToArray();

        static string Resolve(string deviceName) =>
            string.IsNullOrEmpty(deviceName) ? plugged.Select(p => p.name).FirstOrDefault() ?? "" : deviceName;

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            string name = Resolve(deviceName);
            int i = plugged.FindIndex(p => p.name == name);
            if (i < 0) { Debug.LogError("Microphone.Start: no device '" + deviceName + "'"); return null; }
            // The loop argument is ignored, and the clip is always written round and round. In
            // Unity, a recording started with loop false stops once the clip is full.
            AudioClip clip = new AudioClip { name = "Microphone", channels = 1, frequency = frequency, samples = lengthSec * frequency, data = new float[lengthSec * frequency] };
            Recording r = new Recording { clip = clip, hears = plugged[i].hears, start = Time.unscaledTime };
            clip.fill = r.Fill;
            Recordings[name] = r;
            Console.WriteLine($"[Microphone] recording '{name}' at {frequency} Hz");
            return clip;
        }

        public static int GetPosition(string deviceName)
        {
            if (!Recordings.TryGetValue(Resolve(deviceName), out Recording r)) return 0;
            r.Fill();
            return (int)(r.written % r.clip.data.Length);
        }

        public static bool IsRecording(string deviceName) => Recordings.ContainsKey(Resolve(deviceName));

        public static void End(string deviceName)
        {
            if (Recordings.Remove(Resolve(deviceName))) Console.WriteLine($"[Microphone] stopped '{Resolve(deviceName)}'");
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        readonly string _uri;
        internal AudioClip clip;

        internal UnityWebRequest(string uri) { _uri = uri; }

        public Result result { get; private set; }
        public string error { get; private set; }

        // Decodes the whole file at once; the operation is done when the routine next looks.
        public AsyncOperation SendWebRequest()
        {
            // The file is decoded before the call returns, so result is already set. In Unity,
            // result stays InProgress until the request completes on a later frame.
            try
            {
                using (NVorbis.VorbisReader reader = new NVorbis.VorbisReader(new Uri(_uri).LocalPath))
                {
                    float[] data = new float[reader.TotalSamples * reader.Channels];
                    int read = reader.ReadSamples(data, 0, data.Length);
                    clip = new AudioClip { channels = reader.Channels, frequency = reader.SampleRate, samples = read / reader.Channels, data = data };
                }
                result = Result.Success;
            }
            catch (Exception e)
            {
                result = e is System.IO.IOException ? Result.ConnectionError : Result.DataProcessingError;
                error = e.Message;
            }
            return new AsyncOperation { isDone = true };
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// The audioType argument is ignored, and every file is read as Ogg Vorbis. Unity picks the
        /// decoder from it.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri);
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}
