using System;

namespace Sellaro.Ali
{
    public class SellaroValidationException : Exception
    {
        /// <summary>
        /// The message passes through unchanged, so callers read the service's own text.
        /// </summary>
        public SellaroValidationException(string message) : base(message)
        {
        }
    }
}
