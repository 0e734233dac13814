using System;

namespace LE.Model
{
    /// <summary>Thrown when an item (fixture, attribute, template...) is looked up by an id that does not exist.</summary>
    public class NotFoundException : Exception
    {
        /// <summary>
        /// Only a message is carried; there is no inner exception.
        /// </summary>
        public NotFoundException(string message) : base(message)
        {
        }
    }
}
