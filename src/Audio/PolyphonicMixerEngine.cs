/*
 * The real-time sound engine. Every Trigger adds an independent voice, so overlapping key sounds
 * really mix instead of cutting each other off. Each voice carries its own pitch (a playback-rate
 * step of 2^(semitones/12), with linear interpolation), gain in dB and balance pan. The sum is
 * scaled by a fixed -6 dB headroom and passed through a soft-clip limiter that stays linear for
 * ordinary levels and never reaches full scale, so a chord of many voices cannot clip. Finished
 * voices are removed during Read, and with no voices the output is exact zeros. The engine is an
 * NAudio ISampleProvider (48 kHz stereo float) and, when asked, opens the output device through
 * WASAPI shared mode, falling back to WinMM; a failure is kept in InitError and mixing still
 * works when read by hand.
 */
using System;
using System.Collections.Generic;
using FenroRio.Compat;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace FenroRio.Audio
{
    /// <summary>一个可用的音频输出设备（WASAPI 端点）。</summary>
    public sealed class AudioOutputDevice
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public bool IsDefault { get; set; }
    }

    /// <summary>
    /// 复音混音引擎：多个按键音效真正并行叠加，每个声部独立变调 / 增益 / 声像，带软削波限幅器。
    /// </summary>
    public sealed class PolyphonicMixerEngine : ISampleProvider, IDisposable
    {
        public const int OutputSampleRate = 48000;
        public const int OutputChannels = 2;
        /// <summary>Mix bus headroom, -6.02 dB, applied to the sum before the limiter.</summary>
        public const float Headroom = 0.5f;
        /// <summary>Oldest voices are dropped beyond this many, e.g. while a key auto-repeats.</summary>
        public const int MaxVoices = 64;
        /// <summary>Below this level the limiter passes samples through unchanged.</summary>
        private const float LimiterKnee = 0.6f;

        private sealed class Voice
        {
            public AudioClip Clip = null!;
            public double Position;
            public double Step;
            public float GainLeft;
            public float GainRight;
        }

        private readonly object _sync = new object();
        private readonly List<Voice> _voices = new List<Voice>();
        private IWavePlayer? _output;

        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(OutputSampleRate, OutputChannels);

        /// <summary>True while an output device is playing this mixer.</summary>
        public bool IsRunning { get; private set; }
        /// <summary>The last device error, or null once a device has started.</summary>
        public string? InitError { get; private set; }
        public string ActiveDeviceName { get; private set; } = "未启动";
        public string EngineInfo { get; private set; } = "未启动音频输出";

        public int ActiveVoiceCount
        {
            get { lock (_sync) return _voices.Count; }
        }

        /// <param name="autoInit">True opens the output device at once; false only mixes on Read.</param>
        /// <param name="deviceId">WASAPI 设备 id；空则为系统默认设备。</param>
        public PolyphonicMixerEngine(bool autoInit = true, string? deviceId = null)
        {
            if (autoInit) StartAudioDevice(deviceId);
        }

        /// <summary>
        /// 触发一个新声部。semis 为半音变调（+12 = 两倍速），gainDb 为增益，pan 为 -1（左）到 1（右）。
        /// </summary>
        public void Trigger(AudioClip clip, double semis, float gainDb, float pan)
        {
            if (clip is null || clip.FrameCount == 0) return;
            float gain = (float)Math.Pow(10.0, gainDb / 20.0);
            pan = CompatUtil.Clamp(pan, -1f, 1f);
            var voice = new Voice
            {
                Clip = clip,
                Step = clip.SampleRate / (double)OutputSampleRate * Math.Pow(2.0, semis / 12.0),
                // Balance law: the centre keeps both sides at unity, and panning only turns the
                // opposite side down.
                GainLeft = gain * Math.Min(1f, 1f - pan),
                GainRight = gain * Math.Min(1f, 1f + pan),
            };
            if (!CompatUtil.IsFinite((float)voice.Step) || voice.Step <= 0) return;
            lock (_sync)
            {
                if (_voices.Count >= MaxVoices) _voices.RemoveAt(0);
                _voices.Add(voice);
            }
        }

        /// <summary>立即停止所有正在播放的声部。</summary>
        public void StopAll()
        {
            lock (_sync) _voices.Clear();
        }

        /// <summary>Fills the whole buffer with the next interleaved stereo samples.</summary>
        public int Read(float[] buffer) => Read(buffer, 0, buffer.Length);

        public int Read(float[] buffer, int offset, int count)
        {
            // An element loop, not Array.Clear: NAudio's WaveBuffer hands in a byte[] viewed as
            // float[], and Array.Clear on it would clear only a quarter of the samples.
            for (int i = offset; i < offset + count; i++) buffer[i] = 0f;
            int frames = count / OutputChannels;
            lock (_sync)
            {
                if (_voices.Count == 0) return count;
                for (int v = _voices.Count - 1; v >= 0; v--)
                {
                    if (MixVoice(_voices[v], buffer, offset, frames))
                        _voices.RemoveAt(v);
                }
            }
            for (int i = offset; i < offset + frames * OutputChannels; i++)
                buffer[i] = SoftClip(buffer[i] * Headroom);
            return count;
        }

        /// <summary>Adds one voice into the buffer and returns true once it has played to its end.</summary>
        private static bool MixVoice(Voice voice, float[] buffer, int offset, int frames)
        {
            var clip = voice.Clip;
            float[] pcm = clip.Samples;
            int ch = clip.Channels;
            int last = clip.FrameCount - 1;
            for (int f = 0; f < frames; f++)
            {
                int i0 = (int)voice.Position;
                if (i0 > last) return true;
                float frac = (float)(voice.Position - i0);
                int i1 = i0 < last ? i0 + 1 : i0;
                float left = pcm[i0 * ch] + (pcm[i1 * ch] - pcm[i0 * ch]) * frac;
                float right = ch > 1 ? pcm[i0 * ch + 1] + (pcm[i1 * ch + 1] - pcm[i0 * ch + 1]) * frac : left;
                buffer[offset + f * 2] += left * voice.GainLeft;
                buffer[offset + f * 2 + 1] += right * voice.GainRight;
                voice.Position += voice.Step;
            }
            return (int)voice.Position > last;
        }

        /// <summary>
        /// Linear up to the knee, then a tanh curve that approaches but never reaches 1.0.
        /// </summary>
        internal static float SoftClip(float x)
        {
            float a = Math.Abs(x);
            if (a <= LimiterKnee) return x;
            float shaped = LimiterKnee + (1f - LimiterKnee) * (float)Math.Tanh((a - LimiterKnee) / (1f - LimiterKnee));
            return Math.Min(shaped, 0.9999f) * Math.Sign(x);
        }

        /// <summary>
        /// （重新）打开输出设备：优先 WASAPI 共享模式，失败则回退 WinMM。无可用设备时记录 InitError，引擎仍可混音。
        /// </summary>
        public void StartAudioDevice(string? deviceId)
        {
            StopOutput();
            var errors = new List<string>();
            try
            {
                using (var enumerator = new MMDeviceEnumerator())
                {
                    MMDevice device = string.IsNullOrWhiteSpace(deviceId)
                        ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                        : enumerator.GetDevice(deviceId);
                    var wasapi = new WasapiOut(device, AudioClientShareMode.Shared, true, 30);
                    StartOutput(wasapi, device.FriendlyName, "WASAPI 共享模式");
                    return;
                }
            }
            catch (Exception ex)
            {
                StopOutput();
                errors.Add("WASAPI: " + ex.Message);
            }
            try
            {
                StartOutput(new WaveOutEvent { DesiredLatency = 60 }, "系统默认设备", "WinMM WaveOut");
                return;
            }
            catch (Exception ex)
            {
                StopOutput();
                errors.Add("WinMM: " + ex.Message);
            }
            InitError = string.Join("; ", errors);
            ActiveDeviceName = "无可用输出设备";
            EngineInfo = "音频输出未启动（" + InitError + "）";
        }

        private void StartOutput(IWavePlayer player, string deviceName, string api)
        {
            _output = player;
            player.Init(this);
            player.Play();
            IsRunning = true;
            InitError = null;
            ActiveDeviceName = deviceName;
            EngineInfo = $"{api} · {OutputSampleRate} Hz 立体声 · {deviceName}";
        }

        private void StopOutput()
        {
            IsRunning = false;
            var output = _output;
            _output = null;
            if (output is null) return;
            try { output.Stop(); } catch { }
            try { output.Dispose(); } catch { }
        }

        /// <summary>列出所有处于活动状态的播放设备；没有 Windows 音频服务时返回空列表。</summary>
        public static List<AudioOutputDevice> ListOutputDevices()
        {
            var list = new List<AudioOutputDevice>();
            try
            {
                using (var enumerator = new MMDeviceEnumerator())
                {
                    string defaultId = "";
                    try { defaultId = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia).ID; } catch { }
                    foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                    {
                        list.Add(new AudioOutputDevice
                        {
                            Id = device.ID,
                            Name = device.FriendlyName,
                            IsDefault = device.ID == defaultId,
                        });
                    }
                }
            }
            catch
            {
                // No Core Audio (no COM or no audio service): the list stays empty.
            }
            return list;
        }

        public void Dispose()
        {
            StopOutput();
            StopAll();
        }
    }
}
