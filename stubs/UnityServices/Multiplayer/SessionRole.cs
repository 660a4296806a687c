// Stand-in for Unity's Unity.Services.Multiplayer.SessionRole, written from 003's callers (UgsBackend.cs).
namespace Unity.Services.Multiplayer
{
    public enum SessionRole
    {
        Client,
        Host,
    }
}
