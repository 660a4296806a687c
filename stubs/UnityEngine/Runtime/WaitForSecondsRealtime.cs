// Stand-in for Unity's WaitForSecondsRealtime, written from the game's callers: waits in unscaled real time.
namespace UnityEngine
{
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float waitTime;
        double until = -1;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.realtimeSinceStartupAsDouble + waitTime;
                if (Time.realtimeSinceStartupAsDouble < until) return true;
                until = -1;
                return false;
            }
        }

        public override void Reset() { until = -1; }
    }
}
