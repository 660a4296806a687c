// Stand-in for Unity's Coroutine: the handle StartCoroutine returns; yield it to wait for that coroutine's end.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        // The running routine on top, the routines that yielded it below.
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal IEnumerator first;     // the routine StartCoroutine was given
        internal readonly List<Coroutine> waiters = new List<Coroutine>();
        internal bool done;
        internal long order;

        // What it waits on: set by the step that yielded it.
        internal PlayerLoop.Wait wait;
        internal int waitFrame;         // the frame it yielded in: nothing resumes in that frame (end of frame aside)
        internal double waitUntil;      // scaled time for WaitForSeconds
        internal object waitOn;         // a Coroutine, AsyncOperation or CustomYieldInstruction

        internal Coroutine() { }
    }
}
