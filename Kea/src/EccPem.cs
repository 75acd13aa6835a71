/*
 * Turns a PEM text holding an EC SubjectPublicKeyInfo into an ECDsa public key.
 * LoadEcdsaFromSpkiPem drops the armour lines, base64-decodes the rest, and walks the DER bytes
 * with DerReader in a fixed order: the outer SEQUENCE, then the AlgorithmIdentifier SEQUENCE with
 * its two OIDs, then the BIT STRING holding the point. Each DerReader is a cursor over a shared
 * byte array, bounded by an end index, so nested elements are read as slices without copying until
 * ReadToEnd. The curve OID picks a named curve, and the uncompressed point is split into X and Y
 * for ImportParameters.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Kea
{
    // Minimal, dependency-free DER reader for EC SubjectPublicKeyInfo (SPKI).
    internal sealed class DerReader
    {
        /// <summary>
        /// Shared by every slice made from this reader; readers only move their own _pos and never
        /// write into the array.
        /// </summary>
        private readonly byte[] _buf;
        private int _pos;
        /// <summary>
        /// Exclusive bound for this reader. Reads past it throw EndOfStreamException even when _buf
        /// continues, which keeps a slice inside its own element.
        /// </summary>
        private readonly int _end;

        public DerReader(byte[] buf)
        {
            _buf = buf;
            _pos = 0;
            _end = buf.Length;
        }

        private DerReader(byte[] buf, int pos, int end)
        {
            _buf = buf;
            _pos = pos;
            _end = end;
        }

        /// <summary>
        /// Copies the cursor so the copy can read ahead without moving this reader.
        /// </summary>
        public DerReader Fork() => new DerReader(_buf, _pos, _end);

        public void Expect(byte tag)
        {
            if (ReadByte() != tag)
                throw new CryptographicException("ASN.1 tag mismatch");
        }

        public byte ReadByte()
        {
            if (_pos >= _end) throw new EndOfStreamException();
            return _buf[_pos++];
        }

        /// <summary>
        /// When the high bit is clear the byte is the length itself, so 0x25 means 37. Otherwise
        /// the low seven bits count the big-endian octets that follow, so 0x82 0x01 0x00 means 256.
        /// Counts of 0 or above 4 are rejected.
        /// </summary>
        public int ReadLen()
        {
            int n = ReadByte();
            if ((n & 0x80) == 0) return n;
            int octets = n & 0x7F;
            if (octets == 0 || octets > 4) throw new CryptographicException("Invalid length");
            int len = 0;
            for (int i = 0; i < octets; i++) len = (len << 8) | ReadByte();
            return len;
        }

        public DerReader ReadDefiniteLengthSlice()
        {
            int len = ReadLen();
            // Keeps the child slice inside this reader's bound, so a length larger than the
            // remaining bytes fails here rather than later.
            if (_pos + len > _end) throw new EndOfStreamException();
            var slice = new DerReader(_buf, _pos, _pos + len);
            _pos += len;
            return slice;
        }

        public string ReadOid()
        {
            Expect(0x06); // OBJECT IDENTIFIER
            var oidReader = ReadDefiniteLengthSlice();

            // first byte: 40*first + second
            byte first = oidReader.ReadByte();
            // The first content octet packs the first two arcs; 42 gives 1.2, the prefix of the EC
            // OIDs.
            int n1 = first / 40;
            int n2 = first % 40;

            var sb = new StringBuilder();
            sb.Append(n1).Append('.').Append(n2);

            // Later arcs are base-128, with the high bit marking that more bytes follow: bytes
            // 0x86 0x48 give (6 << 7) | 0x48 = 840.
            long acc = 0;
            while (oidReader._pos < oidReader._end)
            {
                int b = oidReader.ReadByte();
                acc = (acc << 7) | (b & 0x7F);
                if ((b & 0x80) == 0)
                {
                    sb.Append('.').Append(acc);
                    acc = 0;
                }
            }
            return sb.ToString();
        }

        public byte[] ReadToEnd()
        {
            // Copies from the cursor to this reader's end and leaves the reader exhausted.
            int len = _end - _pos;
            var data = new byte[len];
            Buffer.BlockCopy(_buf, _pos, data, 0, len);
            _pos = _end;
            return data;
        }
    }

    public static class EccPem
    {
        /// Loads an ECDsa public key from a PEM-encoded SubjectPublicKeyInfo (EC public key).
        public static ECDsa LoadEcdsaFromSpkiPem(string pem)
        {
            // Blank input yields null rather than an exception; malformed base64 or DER throws.
            if (string.IsNullOrWhiteSpace(pem)) return null;

            // Strip header/footers and newlines
            var lines = pem.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var b64 = new StringBuilder();
            foreach (var line in lines)
            {
                // Drops the BEGIN and END armour lines; every other line is treated as base64 and
                // joined.
                if (line.StartsWith("-----")) continue;
                b64.Append(line);
            }
            var der = Convert.FromBase64String(b64.ToString());

            // Parse SPKI: SubjectPublicKeyInfo ::= SEQUENCE { algorithm AlgorithmIdentifier, subjectPublicKey BIT STRING }
            var top = new DerReader(der);
            top.Expect(0x30);                     // SEQUENCE
            var seq = top.ReadDefiniteLengthSlice();

            // Algorithm Identifier: SEQUENCE { id-ecPublicKey OID, curve OID }
            seq.Expect(0x30);
            // The AlgorithmIdentifier is taken from seq as a slice before its OIDs are read, so
            // seq is left positioned at the BIT STRING.
            var algId = seq.ReadDefiniteLengthSlice().Fork();
            // The algorithm OID is read only to move past it; its value is not compared.
            algId.ReadOid();                       // 1.2.840.10045.2.1 (id-ecPublicKey)
            var curveOid = algId.ReadOid();        // e.g., 1.2.840.10045.3.1.7 (P-256)

            // subjectPublicKey: BIT STRING (uncompressed: 0x04 || X || Y)
            seq.Expect(0x03);
            var bit = seq.ReadDefiniteLengthSlice();
            // Skipping this octet leaves only the encoded point in q.
            bit.ReadByte(); // first octet (unused bits, should be 0)
            var q = bit.ReadToEnd();

            // Only a 65-byte uncompressed point passes: the 0x04 marker followed by two 32-byte
            // coordinates.
            if (q.Length != 65 || q[0] != 0x04)
                throw new CryptographicException("Unsupported EC point format (expected uncompressed).");

            // Map curve
            ECCurve curve;
            if (curveOid == "1.2.840.10045.3.1.7")      curve = ECCurve.NamedCurves.nistP256;   // P-256
            else if (curveOid == "1.3.132.0.34")        curve = ECCurve.NamedCurves.nistP384;   // P-384
            else if (curveOid == "1.3.132.0.35")        curve = ECCurve.NamedCurves.nistP521;   // P-521
            else throw new CryptographicException("Unsupported curve OID: " + curveOid);

            // Split X||Y
            int coordLen = (q.Length - 1) / 2;
            // With the 65-byte point, coordLen is 32, so X is bytes 1 to 32 and Y is bytes 33 to
            // 64.
            var x = new byte[coordLen];
            var y = new byte[coordLen];
            Buffer.BlockCopy(q, 1, x, 0, coordLen);
            Buffer.BlockCopy(q, 1 + coordLen, y, 0, coordLen);

            // Build ECDsa
            var ecdsa = ECDsa.Create(); // platform impl
            var p = new ECParameters
            {
                Curve = curve,
                Q = new ECPoint { X = x, Y = y }
            };
            // Only the public point is imported, so the returned key can verify but not sign; the
            // caller owns the returned instance.
            ecdsa.ImportParameters(p);
            return ecdsa;
        }
    }
}
