// Stand-in for Unity's Unity.Services.Multiplayer.JoinSessionOptions, written from 003's callers (UgsBackend.cs).
namespace Unity.Services.Multiplayer
{
    public class JoinSessionOptions : BaseSessionOptions
    {
    }
}
