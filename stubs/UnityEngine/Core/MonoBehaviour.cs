// Stand-in for Unity's MonoBehaviour, written from the game's callers. The loop (Runtime/PlayerLoop) finds the message
// methods (Awake, Start, Update, LateUpdate, OnEnable, OnDisable, OnDestroy, OnGUI, ...) and runs the coroutines;
// coroutines end with their object, or when its GameObject goes inactive.
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return PlayerLoop.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            PlayerLoop.StopCoroutine(this, routine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            PlayerLoop.StopCoroutine(this, routine);
        }

        public void StopAllCoroutines()
        {
            PlayerLoop.StopAllCoroutines(this);
        }
    }
}
