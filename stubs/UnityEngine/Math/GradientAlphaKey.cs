// Stand-in for Unity's UnityEngine.GradientAlphaKey, written from the game's callers: an alpha at a time in [0, 1].
namespace UnityEngine
{
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }
}
