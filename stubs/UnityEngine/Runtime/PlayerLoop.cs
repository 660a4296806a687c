// Stand-in for Unity's player loop internals: what the object model hands the loop. Not Unity API.
// Owner: the player-loop area (Runtime/). The object model (Core/) calls these.
using System.Collections;

namespace UnityEngine
{
    internal static class PlayerLoop
    {
        // A behaviour was created (after its Awake, and OnEnable when active): schedule its Start and messages.
        internal static void AddBehaviour(Behaviour behaviour) { }
        // A behaviour was destroyed: it gets no more messages; its coroutines and invokes end.
        internal static void RemoveBehaviour(Behaviour behaviour) { }
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine) { return null; }
        internal static void StopCoroutine(MonoBehaviour owner, Coroutine routine) { }
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine) { }
        internal static void StopAllCoroutines(MonoBehaviour owner) { }
        // Object.Destroy(obj, t): the loop calls Object.DestroyNow(obj) at the end of the frame once t has passed.
        internal static void DestroyLater(Object obj, float delay) { }
    }

    internal static class Messages
    {
        // Calls the parameterless message method (Awake, OnEnable, ...) that the behaviour's class or a base class
        // declares, public or not; an exception goes to Debug.LogException.
        internal static void Send(Behaviour behaviour, string message) { }
    }
}
