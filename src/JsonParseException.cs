using System;

namespace QuavaRix
{
    /// <summary>
    /// Thrown when JSON input violates JSON syntax; carries the offending offset.
    /// </summary>
    public class JsonParseException : Exception
    {
        public int Offset { get; }
        /// <summary>
        /// The offset is kept as a property and also appended to the message.
        /// </summary>
        public JsonParseException(string message, int offset) : base(message + " (at offset " + offset + ")") { Offset = offset; }
    }
}
