/*
 * Holds fog, ambient, moon and weather amounts as one value; Lerp blends every field between two
 * palettes by the same factor, so one palette can fade into another.
 */
using System;
using UnityEngine;

namespace BrateNo
{
    [Serializable]
    public struct Palette
    {
        public Color fog;
        public float fogDensity;
        public Color ambient;
        public Color moon;
        public float moonIntensity;
        public float rain, ash, lightning;

        /// <summary>
        /// Mathf.Lerp and Color.Lerp clamp t to 0..1, so t = 0.5 gives the midpoint and any t above
        /// 1 gives b.
        /// </summary>
        public static Palette Lerp(Palette a, Palette b, float t) => new()
        {
            rain = Mathf.Lerp(a.rain, b.rain, t),
            ash = Mathf.Lerp(a.ash, b.ash, t),
            lightning = Mathf.Lerp(a.lightning, b.lightning, t),
            fog = Color.Lerp(a.fog, b.fog, t),
            fogDensity = Mathf.Lerp(a.fogDensity, b.fogDensity, t),
            ambient = Color.Lerp(a.ambient, b.ambient, t),
            moon = Color.Lerp(a.moon, b.moon, t),
            moonIntensity = Mathf.Lerp(a.moonIntensity, b.moonIntensity, t),
        };
    }
}
