namespace RalbeTo.Messaging {
    using System.Collections;
    
    /// <summary>
    /// Represents a message.  A Message contains a subject and a body.
    /// </summary>
    public sealed class Message {
        /// <summary>
        /// Subject and body may be null; the default constructor leaves both null.
        /// </summary>
        private string _subject = null;
        private string _body = null;

        /// <summary>
        /// default constructor
        /// </summary>
        public Message() : this(null, null) {}

        /// <summary>
        /// This constructor initialized the object will all date that is defined by the caller
        /// </summary>
        public Message(string subject, string body) {
            _subject = subject;
            _body = body;
        }

        /// <summary>
        /// Get/Set the subject
        /// </summary>
        public string Subject {
            get { return _subject; }
            set { _subject = value; }
        }

        /// <summary>
        /// Get/Set the body
        /// </summary>
        public string Body {
            get { return _body; }
            set { _body = value; }
        }
    }

    /// <summary>
    /// Represents a collection of messages.
    /// </summary>
    public class MessageCollection : CollectionBase {

        /// <summary>
        /// The default constructor.
        /// </summary>
        public MessageCollection() {}

        /// <summary>
        /// The copy constructor
        /// </summary>
        /// <param name="c">The MessageCollection object to copy.</param>
        public MessageCollection(MessageCollection c) {
            // This copies the references, not the Message objects, so both collections share the
            // same messages.
            InnerList.AddRange(c);
        }

        /// <summary>
        /// Creates a MessageCollection object from an array.
        /// </summary>
        /// <param name="c">The array from which to create the MessageCollection object.</param>
        public MessageCollection(Message[] c) {
            // Null entries in the array are added as they are, and a null array throws.
            InnerList.AddRange(c);
        }

        /// <summary>
        /// Adds a message to the collection.
        /// </summary>
        /// <param name="msg">The message object to add.</param>
        /// <returns>Returns the index of this add.</returns>
        public int Add(Message msg) {
            // The value returned is the zero-based position of the new message.
            return InnerList.Add(msg);
        }

        /// <summary>
        /// Gets or sets the message at the given index.
        /// </summary>
        /// <param name="i">The index of the message to retrieve or set.</param>
        /// <returns>Returns the message at the given index.</returns>
        public Message this[int i] {
            // The cast fails if anything other than a Message was stored in the underlying list.
            get { return (Message)InnerList[i]; }
            set { InnerList[i] = value; }
        }
    }
}
