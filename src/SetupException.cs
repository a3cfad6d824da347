using System;

namespace SolvaRo.Setup
{
    /// <summary>A failure told in the user's words, with the log that has the rest, when there is one.</summary>
    sealed class SetupException : Exception
    {
        public SetupException(string message, string log = null) : base(message) { Log = log; }

        public string Log { get; }
    }
}
