namespace RalbeTo.Licensing {
    using System;
    using System.Text;
    using System.Security.Cryptography;

    public sealed partial class License {
        // DSA encoded in Base 64
        private const string prime = "AITXZDSP6/aLCAnznuiIaAaF4FuGcSWYUbU8eoBcFpLs5I0/mhve3tBtB6Us94TuRIdF" +
            "41uCVAfhYskLJklssDd9Cp7RyA/mesmNnp7GnlwwkPh1u5lEDLQxaRnH3qyQCeuyAC/C" +
            "JTv0BkqHM+KxcAQcfxmlCPb3R+jonBGNXUMR";
        
        private const string subPrime = "AJQz0dkk895oDR6MV+Hbw+jT/81b";
        
        private const string divisor = "Dfqruy1tHAzhpk3KqvzBLclyiIcbqUhCRqRXOBa5xG3x8I0qpTArtlnGRbJpyzSnYbGVt0Vl" +
            "S5KL0/In1ZzXZvsfsJJIBGUfbHFEUbYE8NPS7HaxEs+UT028EwAXxaF41EXJ8fn4+t7eAUex" +
            "iQEe5I4acMpE6/k1k4A6jmSlXhw=";
   
        private const string publicKey = "KGynUaiXvhvCMhP/2roD5RNbOl94WZyxw/0lTpy/X4OlrHkErb9hEiiPGr1ElGDJWVSSfsqigh1" +
            "Mnps6Q2WJ9ghqlGMBpc+8CbJTsNx5bpFW402LuffFx1sS+/0v+vx5JgMZlChoQEOlUJRcWpMV" +
            "NhOHwCOjOlv2TKq0OeJtcZE=";

        private string _key = null;
        private LicenseKeyType _keyType = LicenseKeyType.Invalid;
        private DateTime _generated = DateTime.MinValue;

        public License(string key) {
            SetLicenseData(key);
        }

        /// <summary>
        /// The complete, original license key given in the constructor
        /// </summary>
        public string Key {
            get {
                return _key;
            }
        }

        /// <summary>
        /// What type of key is this?
        /// </summary>
        public LicenseKeyType KeyType {
            get {
                return _keyType;
            }
        }

        /// <summary>
        /// Date the key was generated
        /// </summary>
        public DateTime Generated {
            get {
                return _generated;
            }
        }

        /// <summary>
        /// Is the key valid?
        /// </summary>
        public bool IsValid {
            get {
                // A demo key stays valid through its last day, while DaysLeft is still zero.
                return (KeyType != LicenseKeyType.Invalid && (KeyType == LicenseKeyType.Demo ? DaysLeft >= 0 : true));
            }
        }

        /// <summary>
        /// How many days are left on the key -- it returns Int32.MaxValue for a full key; -1 for an invalid key
        /// </summary>
        public int DaysLeft {
            get {
                if (KeyType == LicenseKeyType.Invalid) {
                    return -1;
                }

                if (KeyType == LicenseKeyType.Full) {
                    return Int32.MaxValue;
                }

                // Demo keys
                return (int)Math.Ceiling(30 - (DateTime.UtcNow - _generated).TotalDays);
            }
        }

        /// <summary>
        /// The signed text has one-second resolution, so the generation time must be rebuilt to the
        /// second for a digest to match.
        /// </summary>
        private static byte[] GetDigest(LicenseKeyType keyType, DateTime generated) {
            if (keyType != LicenseKeyType.Demo && keyType != LicenseKeyType.Full) {
                throw new ArgumentException("keyType must be Full or Demo", "keyType");
            }

            SHA1Managed sha1 = new SHA1Managed();
            // This format string must match the text that was signed character for character, or
            // no key will verify.
            string text = string.Format("KeyType:{0} Generated:{1:dd MM yyyy HH mm ss}", keyType, generated);
            return sha1.ComputeHash(Encoding.UTF8.GetBytes(text));
        }

        private void SetLicenseData(string key) {
            // Key keeps the raw input even when the key turns out to be invalid.
            _key = key;

            try {
                byte[] rawKey = Convert.FromBase64String(key);
                string decodedKey = Encoding.ASCII.GetString(rawKey);

                // Message be in the form r$s$message
                string[] pieces = decodedKey.Split('$');

                // The decoded key must have exactly three '$'-separated parts: r, s and the
                // payload.
                if (pieces.Length != 3) {
                    _keyType = LicenseKeyType.Invalid;
                    return;
                }

                LicenseKeyType currentKeyType;
                DateTime generated;

                // The payload is decoded before it is verified, so its type and date are kept only
                // after the signature checks out.
                ExtractKeyData(Convert.FromBase64String(pieces[2]), out currentKeyType, out generated);

                bool isVerified = Verify(GetDigest(currentKeyType, generated),
                                         new BigInteger(Convert.FromBase64String(pieces[0])),
                                         new BigInteger(Convert.FromBase64String(pieces[1])));

                // Generated stays at DateTime.MinValue unless the signature verifies.
                if (isVerified) {
                    _keyType = currentKeyType;
                    _generated = generated;
                }
                else {
                    _keyType = LicenseKeyType.Invalid;
                }
            }
            catch {
                // Any decoding or parsing failure, null input included, marks the key Invalid
                // instead of throwing.
                _keyType = LicenseKeyType.Invalid;
            }
        }

        // http://en.wikipedia.org/wiki/Digital_Signature_Algorithm
        private static bool Verify(byte[] message, BigInteger r, BigInteger s) {
            // The leading 1 reads the digest as a positive number.
            BigInteger H = new BigInteger(1, message);
            BigInteger ZERO = BigInteger.valueOf(0);
            BigInteger P = new BigInteger(Convert.FromBase64String(prime));
            BigInteger Q = new BigInteger(Convert.FromBase64String(subPrime));
            BigInteger G = new BigInteger(Convert.FromBase64String(divisor));
            BigInteger Y = new BigInteger(Convert.FromBase64String(publicKey));

            // Verify that 0 < r < q
            if (ZERO.compareTo(r) >= 0 || Q.compareTo(r) <= 0) {
                return false;
            }

            // Verify that 0 < s < q
            if (ZERO.compareTo(s) >= 0 || Q.compareTo(s) <= 0) {
                return false;
            }

            // Compute modInverse(s, q)
            BigInteger w = s.modInverse(Q);

            // Compute H(m) x w mod q
            BigInteger u1 = H.multiply(w).mod(Q);

            // Compute r x w mod q
            BigInteger u2 = r.multiply(w).mod(Q);

            // Compute G^u1 mod P
            u1 = G.modPow(u1, P);

            // Compute Y^u2 mod P
            u2 = Y.modPow(u2, P);

            // Compute v = (G^u1 mod P * Y^u2 mod P) mod P mod Q
            BigInteger v = u1.multiply(u2).mod(P).mod(Q);

            // Verify v = r
            return v.Equals(r);
        }
    }
}
