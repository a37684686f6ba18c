/*
 * Small helpers that newer frameworks provide built in but .NET Framework 4.8 lacks (Math.Clamp,
 * float.IsFinite, Convert.ToHexString).
 */
using System;
using System.Text;

namespace FenroRio.Compat
{
    /// <summary>net48 兼容工具：钳位、有限数判断、十六进制小写编码。</summary>
    public static class CompatUtil
    {
        public static float Clamp(float value, float min, float max)
            => value < min ? min : value > max ? max : value;

        public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        /// <summary>Lower-case hex of the bytes, cut to at most chars characters.</summary>
        public static string ToHexLower(byte[] bytes, int chars)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) sb.Append(b.ToString("x2"));
            return chars < sb.Length ? sb.ToString(0, Math.Max(0, chars)) : sb.ToString();
        }
    }
}
