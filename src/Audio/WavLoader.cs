/*
 * Decodes RIFF/WAVE files into AudioClip. Integer PCM of 8, 16, 24 or 32 bits and IEEE float of
 * 32 bits are read; chunks other than fmt and data are skipped. Anything else, including a
 * truncated or empty file, throws InvalidDataException, which is how the import paths validate a
 * WAV before they copy it.
 */
using System;
using System.IO;
using System.Text;

namespace FenroRio.Audio
{
    /// <summary>
    /// WAV 解码器：把 PCM / IEEE float WAV 解码为 float32 的 AudioClip，无效文件抛 InvalidDataException。
    /// </summary>
    public static class WavLoader
    {
        private const int FormatPcm = 1;
        private const int FormatIeeeFloat = 3;
        private const int FormatExtensible = 0xFFFE;

        public static AudioClip LoadFromFile(string path) => LoadFromBytes(File.ReadAllBytes(path));

        public static AudioClip LoadFromStream(Stream stream)
        {
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return LoadFromBytes(ms.ToArray());
            }
        }

        public static AudioClip LoadFromBytes(byte[] data)
        {
            if (data is null || data.Length < 12 ||
                Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "WAVE")
                throw new InvalidDataException("不是有效的 WAV 文件（缺少 RIFF/WAVE 头）");

            int format = 0, channels = 0, sampleRate = 0, bits = 0;
            int pos = 12;
            while (pos + 8 <= data.Length)
            {
                string id = Encoding.ASCII.GetString(data, pos, 4);
                int size = BitConverter.ToInt32(data, pos + 4);
                int body = pos + 8;
                if (size < 0) break;
                if (id == "fmt " && size >= 16 && body + 16 <= data.Length)
                {
                    format = BitConverter.ToUInt16(data, body);
                    channels = BitConverter.ToUInt16(data, body + 2);
                    sampleRate = BitConverter.ToInt32(data, body + 4);
                    bits = BitConverter.ToUInt16(data, body + 14);
                    // WAVE_FORMAT_EXTENSIBLE keeps the real format in the first two bytes of the
                    // sub-format GUID.
                    if (format == FormatExtensible && size >= 26 && body + 26 <= data.Length)
                        format = BitConverter.ToUInt16(data, body + 24);
                }
                else if (id == "data")
                {
                    if (format == 0) throw new InvalidDataException("WAV 文件在 data 之前缺少 fmt 块");
                    int len = (int)Math.Min((long)size, data.Length - body);
                    return Decode(data, body, len, format, channels, sampleRate, bits);
                }
                // Chunks are word aligned: an odd size is followed by one pad byte.
                pos = body + size + (size & 1);
            }
            throw new InvalidDataException("WAV 文件缺少 data 音频数据块");
        }

        private static AudioClip Decode(byte[] data, int offset, int length, int format, int channels, int sampleRate, int bits)
        {
            if (channels <= 0 || sampleRate <= 0)
                throw new InvalidDataException("WAV 声道数或采样率无效");
            bool isFloat = format == FormatIeeeFloat && bits == 32;
            bool isPcm = format == FormatPcm && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
            if (!isFloat && !isPcm)
                throw new InvalidDataException($"不支持的 WAV 编码（format={format}, bits={bits}）");

            int bytesPerSample = bits / 8;
            int frames = length / (bytesPerSample * channels);
            if (frames <= 0) throw new InvalidDataException("WAV 文件不含任何音频帧");

            var pcm = new float[frames * channels];
            for (int i = 0, p = offset; i < pcm.Length; i++, p += bytesPerSample)
            {
                pcm[i] = isFloat ? BitConverter.ToSingle(data, p) : bits switch
                {
                    8 => (data[p] - 128) / 128f,
                    16 => BitConverter.ToInt16(data, p) / 32768f,
                    24 => ((data[p] | (data[p + 1] << 8) | ((sbyte)data[p + 2] << 16))) / 8388608f,
                    _ => BitConverter.ToInt32(data, p) / 2147483648f,
                };
            }
            return new AudioClip(pcm, sampleRate, channels);
        }
    }
}
