using System;

namespace Velvobex.Portable.Model.Exceptions
{
    /// <summary>
    /// Exception to indicate an entity validation error should occur.
    /// </summary>
    public class EntityValidationException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the EntityValidationException class.
        /// </summary>
        public EntityValidationException(string message)
            : base(message)
        {
        }
    }
}
