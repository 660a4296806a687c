// Stand-in for Unity's UnityEngine.WrapMode, written from the game's callers: how an AnimationCurve continues past its keys.
namespace UnityEngine
{
    public enum WrapMode
    {
        Once = 1,
        Loop = 2,
        PingPong = 4,
        Default = 0,
        ClampForever = 8,
        Clamp = 1,
    }
}
