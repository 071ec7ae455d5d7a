namespace RalbeTo.Licensing {
    using System;
    using System.Globalization;
    using System.Text;

    public sealed partial class License {
        /// <summary>
        /// Reads the type and generation time from a key's payload: the very text that GetDigest signs,
        /// "KeyType:{type} Generated:{dd MM yyyy HH mm ss}", in UTC.
        /// </summary>
        private static void ExtractKeyData(byte[] payload, out LicenseKeyType keyType, out DateTime generated) {
            string text = Encoding.UTF8.GetString(payload);
            const string typePrefix = "KeyType:", datePrefix = " Generated:";

            int dateIndex = text.IndexOf(datePrefix);
            if (!text.StartsWith(typePrefix) || dateIndex < 0) {
                throw new FormatException("The key data is not in the expected form.");
            }

            keyType = (LicenseKeyType)Enum.Parse(typeof(LicenseKeyType), text.Substring(typePrefix.Length, dateIndex - typePrefix.Length));
            generated = DateTime.SpecifyKind(DateTime.ParseExact(text.Substring(dateIndex + datePrefix.Length), "dd MM yyyy HH mm ss", CultureInfo.InvariantCulture), DateTimeKind.Utc);
        }
    }
}
