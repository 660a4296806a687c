using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Base for gear made of separate pieces on a character. Pieces are built on first demand, stay hidden
    /// until wanted, and flicker in with sparks when shown. Rest positions are kept in this object's space.
    /// </summary>
    public abstract class KitGear : MonoBehaviour
    {
        /// <summary>
        /// Seconds a newly shown piece flickers before it settles on.
        /// </summary>
        protected const float FlickerTime = 0.45f;
        /// <summary>
        /// Recipe polling interval in unscaled seconds, so a pause does not stop it.
        /// </summary>
        protected const float PollEvery = 0.2f;

        protected CharacterRig rig;
        CharacterKit kit;
        protected CharacterKit Kit => kit;

        /// <summary>
        /// Positions in this object's space, captured once at Init and extended lazily by Rest for
        /// transforms created later.
        /// </summary>
        readonly Dictionary<Transform, Vector3> rest = new();
        Piece[] pieces;
        float pollTimer;

        protected abstract int PieceCount { get; }
        protected abstract string PieceName(int id);
        protected abstract Piece Build(int id);
        protected abstract void Refresh();
        protected abstract string BakePrefix { get; }
        protected virtual Color ArriveDebris => new Color(0.6f, 0.62f, 0.66f);
        static readonly Color SmokeGrey = new Color(0.32f, 0.3f, 0.29f, 0.85f);

        protected sealed class Piece
        {
            public readonly List<GameObject> Objects = new();
            // the baked renderers of this piece
            public readonly List<Renderer> Renderers = new();
            public Transform Spot;
            public bool Shown;
            public float Flicker;
        }

        protected sealed class Builder
        {
            readonly KitGear gear;
            readonly VoxelBody vb;
            readonly List<VoxelGrid> grids = new();
            public readonly Piece Piece = new();

            public Builder(KitGear gear)
            {
                this.gear = gear;
                vb = new VoxelBody(gear.transform, 0.04f);
            }

            public Color Glow(Color c) => vb.Glow(c);

            // a grid under the bone, laid out in the model's rest space
            public VoxelGrid Model(Transform bone, string name)
            {
                // The offset is in voxel units: the bone's rest position is divided by the voxel
                // size so the grid sits in model rest space, not bone space.
                var g = vb.Local(bone, name, vb.ModelShift - gear.Rest(bone) / vb.Size, 0.04f);
                grids.Add(g);
                return g;
            }

            // a grid on its own pivot
            public VoxelGrid Local(Transform pivot, string name)
            {
                var g = vb.Local(pivot, name, default, 0.04f);
                grids.Add(g);
                return g;
            }

            // a pivot under the bone, positioned in the puppet's own rest space
            public Transform Pivot(Transform bone, string name, Vector3 modelPos, Vector3 euler = default)
            {
                // The local position is modelPos minus the bone's rest, so the pivot lands at
                // modelPos while the bone is at rest. Recording modelPos lets Rest resolve the
                // pivot and anything under it without walking up again.
                var p = ModelKit.Pivot(bone, name, modelPos - gear.Rest(bone), euler);
                gear.rest[p] = modelPos;
                Piece.Objects.Add(p.gameObject);
                return p;
            }

            public Transform LocalPivot(Transform parent, string name, Vector3 localPos, Vector3 euler = default)
            {
                var p = ModelKit.Pivot(parent, name, localPos, euler);
                Piece.Objects.Add(p.gameObject);
                return p;
            }

            public Renderer Lamp(Transform parent, PrimitiveType type, Color c, Vector3 localPos, Vector3 scale,
                string name, Vector3 euler = default)
            {
                var r = ModelKit.Part(parent, type, c, localPos, scale, euler, true, name).GetComponent<Renderer>();
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                Piece.Objects.Add(r.gameObject);
                return r;
            }

            public Renderer LampAt(Transform bone, PrimitiveType type, Color c, Vector3 modelPos, Vector3 scale,
                string name, Vector3 euler = default) =>
                Lamp(bone, type, c, modelPos - gear.Rest(bone), scale, name, euler);

            public void Own(GameObject go) => Piece.Objects.Add(go);

            // bakes this piece's grids and hides the finished piece
            public Piece Bake(string key, Transform spot)
            {
                vb.Bake(gear.BakePrefix + " " + key);
                foreach (var g in grids)
                {
                    var r = vb.RendererOf(g);
                    if (r == null) continue;
                    Piece.Objects.Add(r.gameObject);
                    Piece.Renderers.Add(r);
                }
                Piece.Spot = spot;
                // Everything starts inactive. Showing only starts a flicker, and Update's flicker
                // loop is what activates the objects.
                foreach (var o in Piece.Objects) o.SetActive(false);
                return Piece;
            }
        }

        void Awake() => Init();

        // idempotent once the rig is bound
        public void Init()
        {
            // Repeat calls return here once a rig is found. Without a rig nothing is captured, so
            // a later call tries again.
            if (rig != null) return;
            rig = GetComponent<CharacterRig>();
            kit = GetComponentInParent<CharacterKit>();
            // Allocated even without a rig, so the piece lookups below stay indexable. Ids must be
            // in 0..PieceCount-1.
            pieces ??= new Piece[PieceCount];
            if (rig == null) return;
            // capture the rest space of every transform before anything animates it
            foreach (var t in GetComponentsInChildren<Transform>(true))
                rest[t] = transform.InverseTransformPoint(t.position);
            OnInit();
        }

        protected virtual void OnInit() { }

        // rest position in THIS object's space
        protected Vector3 Rest(Transform t)
        {
            // Reaching this object or a null parent ends the recursion at the origin.
            if (t == null || t == transform) return Vector3.zero;
            if (rest.TryGetValue(t, out var p)) return p;
            // The parent's rest plus local position, ignoring the parent's rotation and scale. The
            // result is cached.
            p = Rest(t.parent) + t.localPosition;
            rest[t] = p;
            return p;
        }

        // re-evaluate which pieces are wanted on the next frame
        public void RefreshNow() => pollTimer = 0f;

        protected static bool RecipeOn(string id)
        {
            var led = BuildLedger.Instance;
            if (led == null) return false;
            var a = led.Active;
            for (int i = 0; i < a.Count; i++) if (a[i].Id == id) return true;
            return false;
        }

        protected bool On(int id) => pieces != null && pieces[id] != null && pieces[id].Shown;
        protected Piece PieceOf(int id) => pieces == null ? null : pieces[id];
        protected virtual void OnShown(int id, bool on) { }

        // shows or hides a piece, building it the first time it is wanted
        protected void Want(int id, bool on)
        {
            var p = pieces[id];
            // Build may return null, which leaves the slot empty and makes this a no-op.
            if (on && p == null) p = pieces[id] = Build(id);
            if (p == null || p.Shown == on) return;
            p.Shown = on;
            OnShown(id, on);
            // Effects play at the piece's spot, or at the gear's own position if it has none.
            var at = p.Spot != null ? p.Spot.position : transform.position;
            if (on)
            {
                // Objects stay hidden here. Update's flicker turns them on, so while dt is zero a
                // shown piece stays invisible.
                p.Flicker = FlickerTime;
                Fx.Burst(FxKind.Spark, at, new Color(1f, 0.85f, 0.5f), 14, 5f, 0.08f, 0.35f, 0.15f);
                Fx.Burst(FxKind.Debris, at, ArriveDebris, 4, 3f, 0.05f, 0.4f, 0.1f);
                Sfx.Play(SfxId.Clang, 0.4f, 1.25f, 0.06f);
            }
            else
            {
                p.Flicker = 0f;
                // Hiding is immediate and skips the flicker.
                foreach (var o in p.Objects) if (o != null) o.SetActive(false);
                // a soft grey puff where the piece was put away
                Fx.Burst(FxKind.Puff, at, SmokeGrey, 6, 1.5f, 0.3f, 0.5f, 0.15f);
            }
        }

        // which pieces are currently visible
        public string Describe()
        {
            var sb = new StringBuilder();
            if (pieces != null)
                for (int i = 0; i < pieces.Length; i++)
                    if (pieces[i] != null && pieces[i].Shown)
                        sb.Append(sb.Length > 0 ? ", " : "").Append(PieceName(i));
            return sb.Length > 0 ? sb.ToString() : "none";
        }

        // force the named pieces on and the rest off, without any recipe and with no fly-in
        protected void PreviewPieces(int[] ids)
        {
            Init();
            for (int i = 0; i < pieces.Length; i++)
            {
                bool on = System.Array.IndexOf(ids, i) >= 0;
                var p = pieces[i];
                // Same lazy build as Want, but with no effects or sound, and objects are set
                // directly instead of flickered.
                if (on && p == null) p = pieces[i] = Build(i);
                if (p == null) continue;
                bool changed = p.Shown != on;
                p.Shown = on;
                p.Flicker = 0f;
                foreach (var o in p.Objects) if (o != null) o.SetActive(on);
                // OnShown fires only on an actual change, matching Want.
                if (changed) OnShown(i, on);
            }
        }

        protected virtual void Animate(float dt) { }
        protected virtual void LateAnimate(float dt) { }

        void Update()
        {
            if (kit == null || rig == null) return;
            float dt = Time.deltaTime;   // neither the flicker nor the animation run through a pause
            // Refresh (and so Want) can run during a pause. A piece shown while paused waits
            // invisible until time resumes.
            pollTimer -= Time.unscaledDeltaTime;   // must advance while paused too
            if (pollTimer <= 0f)
            {
                pollTimer = PollEvery;
                Refresh();
            }
            // With zero scaled time, both the flicker and Animate are skipped.
            if (dt <= 0f) return;
            for (int i = 0; i < pieces.Length; i++)
            {
                var p = pieces[i];
                if (p == null || !p.Shown || p.Flicker <= 0f) continue;
                p.Flicker -= dt;
                // Toggles on the parity of Flicker*26, so visibility flips every 1/26 s, about 11
                // flips over 0.45 s. Once Flicker reaches zero, tick is true, so the piece always
                // ends visible.
                bool tick = p.Flicker <= 0f || (((int)(p.Flicker * 26f)) & 1) == 0;
                foreach (var o in p.Objects)
                    if (o != null && o.activeSelf != tick) o.SetActive(tick);
            }
            Animate(dt);
        }

        // after the regular animation, so post-lifts read on top of it
        void LateUpdate()
        {
            if (kit == null || rig == null) return;
            LateAnimate(Time.deltaTime);
        }
    }
}
