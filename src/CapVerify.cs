/*
 * Checks a signed capability, a JSON object plus a detached RSA-PSS signature, against a public
 * key and the details of one tool call. Verify is the entry point: it checks the header fields,
 * then verifies the signature over a canonical encoding of the whole object, then compares the
 * tool, the argument hash, the request and call ids, the time window and the nonce. The canonical
 * encoder (Enc, EncStr, CompareByCodePoint) writes compact JSON with object keys sorted by code
 * point; ArgsHash hashes that same encoding. The RSA path parses a PEM public key with a small DER
 * reader, does the raw modular exponentiation, and decodes the EMSA-PSS encoding with SHA-256 and
 * MGF1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace BrariBex.VisualStudio
{
    public static class CapVerify
    {
        /// <summary>
        /// Returns the first failing check as the Reason, or Ok with "ok". Any exception that
        /// escapes a check becomes "error" through the outer catch.
        /// </summary>
        public static CapResult Verify(JObject cap, string capSig, CapVerifyParams p)
        {
            try
            {
                if (cap == null || string.IsNullOrEmpty(capSig) || p == null) return Fail("malformed");
                long? v = TryLong(cap["v"]);
                string typ = AsString(cap["typ"]);
                // TryLong truncates floats toward zero, so a "v" of 1.0 passes this check as well
                // as the integer 1.
                if (v != 1 || !string.Equals(typ, "braribex.cap", StringComparison.Ordinal)) return Fail("bad_version");
                // The key id is compared only when the caller supplies one. An empty or null
                // p.KeyId skips this check.
                if (!string.IsNullOrEmpty(p.KeyId) &&
                    !string.Equals(AsString(cap["key_id"]), p.KeyId, StringComparison.Ordinal))
                    return Fail("key_id_mismatch");
                bool sigOk;
                // Any failure while parsing the PEM key, decoding the signature or canonicalizing
                // the object is reported as bad_signature, not error. For example, a float with a
                // fraction anywhere in cap makes Enc throw here.
                try
                {
                    RsaPublicKey key = ParseSpkiPem(p.PubPem);
                    byte[] der = DecodeBase64(capSig);
                    byte[] msg = CanonicalBytes(cap);
                    sigOk = RsaPssVerify(key, msg, der);
                }
                catch { sigOk = false; }
                if (!sigOk) return Fail("bad_signature");
                // These claims are compared only after the signature over the canonical bytes has
                // held. string.Equals treats two nulls as equal, so a missing claim matches a null
                // parameter.
                if (!string.Equals(AsString(cap["tool"]), p.Tool, StringComparison.Ordinal)) return Fail("tool_mismatch");
                // An args value that Enc rejects throws outside the inner try, so it yields
                // "error", not "args_mismatch".
                if (!string.Equals(AsString(cap["args_hash"]), ArgsHash(p.Args), StringComparison.Ordinal)) return Fail("args_mismatch");
                if (!string.Equals(AsString(cap["request_id"]), p.RequestId, StringComparison.Ordinal) ||
                    !string.Equals(AsString(cap["call_id"]), p.CallId, StringComparison.Ordinal)) return Fail("scope_mismatch");
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                long? iat = TryLong(cap["iat"]);
                long? exp = TryLong(cap["exp"]);
                // A 60-second allowance for clock skew applies to iat. With iat=1000, a now of 940
                // passes and 939 fails. For exp, now equal to exp still passes.
                if (iat.HasValue && now < iat.Value - 60) return Fail("not_yet_valid");
                if (exp.HasValue && now > exp.Value) return Fail("expired");
                // The nonce is recorded only after every other check has passed, so a rejected
                // capability does not use up its nonce. A second Verify with the same set and
                // nonce fails as replayed.
                if (p.SeenNonces != null)
                {
                    string nonce = AsString(cap["nonce"]);
                    if (p.SeenNonces.Contains(nonce)) return Fail("replayed_nonce");
                    p.SeenNonces.Add(nonce);
                }
                return new CapResult { Ok = true, Reason = "ok" };
            }
            catch { return Fail("error"); }
        }

        static CapResult Fail(string reason) => new CapResult { Ok = false, Reason = reason };

        /// <summary>
        /// The encoding is UTF-8, but EncStr escapes everything from 0x7f up, so the output bytes
        /// are all ASCII.
        /// </summary>
        internal static byte[] CanonicalBytes(JToken obj)
        {
            return Encoding.UTF8.GetBytes(Enc(obj));
        }

        /// <summary>
        /// The result looks like "sha256:" followed by 64 lowercase hex digits. Verify compares it
        /// with the capability's args_hash claim.
        /// </summary>
        internal static string ArgsHash(JToken args)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(CanonicalBytes(args));
                return "sha256:" + ToHex(h);
            }
        }

        /// <summary>
        /// Writes compact JSON with no whitespace, so that equal values always give the same
        /// string. Null and missing tokens both become null. Unsupported token types throw.
        /// </summary>
        static string Enc(JToken x)
        {
            if (x == null) return "null";
            switch (x.Type)
            {
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return "null";
                case JTokenType.Boolean:
                    return (bool)x ? "true" : "false";
                case JTokenType.Integer:
                {
                    // Newtonsoft stores large integers as BigInteger and very large unsigned ones
                    // as ulong. These are printed directly so they don't overflow the Int64
                    // conversion below.
                    object raw = ((JValue)x).Value;
                    if (raw is BigInteger bi)
                        return bi.ToString(CultureInfo.InvariantCulture);
                    if (raw is ulong)
                        return ((ulong)raw).ToString(CultureInfo.InvariantCulture);
                    long n = Convert.ToInt64(raw, CultureInfo.InvariantCulture);
                    return n.ToString(CultureInfo.InvariantCulture);
                }
                case JTokenType.Float:
                {
                    double d = Convert.ToDouble(((JValue)x).Value, CultureInfo.InvariantCulture);
                    if (double.IsNaN(d) || double.IsInfinity(d)) throw new InvalidOperationException("non-finite number");
                    // A float with no fraction is written as an integer: 3.0 becomes "3", the same
                    // as the integer 3. Any fraction throws.
                    if (d != Math.Floor(d)) throw new InvalidOperationException("float leaf not allowed");
                    long n = (long)d;
                    return n.ToString(CultureInfo.InvariantCulture);
                }
                case JTokenType.String:
                // Dates, Guids and Uris are written through their string form, so they encode
                // exactly like strings.
                case JTokenType.Date:
                case JTokenType.Guid:
                case JTokenType.Uri:
                    return EncStr((string)x);
                case JTokenType.Array:
                {
                    var sb = new StringBuilder();
                    sb.Append('[');
                    bool first = true;
                    foreach (JToken item in (JArray)x)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append(Enc(item));
                    }
                    sb.Append(']');
                    return sb.ToString();
                }
                case JTokenType.Object:
                {
                    var o = (JObject)x;
                    var names = o.Properties().Select(pr => pr.Name).ToList();
                    // Keys are ordered by Unicode code point rather than by UTF-16 unit, and each
                    // value is looked up by name after sorting.
                    names.Sort(CompareByCodePoint);
                    var sb = new StringBuilder();
                    sb.Append('{');
                    bool first = true;
                    foreach (string name in names)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append(EncStr(name));
                        sb.Append(':');
                        sb.Append(Enc(o[name]));
                    }
                    sb.Append('}');
                    return sb.ToString();
                }
                default:
                    throw new InvalidOperationException("unsupported type " + x.Type);
            }
        }

        /// <summary>
        /// Surrogate pairs are first combined into one code point, so the range checks below see
        /// whole characters.
        /// </summary>
        static string EncStr(string s)
        {
            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            for (int i = 0; i < s.Length; i++)
            {
                int cp;
                char c = s[i];
                if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                {
                    cp = char.ConvertToUtf32(c, s[i + 1]);
                    i++;
                }
                else
                {
                    cp = c;
                }
                if (cp == '"') sb.Append("\\\"");
                else if (cp == '\\') sb.Append("\\\\");
                else if (cp < 0x20)
                {
                    switch (cp)
                    {
                        case 0x08: sb.Append("\\b"); break;
                        case 0x09: sb.Append("\\t"); break;
                        case 0x0a: sb.Append("\\n"); break;
                        case 0x0c: sb.Append("\\f"); break;
                        case 0x0d: sb.Append("\\r"); break;
                        default:
                            sb.Append("\\u").Append(cp.ToString("x4", CultureInfo.InvariantCulture));
                            break;
                    }
                }
                else if (cp < 0x7f) sb.Append((char)cp);
                else if (cp > 0xffff)
                {
                    int pair = cp - 0x10000;
                    int hi = 0xd800 + (pair >> 10);
                    int lo = 0xdc00 + (pair & 0x3ff);
                    sb.Append("\\u").Append(hi.ToString("x4", CultureInfo.InvariantCulture));
                    sb.Append("\\u").Append(lo.ToString("x4", CultureInfo.InvariantCulture));
                }
                else sb.Append("\\u").Append(cp.ToString("x4", CultureInfo.InvariantCulture));
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// This order differs from ordinal UTF-16 order when an astral character meets one in
        /// U+E000–U+FFFF. U+FFFF sorts before U+10000 here, while ordinal comparison of 0xFFFF with
        /// 0xD800 puts it after.
        /// </summary>
        static int CompareByCodePoint(string a, string b)
        {
            List<int> pa = ToCodePoints(a);
            List<int> pb = ToCodePoints(b);
            int n = Math.Min(pa.Count, pb.Count);
            for (int i = 0; i < n; i++)
            {
                int d = pa[i] - pb[i];
                if (d != 0) return d;
            }
            // When one key is a prefix of the other, the shorter key sorts first.
            return pa.Count - pb.Count;
        }

        static List<int> ToCodePoints(string s)
        {
            var list = new List<int>(s.Length);
            for (int i = 0; i < s.Length; )
            {
                char c = s[i];
                if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                {
                    list.Add(char.ConvertToUtf32(c, s[i + 1]));
                    i += 2;
                }
                else
                {
                    list.Add(c);
                    i += 1;
                }
            }
            return list;
        }

        // RSA-PSS verify, SHA-256, MGF1-SHA-256.
        static bool RsaPssVerify(RsaPublicKey key, byte[] message, byte[] signature)
        {
            // For a 2048-bit modulus, sigLen is 256 bytes, emBits is 2047 and emLen is 256. The
            // signature must have exactly sigLen bytes and a value below N.
            int modBits = BitLength(key.N);
            int sigLen = (modBits + 7) / 8;
            if (signature.Length != sigLen) return false;
            BigInteger s = OsToIp(signature);
            if (s >= key.N) return false;
            // Raising s to E mod N recovers the encoded message. IpToOs then pads it on the left
            // to emLen bytes.
            BigInteger m = BigInteger.ModPow(s, key.E, key.N);
            int emBits = modBits - 1;
            int emLen = (emBits + 7) / 8;
            byte[] em = IpToOs(m, emLen);
            return EmsaPssVerify(message, em, emBits);
        }

        /// <summary>
        /// em is laid out as maskedDB (dbLen bytes), then H (32 bytes), then the trailer byte 0xbc.
        /// The salt length is not fixed: it is read from the position of the 0x01 separator, and
        /// zero is accepted.
        /// </summary>
        static bool EmsaPssVerify(byte[] message, byte[] em, int emBits)
        {
            int emLen = em.Length;
            byte[] mHash;
            using (SHA256 sha = SHA256.Create()) mHash = sha.ComputeHash(message);
            const int hLen = 32;
            if (emLen < hLen + 2) return false;
            if (em[emLen - 1] != 0xbc) return false;
            int dbLen = emLen - hLen - 1;
            var maskedDb = new byte[dbLen];
            Array.Copy(em, 0, maskedDb, 0, dbLen);
            var h = new byte[hLen];
            Array.Copy(em, dbLen, h, 0, hLen);
            // The top bits of the first byte that exceed emBits must be zero. For emLen 256 and
            // emBits 2047, unused is 1 and topMask is 0x80.
            int unused = 8 * emLen - emBits;
            if (unused > 0)
            {
                int topMask = ((0xff << (8 - unused)) & 0xff);
                if ((maskedDb[0] & topMask) != 0) return false;
            }
            byte[] dbMask = Mgf1(h, dbLen);
            var db = new byte[dbLen];
            for (int i = 0; i < dbLen; i++) db[i] = (byte)(maskedDb[i] ^ dbMask[i]);
            // Those same top bits are cleared after unmasking, before the padding is scanned.
            if (unused > 0) db[0] &= (byte)(0xff >> unused);
            int k = 0;
            while (k < dbLen && db[k] == 0x00) k++;
            if (k >= dbLen || db[k] != 0x01) return false;
            k++;
            int saltLen = dbLen - k;
            var salt = new byte[saltLen];
            Array.Copy(db, k, salt, 0, saltLen);
            // H' = SHA256(0x0000000000000000 || mHash || salt)
            var mPrime = new byte[8 + hLen + saltLen];
            // The first 8 bytes of mPrime stay zero from array initialization. They are the eight
            // zero bytes of the H' formula above.
            Array.Copy(mHash, 0, mPrime, 8, hLen);
            Array.Copy(salt, 0, mPrime, 8 + hLen, saltLen);
            byte[] hPrime;
            using (SHA256 sha = SHA256.Create()) hPrime = sha.ComputeHash(mPrime);
            // Every byte is compared, even after a mismatch is found.
            return FixedTimeEquals(h, hPrime);
        }

        /// <summary>
        /// Each block hashes the seed followed by a 4-byte big-endian counter starting at 0. A
        /// dbLen of 223 takes seven blocks, and the last block supplies only 31 bytes.
        /// </summary>
        static byte[] Mgf1(byte[] seed, int maskLen)
        {
            var output = new byte[maskLen];
            int pos = 0;
            uint counter = 0;
            using (SHA256 sha = SHA256.Create())
            {
                var input = new byte[seed.Length + 4];
                Array.Copy(seed, 0, input, 0, seed.Length);
                while (pos < maskLen)
                {
                    input[seed.Length] = (byte)(counter >> 24);
                    input[seed.Length + 1] = (byte)(counter >> 16);
                    input[seed.Length + 2] = (byte)(counter >> 8);
                    input[seed.Length + 3] = (byte)(counter);
                    byte[] hashed = sha.ComputeHash(input);
                    int take = Math.Min(32, maskLen - pos);
                    Array.Copy(hashed, 0, output, pos, take);
                    pos += take;
                    counter++;
                }
            }
            return output;
        }

        static bool FixedTimeEquals(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        // Minimal SPKI-DER / PEM-public-key parser.
        sealed class RsaPublicKey
        {
            /// <summary>
            /// N is the modulus and E is the public exponent, both read as unsigned big-endian
            /// integers.
            /// </summary>
            public BigInteger N;
            public BigInteger E;
        }

        /// <summary>
        /// Reads SubjectPublicKeyInfo as SEQUENCE { AlgorithmIdentifier, BIT STRING }, then reads
        /// the BIT STRING's contents as SEQUENCE { INTEGER n, INTEGER e }.
        /// </summary>
        static RsaPublicKey ParseSpkiPem(string pem)
        {
            if (string.IsNullOrEmpty(pem)) throw new ArgumentException("empty pem");
            byte[] der = PemToDer(pem);
            int offset = 0;
            byte[] spki = ReadTlv(der, ref offset, 0x30);
            int innerOffset = 0;
            ReadTlv(spki, ref innerOffset, 0x30); // AlgorithmIdentifier (RSA); content not needed
            byte[] bitString = ReadTlv(spki, ref innerOffset, 0x03);
            if (bitString.Length < 1) throw new FormatException("empty bitstring");
            // The first byte of a BIT STRING counts its unused bits, so it is skipped before the
            // inner DER is parsed.
            byte[] innerKeyDer = new byte[bitString.Length - 1];
            Array.Copy(bitString, 1, innerKeyDer, 0, innerKeyDer.Length);
            int nOffset = 0;
            byte[] keySeq = ReadTlv(innerKeyDer, ref nOffset, 0x30);
            int k = 0;
            byte[] modBytes = ReadTlv(keySeq, ref k, 0x02);
            byte[] expBytes = ReadTlv(keySeq, ref k, 0x02);
            return new RsaPublicKey { N = OsToIp(modBytes), E = OsToIp(expBytes) };
        }

        static byte[] PemToDer(string pem)
        {
            var inner = new StringBuilder();
            // Lines starting with "-----" (the BEGIN and END markers) and blank lines are dropped.
            // Trim removes the '\r' of CRLF line endings.
            foreach (string line in pem.Split('\n'))
            {
                string t = line.Trim();
                if (t.Length == 0) continue;
                if (t.StartsWith("-----", StringComparison.Ordinal)) continue;
                inner.Append(t);
            }
            return Convert.FromBase64String(inner.ToString());
        }

        /// <summary>
        /// Reads one tag-length-value at off and returns the value bytes, leaving off just past
        /// them. The tag must match expectedTag.
        /// </summary>
        static byte[] ReadTlv(byte[] der, ref int off, int expectedTag)
        {
            if (off + 2 > der.Length) throw new FormatException("der truncated");
            int tag = der[off++];
            if (tag != expectedTag) throw new FormatException("der tag mismatch");
            int b0 = der[off++];
            int len;
            // In the long length form, the low 7 bits give 1 to 4 length bytes. For example, 0x82
            // 0x01 0x0a means a length of 266.
            if ((b0 & 0x80) != 0)
            {
                int n = b0 & 0x7f;
                if (n == 0 || n > 4) throw new FormatException("der length form");
                len = 0;
                for (int i = 0; i < n; i++)
                {
                    if (off >= der.Length) throw new FormatException("der truncated");
                    len = (len << 8) | der[off++];
                }
            }
            else
            {
                len = b0;
            }
            // A four-byte length with its high bit set shifts into a negative int, which this
            // check rejects along with any value that runs past the buffer.
            if (len < 0 || off + len > der.Length) throw new FormatException("der length");
            var outArr = new byte[len];
            Array.Copy(der, off, outArr, 0, len);
            off += len;
            return outArr;
        }

        static BigInteger OsToIp(byte[] bigEndian)
        {
            // BigInteger(byte[]) is little-endian with optional leading sign byte.
            var le = new byte[bigEndian.Length + 1];
            for (int i = 0; i < bigEndian.Length; i++) le[i] = bigEndian[bigEndian.Length - 1 - i];
            // The appended zero byte keeps the top bit of the input from being read as a sign, so
            // the result is never negative.
            le[bigEndian.Length] = 0; // force unsigned
            return new BigInteger(le);
        }

        /// <summary>
        /// Writes x big-endian into exactly len bytes, right-aligned with leading zeros. A trailing
        /// sign byte from ToByteArray that does not fit in len is dropped.
        /// </summary>
        static byte[] IpToOs(BigInteger x, int len)
        {
            byte[] le = x.ToByteArray();
            var outArr = new byte[len];
            int copy = Math.Min(le.Length, len);
            for (int i = 0; i < copy; i++) outArr[len - 1 - i] = le[i];
            return outArr;
        }

        static int BitLength(BigInteger n)
        {
            if (n.Sign == 0) return 0;
            byte[] le = n.ToByteArray();
            // ToByteArray can end with a 0x00 sign byte, which is skipped. For a 257-byte array
            // whose byte 255 is 0xC5, bits are 255*8+8 = 2048.
            int i = le.Length - 1;
            while (i > 0 && le[i] == 0) i--;
            int bits = i * 8;
            int last = le[i];
            while (last != 0) { bits++; last >>= 1; }
            return bits;
        }

        static string ToHex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        // base64url, unpadded, with fallback accepting standard padded base64.
        static byte[] DecodeBase64(string s)
        {
            string t = s.Trim().Replace('-', '+').Replace('_', '/');
            switch (t.Length % 4)
            {
                case 2: t += "=="; break;
                case 3: t += "="; break;
                case 1: throw new FormatException("bad base64");
            }
            return Convert.FromBase64String(t);
        }

        /// <summary>
        /// Objects, arrays and null give null. Numbers and booleans give their ToString form, so
        /// they can still equal a string parameter.
        /// </summary>
        static string AsString(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null || t.Type == JTokenType.Undefined) return null;
            if (t.Type == JTokenType.String) return (string)t;
            if (t.Type == JTokenType.Object || t.Type == JTokenType.Array) return null;
            return t.ToString();
        }

        /// <summary>
        /// Returns null when a value is missing, is not numeric, or is an integer outside the long
        /// range. Floats are truncated toward zero.
        /// </summary>
        static long? TryLong(JToken t)
        {
            if (t == null) return null;
            if (t.Type == JTokenType.Integer)
            {
                object raw = ((JValue)t).Value;
                if (raw is BigInteger bi)
                {
                    if (bi >= long.MinValue && bi <= long.MaxValue) return (long)bi;
                    return null;
                }
                try { return Convert.ToInt64(raw, CultureInfo.InvariantCulture); }
                catch { return null; }
            }
            if (t.Type == JTokenType.Float)
            {
                try { return (long)Convert.ToDouble(((JValue)t).Value, CultureInfo.InvariantCulture); }
                catch { return null; }
            }
            return null;
        }
    }
}
