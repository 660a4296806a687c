// Stand-in for Unity's Unity.Services.Multiplayer.SessionException, written from 003's callers (UgsBackend.cs).
using System;

namespace Unity.Services.Multiplayer
{
    public class SessionException : Exception
    {
        public SessionException(string message, SessionError error) : base(message) { Error = error; }

        public SessionError Error { get; }
    }
}
