namespace RalbeTo {
    using System;
    using System.Text.RegularExpressions;

    [Serializable()]
    public sealed class Wildcard {
        /// <summary>
        /// \w matches only letters, digits and underscore, so ? and * never match spaces or
        /// punctuation.
        /// </summary>
        const string RegExSingleWildcard = @"\w";
        const string RegExManyWildcard = @"\w*";
        private string _pattern;

        public Wildcard(string pattern) {
            _pattern = pattern;
        }

        public override string ToString() {
            return _pattern;
        }

        public override bool Equals(object obj) {
            // The exact-type check stops a subclass or another type from counting as equal.
            if (obj == null || obj.GetType() != GetType()) {
                return false;
            }

            Wildcard wildCard = obj as Wildcard;
            // Equality is case-sensitive even though IsMatch ignores case.
            return this._pattern.Equals(wildCard._pattern);
        }

        public override int GetHashCode() {
            return _pattern.GetHashCode();
        }

        public bool IsMatch(string str) {
            // The anchors make the whole string match, not just part of it.
            return (new Regex("^" + ConvertToRegEx(_pattern) + "$", RegexOptions.IgnoreCase).IsMatch(str));
        }

        public static string ConvertToRegEx(string pattern) {
            // "a?c*" becomes "a\wc\w*"; every other character stands for itself, so "*.exe" becomes "\w*\.exe".
            return Regex.Escape(pattern).Replace(@"\?", RegExSingleWildcard).Replace(@"\*", RegExManyWildcard);
        }
    }
}
