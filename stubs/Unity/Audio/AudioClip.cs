// Stand-in for the Unity engine (not Unity's code): audio, clips that keep their samples, written from the game's calls.
using System;

namespace UnityEngine
{
    public enum AudioClipLoadType { DecompressOnLoad = 0, CompressedInMemory = 1, Streaming = 2 }

    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }

    public sealed class AudioClip : Object
    {
        float[] data;

        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioClipLoadType loadType { get; private set; }
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        // lengthSamples counts sample frames; the data holds channels interleaved values per frame.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("AudioClip.Create: length must be greater than zero", nameof(lengthSamples));
            if (channels <= 0) throw new ArgumentException("AudioClip.Create: channel count must be greater than zero", nameof(channels));
            if (frequency <= 0) throw new ArgumentException("AudioClip.Create: frequency must be greater than zero", nameof(frequency));
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                loadType = stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad,
                data = new float[lengthSamples * channels],
            };
        }

        public bool LoadAudioData() => true;

        // Writes interleaved values from frame offsetSamples on, wrapping round to the start; a streamed clip holds none.
        public bool SetData(float[] values, int offsetSamples)
        {
            if (values == null || loadType == AudioClipLoadType.Streaming || offsetSamples < 0) return false;
            int start = offsetSamples % samples * channels, n = Math.Min(values.Length, data.Length);
            for (int i = 0; i < n; i++) data[(start + i) % data.Length] = values[i];
            return true;
        }

        // Reads interleaved values from frame offsetSamples on, wrapping round to the start; a streamed clip holds none.
        public bool GetData(float[] values, int offsetSamples)
        {
            if (values == null || loadType == AudioClipLoadType.Streaming || offsetSamples < 0) return false;
            int start = offsetSamples % samples * channels;
            for (int i = 0; i < values.Length; i++) values[i] = data[(start + i) % data.Length];
            return true;
        }
    }
}
