/*
 * Mixer rules (polyphony, voice end, headroom and soft clip, pan, pitch) and the WAV loader's
 * accepted and rejected input.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using FenroRio.Audio;
using NAudio.Wave;
using Xunit;

namespace FenroRio.Tests;

public class AudioTests
{
    /// <summary>
    /// Writes a mono IEEE-float WAV at the mixer's output rate, holding frames copies of value,
    /// into memory with NAudio, then decodes it through WavLoader so test clips take the same load
    /// path as files. The writer is disposed before ToArray so the header sizes are filled in, and
    /// ToArray still works on the closed MemoryStream.
    /// </summary>
    private static AudioClip Constant(float value, int frames)
    {
        var wav = new MemoryStream();
        using (var writer = new WaveFileWriter(wav, WaveFormat.CreateIeeeFloatWaveFormat(PolyphonicMixerEngine.OutputSampleRate, 1)))
            writer.WriteSamples(Enumerable.Repeat(value, frames).ToArray(), 0, frames);
        return WavLoader.LoadFromBytes(wav.ToArray());
    }

    [Fact]
    public void Mixer_OverlappingVoicesMixAndEndWithTheirClip()
    {
        using var mixer = new PolyphonicMixerEngine(autoInit: false);
        var clip = Constant(0.4f, 100);
        mixer.Trigger(clip, 0, 0, 0);
        mixer.Trigger(clip, 0, 0, 0);
        Assert.Equal(2, mixer.ActiveVoiceCount);
        // The buffer is interleaved stereo: 120 floats is 60 frames. The first Read covers frames
        // 0–59 and the second covers 60–119, so the 100-frame clip ends inside the second read.
        var buf = new float[2 * 60];
        mixer.Read(buf);
        // 0.4 + 0.4 through the 0.5 headroom stays below the knee.
        Assert.Equal(0.4f, buf[0], 3);
        mixer.Read(buf);
        // Both voices are gone once their 100 frames have been read, not only when the buffer
        // ends.
        Assert.Equal(0, mixer.ActiveVoiceCount);
        // Index 2 * 50 of the second read is output frame 110, which is past the clip's end, so it
        // must be exact silence.
        Assert.Equal(0f, buf[2 * 50]);
    }

    [Fact]
    public void Mixer_PanAndPitch()
    {
        using var mixer = new PolyphonicMixerEngine(autoInit: false);
        // The second argument is the pitch in semitones and the last is the pan, where -1 is hard
        // left.
        mixer.Trigger(Constant(0.5f, 200), 12, 0, -1f);
        var buf = new float[2 * 120];
        mixer.Read(buf);
        // A single 0.5 voice through the 0.5 headroom gives 0.25 on the left. The right sample is
        // exactly zero at full left pan.
        Assert.Equal(0.25f, buf[0], 3);
        Assert.Equal(0f, buf[1]);
        // +12 semitones reads two source frames per output frame: 200 frames end by frame 100.
        Assert.Equal(0, mixer.ActiveVoiceCount);
        Assert.Equal(0f, buf[2 * 100]);
    }

    [Fact]
    public void SoftClip_LinearBelowKneeAndBoundedAbove()
    {
        Assert.Equal(0.5f, PolyphonicMixerEngine.SoftClip(0.5f));
        Assert.Equal(-0.5f, PolyphonicMixerEngine.SoftClip(-0.5f));
        float loud = PolyphonicMixerEngine.SoftClip(5f);
        // At 5 the output approaches 1 without reaching it. SoftClip(-x) equals -SoftClip(x), so
        // the curve is odd.
        Assert.InRange(loud, 0.9f, 0.9999f);
        Assert.Equal(-loud, PolyphonicMixerEngine.SoftClip(-5f));
    }

    [Fact]
    public void Mixer_ThroughWaveProviderIsSilentAfterTheVoice()
    {
        using var mixer = new PolyphonicMixerEngine(autoInit: false);
        var provider = mixer.ToWaveProvider();
        // 960 * 4 bytes is 960 floats, or 480 stereo frames. Two reads span 960 frames, so the
        // 400-frame voice ends within the first read and the second buffer must hold only zeros.
        var bytes = new byte[960 * 4];
        mixer.Trigger(Constant(0.8f, 400), 0, 0, 0);
        provider.Read(bytes, 0, bytes.Length);
        provider.Read(bytes, 0, bytes.Length);
        Assert.All(Enumerable.Range(0, 960), i => Assert.Equal(0f, BitConverter.ToSingle(bytes, i * 4)));
    }

    [Fact]
    public void WavLoader_Decodes16BitStereo()
    {
        var wav = new MemoryStream();
        using (var writer = new WaveFileWriter(wav, new WaveFormat(44100, 16, 2)))
            writer.Write(new byte[] { 0x00, 0x40, 0x00, 0xC0 }, 0, 4);
        var clip = WavLoader.LoadFromBytes(wav.ToArray());
        Assert.Equal(2, clip.Channels);
        // The clip keeps the file's own rate; the loader does not resample to the mixer rate.
        Assert.Equal(44100, clip.SampleRate);
        Assert.Equal(1, clip.FrameCount);
        Assert.Equal(new[] { 0.5f, -0.5f }, clip.Samples);
    }

    [Fact]
    public void WavLoader_RejectsNonWavData()
    {
        // The first input has a RIFF header with no WAVE form, and the second is too short for any
        // header. Both must fail with InvalidDataException rather than some other exception.
        Assert.Throws<InvalidDataException>(() => WavLoader.LoadFromBytes(Encoding.ASCII.GetBytes("RIFF----not a wave file at all")));
        Assert.Throws<InvalidDataException>(() => WavLoader.LoadFromBytes(new byte[3]));
    }
}
