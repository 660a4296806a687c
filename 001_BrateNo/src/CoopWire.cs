using System.Security.Cryptography;
using System.Text;
using VelraLia.Net;
using UnityEngine;

namespace BrateNo
{
    /// <summary>Wire encodings for the multiplayer messages. Positions are quantised rather than sent as raw
    /// floats, at scale 16 horizontally and 32 vertically. Velocity goes as one signed byte per axis in
    /// quarter units.</summary>
    public static class CoopWire
    {
        public const float XZScale = 16f;
        public const float YScale = 32f;

        /// <summary>
        /// At scale 16, x and z have a step of 1/16 m, and y has a step of 1/32 m.
        /// </summary>
        public static void Pos(this NetWriter w, Vector3 p) { w.Quantize(p.x, XZScale); w.Quantize(p.y, YScale); w.Quantize(p.z, XZScale); }
        public static Vector3 Pos(this NetReader r) { return new Vector3(r.Dequantize(XZScale), r.Dequantize(YScale), r.Dequantize(XZScale)); }

        /// <summary>
        /// Quarter units in a signed byte: ±127 / 4 gives ±31.75 per axis, and faster speeds are
        /// clamped. For example, 5.1 is sent as 20 and read back as 5.0.
        /// </summary>
        public static void Vel(this NetWriter w, Vector3 v) { w.I8((sbyte)Mathf.Clamp(Mathf.RoundToInt(v.x * 4f), -127, 127)); w.I8((sbyte)Mathf.Clamp(Mathf.RoundToInt(v.y * 4f), -127, 127)); w.I8((sbyte)Mathf.Clamp(Mathf.RoundToInt(v.z * 4f), -127, 127)); }
        public static Vector3 Vel(this NetReader r) { return new Vector3(r.I8() / 4f, r.I8() / 4f, r.I8() / 4f); }

        /// <summary>
        /// Full-precision floats for when quantising would be too coarse.
        /// </summary>
        public static void V3(this NetWriter w, Vector3 v) { w.F32(v.x); w.F32(v.y); w.F32(v.z); }
        public static Vector3 V3(this NetReader r) { return new Vector3(r.F32(), r.F32(), r.F32()); }

        /// <summary>The shared password as a hex SHA-256 hash; empty when there is no password.</summary>
        public static string HashPassword(string password)
        {
            if (string.IsNullOrEmpty(password)) return "";
            using (SHA256 sha = SHA256.Create())
            {
                // A fixed prefix is added before hashing, so the hash is tied to this game's
                // namespace as well as the password.
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes("velralia:" + password));
                StringBuilder sb = new StringBuilder(h.Length * 2);
                // Lowercase hex, 64 characters for SHA-256.
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
