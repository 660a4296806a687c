// Stand-in for Unity's AsyncOperation, written from the game's callers (UnityWebRequest.SendWebRequest().completed).
// A derived operation calls Complete() from any thread; isDone turns true and completed is raised on the main thread.
using System;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> onCompleted;
        volatile bool finished;

        public bool isDone => finished;

        // Handlers added after the operation is done are called at once, as Unity does.
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (finished && PlayerLoop.OnMainThread) { Call(value); return; }
                lock (this) onCompleted += value;
                if (finished && !PlayerLoop.OnMainThread) PlayerLoop.Post(() => Fire());
            }
            remove { lock (this) onCompleted -= value; }
        }

        protected internal AsyncOperation() { }

        // The work has ended: from the main thread the handlers run now, from another thread in the next frame.
        protected internal void Complete()
        {
            if (PlayerLoop.OnMainThread) { finished = true; Fire(); }
            else PlayerLoop.Post(() => { finished = true; Fire(); });
        }

        void Fire()
        {
            Action<AsyncOperation> handlers;
            lock (this) { handlers = onCompleted; onCompleted = null; }
            if (handlers != null) Call(handlers);
        }

        void Call(Action<AsyncOperation> handlers)
        {
            foreach (Action<AsyncOperation> h in handlers.GetInvocationList())
            {
                try { h(this); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
