namespace RalbeTo {
    using System;

    public sealed class DataNotFoundException : ApplicationException {
        /// <summary>
        /// Creates a DataNotFoundException that indicates that the DataObject results could not be found
        /// </summary>
        public DataNotFoundException(Type obj, object criteria) : base(string.Format("Could not find {0} [{1}]", obj.FullName, criteria)) {}

        /// <summary>
        /// Creates a DataNotFoundException that indicates that the DataObject results could not be found
        /// </summary>
        public DataNotFoundException(Type obj, params object[] criteria) : base(string.Format("Could not find {0} [{1}]", obj.FullName, BuildCriteriaHelper(criteria))) {}

        /// <summary>
        /// This helper function builds the string of criteria to use when building our exception message
        /// </summary>
        static string BuildCriteriaHelper(object[] criteria) {
            // An empty criteria array gives an empty list, so the message ends in "[]".
            string[] strings = new string[criteria.Length];

            for (int i = 0; i < strings.Length; i++) {
                // Formatting through "{0}" turns a null criterion into an empty string instead of
                // throwing.
                strings[i] = string.Format("{0}", criteria[i]);
            }

            // For criteria 5 and "abc" this yields "5, abc".
            return string.Join(", ", strings);
        }
    }
}
