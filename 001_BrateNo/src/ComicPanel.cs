using System;
using System.Threading;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// One photographed and inked moment of a run. ComicMoments fills in the beat, its score and
    /// words when the moment happens, the shot's pixels once the camera fires, and inks them on a
    /// worker thread; the end screen lays the strongest panels out as comic pages.
    /// </summary>
    public class ComicPanel
    {
        public ComicBeat Beat;
        public float Score;
        public string Head;
        public string Caption;
        public string Sound;
        public Color Color;
        public ComicFraming Framing;
        public Vector3? Subject;
        public float SubjectHeight;
        /// <summary>Where the hero stood across the shot, 0 (left) to 1 (right).</summary>
        public float HeroX = 0.5f;
        public int Seq;
        public float RunTime;
        public Func<ComicScene, string> Words;
        public bool Final;
        public bool Failed;
        public bool Opening;
        public bool Shot;
        public int Width;
        public int Height;
        /// <summary>The shot, then the inked shot once <see cref="MarkInked"/> is called.</summary>
        public Color32[] Pixels;

        Texture2D texture;
        int inked;

        /// <summary>The opening and the final panel are always kept, however many panels a run collects.</summary>
        public bool Pinned => Final || Opening;

        /// <summary>Shot, not failed, and still being inked: the page shows it as developing.</summary>
        public bool Developing => Shot && !Failed && Volatile.Read(ref inked) == 0;

        /// <summary>The inked panel as a texture, made on the main thread the first time it is asked for.</summary>
        public Texture2D Texture
        {
            get
            {
                if (texture == null && Volatile.Read(ref inked) != 0 && Pixels != null && Width > 0 && Height > 0
                    && Pixels.Length >= Width * Height)
                {
                    texture = new Texture2D(Width, Height, TextureFormat.RGBA32, false) { name = "Comic panel " + Seq };
                    texture.SetPixels32(Pixels);
                    texture.Apply(false, false);
                }
                return texture;
            }
        }

        /// <summary>Called by the inking thread when <see cref="Pixels"/> holds the finished panel.</summary>
        public void MarkInked()
        {
            Volatile.Write(ref inked, 1);
        }

        /// <summary>Frees the panel's texture.</summary>
        public void Release()
        {
            if (texture != null) UnityEngine.Object.Destroy(texture);
            texture = null;
        }
    }
}
