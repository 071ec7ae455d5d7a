namespace RalbeTo.Messaging {
    /// <summary>
    /// Used to assign categories to sent messages.
    /// </summary>
    public enum MessageCategory {
        /// <summary>
        /// No category is attached to this message
        /// </summary>
        None,

        /// <summary>
        /// Client performed a sales related action
        /// </summary>
        Sales,
        
        /// <summary>
        /// Client performed a technical support related action
        /// </summary>
        Support,

        /// <summary>
        /// Client performed an action regarding on a desired feature request
        /// </summary>
        Feature,

        /// <summary>
        /// Client performed an action regarding a general inquiry
        /// </summary>
        General
    }
}
