/*
 * Implements ECDSA over P-256 with BigInteger arithmetic: checking signatures, signing and
 * deriving a public key. Points live in Jacobian form, where Z = 0 marks infinity. Add and Dbl
 * work mod P, Mul builds scalar multiples from them, and Affine converts back with one inversion.
 * Verify and Sign hash with SHA-256 through Digest and move between 32-byte big-endian fields and
 * BigInteger via FromBE and ToBE32.
 */
using System;
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace Ixnero
{
    // NIST P-256 ECDSA verification (pure, no external deps). Used for license keys.
    // Short-Weierstrass add/double with Jacobian coordinates.
    public static class Ecc
    {
        /// <summary>
        /// Curve parameters: P is the prime every coordinate is reduced by, N the order used for
        /// scalars and signature values, (Gx, Gy) the base point, and Bc the constant term checked
        /// in OnCurve.
        /// </summary>
        static readonly BigInteger P = H("FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF");
        static readonly BigInteger N = H("FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551");
        static readonly BigInteger Gx = H("6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296");
        static readonly BigInteger Gy = H("4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5");
        static readonly BigInteger Bc = H("5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B");

        /// <summary>
        /// Jacobian point: affine x = X/Z² and y = Y/Z³; X=1, Y=1, Z=0 is the infinity value used
        /// throughout.
        /// </summary>
        struct Pt { public BigInteger X, Y, Z; public bool Inf { get { return Z.IsZero; } } }

        /// <summary>
        /// The leading '0' stops HexNumber parsing from reading a high first digit as a negative
        /// value.
        /// </summary>
        public static BigInteger H(string hex) { return BigInteger.Parse("0" + hex, NumberStyles.HexNumber); }

        /// <summary>
        /// BigInteger % keeps the sign of the dividend, so negative differences are shifted back
        /// into [0, m).
        /// </summary>
        static BigInteger M(BigInteger a, BigInteger m) { var r = a % m; return r.Sign < 0 ? r + m : r; }
        /// <summary>
        /// Fermat inversion a^(m-2) mod m, valid because P and N are prime; a value of 0 maps to 0.
        /// </summary>
        static BigInteger Inv(BigInteger a, BigInteger m) { return BigInteger.ModPow(M(a, m), m - 2, m); }

        static Pt Dbl(Pt p)
        {
            // Doubling infinity, or a point with y = 0, gives infinity.
            if (p.Inf || p.Y.IsZero) return new Pt { X = 1, Y = 1, Z = 0 };
            // Here yy holds Z², yy4 holds Y² and nine holds X·Y²; s = 3(X−Z²)(X+Z²) is the slope
            // numerator for a curve with a = −3.
            BigInteger yy = M(p.Z * p.Z, P), yy4 = M(p.Y * p.Y, P), nine = M(p.X * yy4, P);
            BigInteger s = M(3 * (p.X - yy) * (p.X + yy), P);
            BigInteger x = M(s * s - 8 * nine, P);
            // (Y+Z)² − Y² − Z² equals 2YZ.
            BigInteger z = M((p.Y + p.Z) * (p.Y + p.Z) - yy4 - yy, P);
            BigInteger y = M(s * (4 * nine - x) - 8 * yy4 * yy4, P);
            return new Pt { X = x, Y = y, Z = z };
        }

        // Unified add (handles doubling/cancel).
        static Pt Add(Pt a, Pt b)
        {
            if (a.Inf) return b; if (b.Inf) return a;
            BigInteger a2 = M(a.Z * a.Z, P), b2 = M(b.Z * b.Z, P);
            BigInteger U1 = M(a.X * b2, P), U2 = M(b.X * a2, P);
            BigInteger S1 = M(a.Y * b.Z * b2, P), S2 = M(b.Y * a.Z * a2, P);
            // Equal x after scaling means opposite points (different y), which cancel to infinity,
            // or identical points, which need Dbl because the general formula would divide by
            // zero.
            if (U1 == U2)
            {
                if (S1 != S2) return new Pt { X = 1, Y = 1, Z = 0 };
                return Dbl(a);
            }
            BigInteger H = M(U2 - U1, P), R = M(S2 - S1, P);
            BigInteger h2 = M(H * H, P), h3 = M(h2 * H, P);
            BigInteger x3 = M(R * R - h3 - 2 * U1 * h2, P);
            BigInteger y3 = M(R * (U1 * h2 - x3) - S1 * h3, P);
            BigInteger z3 = M(H * a.Z * b.Z, P);
            return new Pt { X = x3, Y = y3, Z = z3 };
        }

        static Pt Mul(Pt p, BigInteger k)
        {
            Pt r = new Pt { X = 1, Y = 1, Z = 0 };
            // The little-endian bytes are walked from the last (most significant) byte down, bit 7
            // to bit 0, by double-and-add. E.g. for k = 5, the leading zero bits keep r at
            // infinity, bit 2 gives P, bit 1 doubles to 2P, and bit 0 gives 4P + P = 5P.
            byte[] b = k.ToByteArray();
            for (int i = b.Length - 1; i >= 0; i--)
                for (int bit = 7; bit >= 0; bit--)
                {
                    r = Dbl(r);
                    if (((b[i] >> bit) & 1) == 1) r = Add(r, p);
                }
            return r;
        }

        static void Affine(Pt p, out BigInteger x, out BigInteger y)
        {
            // Divides by Z² and Z³ using one inversion; for infinity, Inv returns 0 and the result
            // is (0, 0), so callers check Inf first.
            BigInteger zi = Inv(p.Z, P), zi2 = M(zi * zi, P);
            x = M(p.X * zi2, P); y = M(p.Y * zi2 * zi, P);
        }

        public static BigInteger FromBE(byte[] b, int off, int len)
        {
            // Reverses into little-endian with one extra zero byte so the top bit is never read as
            // a sign; e.g. {0x80} gives 128, not −128.
            var le = new byte[len + 1];
            for (int i = 0; i < len; i++) le[i] = b[off + len - 1 - i];
            return new BigInteger(le);
        }

        public static byte[] ToBE32(BigInteger v)
        {
            byte[] le = v.ToByteArray();
            var be = new byte[32];
            // Keeps the low 32 bytes; the sign byte added for values with the top bit set is
            // dropped, and shorter values are left-padded with zeros.
            for (int i = 0; i < 32 && i < le.Length; i++) be[31 - i] = le[i];
            return be;
        }

        static BigInteger Digest(byte[] msg)
        {
            using (var sha = SHA256.Create())
            {
                byte[] dig = sha.ComputeHash(msg);
                // The whole 256-bit hash is used as e, matching the 256-bit order, without
                // reduction first.
                return FromBE(dig, 0, 32);
            }
        }

        public static bool OnCurve(BigInteger x, BigInteger y)
        {
            // Curve equation y² = x³ − 3x + b mod P.
            return M(y * y, P) == M(x * x * x - 3 * x + Bc, P);
        }

        // Verify ECDSA signature over msg with public key (qx,qy); sig = 64 bytes r||s.
        public static bool Verify(byte[] msg, byte[] sig, int sigOff, BigInteger qx, BigInteger qy)
        {
            // sigOff lets the 64-byte r||s sit inside a larger buffer.
            if (sig == null || sig.Length < sigOff + 64) return false;
            if (!OnCurve(qx, qy)) return false;
            BigInteger r = FromBE(sig, sigOff, 32), s = FromBE(sig, sigOff + 32, 32);
            // Both halves must lie in [1, N−1].
            if (r.Sign <= 0 || r >= N || s.Sign <= 0 || s >= N) return false;
            BigInteger e = Digest(msg);
            BigInteger w = Inv(s, N);
            BigInteger u1 = M(e * w, N), u2 = M(r * w, N);
            Pt G = new Pt { X = Gx, Y = Gy, Z = 1 };
            Pt Q = new Pt { X = qx, Y = qy, Z = 1 };
            // With w = s⁻¹ mod N, R = u1·G + u2·Q; the signature holds when R's x mod N equals r.
            Pt R = Add(Mul(G, u1), Mul(Q, u2));
            if (R.Inf) return false;
            BigInteger x, y; Affine(R, out x, out y);
            return M(x, N) == r;
        }

        // Sign with a random k; returns 64 bytes r||s.
        public static byte[] Sign(byte[] msg, BigInteger d)
        {
            BigInteger e = Digest(msg);
            Pt G = new Pt { X = Gx, Y = Gy, Z = 1 };
            using (var rng = new RNGCryptoServiceProvider())
                while (true)
                {
                    var rb = new byte[40]; rng.GetBytes(rb);
                    // 40 random bytes reduced mod N−1, plus 1, give k in [1, N−1]; the 64 bits
                    // beyond the order keep the reduction bias negligible.
                    BigInteger k = M(FromBE(rb, 0, 40), N - 1) + 1;
                    Pt R = Mul(G, k);
                    BigInteger x, y; Affine(R, out x, out y);
                    BigInteger r = M(x, N);
                    // A zero r or s would fail Verify's range check, so a fresh k is drawn.
                    if (r.IsZero) continue;
                    BigInteger s = M(Inv(k, N) * (e + r * d), N);
                    if (s.IsZero) continue;
                    byte[] sig = new byte[64];
                    Buffer.BlockCopy(ToBE32(r), 0, sig, 0, 32);
                    Buffer.BlockCopy(ToBE32(s), 0, sig, 32, 32);
                    return sig;
                }
        }

        public static void PublicFromPrivate(BigInteger d, out BigInteger qx, out BigInteger qy)
        {
            Pt G = new Pt { X = Gx, Y = Gy, Z = 1 };
            // Q = d·G, returned in affine form.
            Pt Q = Mul(G, d);
            BigInteger x, y; Affine(Q, out x, out y); qx = x; qy = y;
        }
    }
}
