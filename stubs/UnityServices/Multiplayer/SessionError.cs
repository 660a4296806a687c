// Stand-in for Unity's Unity.Services.Multiplayer.SessionError, written from 003's callers (UgsBackend.cs).
namespace Unity.Services.Multiplayer
{
    public enum SessionError
    {
        Unknown = 0,
        SessionNotFound,
        RateLimitExceeded,
        BadRequest,
        InvalidOperation,
    }
}
