using System;

namespace MediaController
{
    /// <summary>
    /// Carries the StandardError of a failed renderer operation.
    /// </summary>
    public class StandardErrorException : Exception
    {
        public StandardErrorException(StandardError error)
            : base(error.ToString())
        {
            Error = error;
        }

        public StandardError Error { get; private set; }
    }
}
