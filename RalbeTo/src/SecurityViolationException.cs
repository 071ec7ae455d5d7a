namespace RalbeTo {
    using System;

    /// <summary>
    /// This exception is thrown when a user attempts an unexpected action
    /// </summary>
    public sealed class SecurityViolationException : ApplicationException {
        /// <summary>
        /// Creates a SecurityViolationException exception
        /// </summary>
        public SecurityViolationException() : base("User attempted unexpected action.") {}

        /// <summary>
        /// Creates a SecurityViolationException exception
        /// </summary>
        /// <param name="message">A detailed message describing this exception.</param>
        public SecurityViolationException(string message) : base(message) {}

       /// <summary>
        /// Creates a SecurityViolationException exception
        /// </summary>
        /// <param name="message">A detailed message describing this exception.</param>
        /// <param name="innerException">The original exception that this exception encapsulates.</param> 
        public SecurityViolationException(string message, Exception innerException) : base(message, innerException) {}
    }
}
