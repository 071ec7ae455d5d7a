namespace RalbeTo.Licensing {
    using System;

    /// <summary>
    /// An arbitrary precision integer with the members License.Verify calls, read from bytes the way
    /// the key constants are written: big-endian two's complement.
    /// </summary>
    internal sealed class BigInteger {
        private readonly System.Numerics.BigInteger _value;

        private BigInteger(System.Numerics.BigInteger value) {
            _value = value;
        }

        /// <summary>
        /// Reads a big-endian two's complement number.
        /// </summary>
        public BigInteger(byte[] value) {
            byte[] littleEndian = (byte[])value.Clone();
            Array.Reverse(littleEndian);
            _value = new System.Numerics.BigInteger(littleEndian);
        }

        /// <summary>
        /// Reads a big-endian magnitude with the given sign (-1, 0 or 1).
        /// </summary>
        public BigInteger(int signum, byte[] magnitude) {
            byte[] littleEndian = new byte[magnitude.Length + 1];
            for (int i = 0; i < magnitude.Length; i++) {
                littleEndian[i] = magnitude[magnitude.Length - 1 - i];
            }
            _value = signum < 0 ? -new System.Numerics.BigInteger(littleEndian) : (signum == 0 ? System.Numerics.BigInteger.Zero : new System.Numerics.BigInteger(littleEndian));
        }

        public static BigInteger valueOf(long value) {
            return new BigInteger(new System.Numerics.BigInteger(value));
        }

        public int compareTo(BigInteger other) {
            return _value.CompareTo(other._value);
        }

        public BigInteger multiply(BigInteger other) {
            return new BigInteger(_value * other._value);
        }

        /// <summary>
        /// The remainder, never negative.
        /// </summary>
        public BigInteger mod(BigInteger m) {
            System.Numerics.BigInteger r = System.Numerics.BigInteger.Remainder(_value, m._value);
            return new BigInteger(r.Sign < 0 ? r + m._value : r);
        }

        public BigInteger modPow(BigInteger exponent, BigInteger m) {
            return new BigInteger(System.Numerics.BigInteger.ModPow(mod(m)._value, exponent._value, m._value));
        }

        /// <summary>
        /// The inverse of this number modulo m, by the extended Euclidean algorithm.
        /// </summary>
        public BigInteger modInverse(BigInteger m) {
            System.Numerics.BigInteger a = mod(m)._value, b = m._value;
            System.Numerics.BigInteger x0 = System.Numerics.BigInteger.One, x1 = System.Numerics.BigInteger.Zero;
            while (!b.IsZero) {
                System.Numerics.BigInteger q = System.Numerics.BigInteger.Divide(a, b);
                System.Numerics.BigInteger t = a - q * b; a = b; b = t;
                t = x0 - q * x1; x0 = x1; x1 = t;
            }
            if (!a.IsOne) {
                throw new ArithmeticException("BigInteger not invertible.");
            }
            return new BigInteger(x0).mod(m);
        }

        public override bool Equals(object obj) {
            BigInteger other = obj as BigInteger;
            return other != null && _value.Equals(other._value);
        }

        public override int GetHashCode() {
            return _value.GetHashCode();
        }
    }
}
