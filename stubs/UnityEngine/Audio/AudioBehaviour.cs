// Stand-in for Unity's UnityEngine.AudioBehaviour, the base of AudioSource and AudioListener.
namespace UnityEngine
{
    public class AudioBehaviour : Behaviour
    {
    }
}
