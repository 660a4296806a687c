// Stand-in for Unity's Resolution, written from the game's callers.
namespace UnityEngine
{
    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }

        public override string ToString() { return width + " x " + height; }
    }
}
