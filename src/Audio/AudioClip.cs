/*
 * A decoded sound held fully in memory as interleaved float32 PCM. Clips are immutable once
 * built, so one instance can be cached by SoundLibraryService and played by many mixer voices at
 * the same time.
 */
using System;

namespace FenroRio.Audio
{
    /// <summary>
    /// 解码后的音效片段：交错排列的 float32 PCM（-1..1），附带采样率与声道数。
    /// </summary>
    public sealed class AudioClip
    {
        /// <summary>Interleaved samples, Channels values per frame.</summary>
        public float[] Samples { get; }
        public int SampleRate { get; }
        public int Channels { get; }
        /// <summary>Number of whole frames, i.e. samples per channel.</summary>
        public int FrameCount { get; }

        public AudioClip(float[] pcm, int sampleRate, int channels)
        {
            if (pcm is null) throw new ArgumentNullException(nameof(pcm));
            if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
            if (channels <= 0) throw new ArgumentOutOfRangeException(nameof(channels));
            Samples = pcm;
            SampleRate = sampleRate;
            Channels = channels;
            FrameCount = pcm.Length / channels;
        }
    }
}
