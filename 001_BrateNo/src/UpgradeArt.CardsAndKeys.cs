/*
 * Builds and serves painted upgrade-card pictures for one hero at a time. Warm turns a hero's
 * perks plus six fixed keys into a key list and a per-key painter callback, hands both to a fresh
 * EmblemSet, and remembers which hero it did this for. Get calls Warm before every lookup, so
 * callers need no set-up order; KeyOf turns a card's look and option into one of those same keys.
 * The Scenes region holds the layout routines that paint individual scenes with pens from the
 * shared Scene. Only one hero's set is held at a time, in the static fields set and warmed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Watercolour picture cards for upgrades. Each card is a small scene drawn by the emblem
    /// painter, prepared once per hero and looked up by key.
    /// </summary>
    public static partial class UpgradeArt
    {
        /// <summary>
        /// Prepares the hero's card pictures once, perk cards first, then the fusion, signature
        /// and ability cards.
        /// </summary>
        public static void Warm(CharacterDefinition def)
        {
            // Returns early when the hero is already prepared or has no entry in Kits; in the
            // latter case warmed keeps the previous hero's id and the old set stays in place.
            if (def == null || def.Id == warmed || !UpgradeArt.Kits.ContainsKey(def.Id))
            {
                return;
            }

            set?.Clear();
            warmed = def.Id;
            var hero = def.Id;
            var texts = new Dictionary<string, string>();
            // These six keys are prepared for every hero, whether or not the hero's upgrades use
            // them.
            var keys = new List<string>
            {
                "fusion:blades", "fusion:bolt", "fusion:zap",
                "fusion:aura", "signature", "ability"
            };
            foreach (var perk in def.Perks)
            {
                // Inserting at index 0 puts each perk ahead of the fixed keys in reverse perk
                // order: perks A then B give "perk:B", "perk:A", "fusion:blades" and so on.
                keys.Insert(0, "perk:" + perk.Id);
                texts["perk:" + perk.Id] = perk.Description;
            }

            set = new EmblemSet<string>("Upgrade art " + hero, key => {
                // Only perk keys have text; for fusion, signature and ability keys TryGetValue
                // leaves text null, and Paint receives null.
                texts.TryGetValue(key, out var text);
                return Paint(hero, key, text, Width, Height);
            }, Width, Height);
            set.Warm(keys);
        }

        /// <summary>The picture for a key, or null where the hero has no prepared card for it.</summary>
        /// <param name="def">The hero's definition, whose id chooses the prepared set.</param>
        public static Texture2D Get(CharacterDefinition def, string key)
        {
            if (def == null || key == null)
            {
                return null;
            }

            Warm(def);
            // Warm may have returned without switching heroes, so the id check stops a previous
            // hero's cards from being returned for a hero that has no kit.
            return def.Id == warmed ? set?.Get(key) : null;
        }

        #region Scenes

        /// <summary>
        /// SubsystemRegistration runs at play-mode start, so a stale set is not carried over when
        /// Unity keeps static state between runs.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            set = null;
            warmed = null;
        }

        private static void Bouncing(Scene p, Action<Pen> skin)
        {
            // Three targets sit on one ground line at y -0.38, spaced 0.95 apart.
            var pips = new[] { EmblemPainter.V(-0.95f, -0.38f), EmblemPainter.V(0f, -0.38f), EmblemPainter.V(0.95f, -0.38f) };
            foreach (var pip in pips)
            {
                Rat(p.Layer(1f).At(pip + EmblemPainter.V(0.08f, -0.08f), 0.55f), true);
            }
            var arc = new List<Vector2>();
            var from = EmblemPainter.V(-1.55f, 0.55f);
            // Four straight segments (start to pip 1, pip 1 to 2, pip 2 to 3, pip 3 to end) of ten
            // samples each make 40 points. Joining segments repeat their shared endpoint.
            for (var s = 0; s <= 3; s++)
            {
                var a = s == 0 ? from : pips[s - 1] + EmblemPainter.V(0f, 0.1f);
                var b = s < 3 ? pips[s] + EmblemPainter.V(0f, 0.1f) : EmblemPainter.V(1.45f, 0.62f);
                for (var i = 0; i < 10; i++)
                {
                    var t = i / 9f;
                    // The lift 2.2·t·(1−t) is 0 at both ends of a segment and peaks at 0.55 when t
                    // is 0.5, so each hop arches above the straight line.
                    arc.Add(Vector2.Lerp(a, b, t) + EmblemPainter.V(0f, 2.2f * t * (1f - t)));
                }
            }
            Dots(p.Layer(1f), arc.ToArray(), 0.1f, 0.025f, new Color(1f, 1f, 1f, 0.85f));
            foreach (var pip in pips)
            {
                // Each pip's x is passed as the last argument, so the three bursts get different
                // values.
                Pow(p.Layer(1f).At(pip + EmblemPainter.V(0f, 0.12f), 0.16f), PowYellow, 8, pip.x);
            }
            skin(p.Layer(1f).At(-0.48f, 0.4f, 0.5f, 15f));
        }

        private static void Piercing(Scene p, Action<Pen> skin)
        {
            Shadow(p.Layer(1f).At(-0.05f, -0.55f, 1f), 1.15f, 0.08f, 0.35f);
            Rat(p.Layer(1f).At(-0.62f, -0.2f, 0.8f), true);
            Rat(p.Layer(1f).At(0.42f, -0.2f, 0.8f), true);
            SpeedLines(p.Layer(1f).At(1f, -0.08f), 6, 2.5f, 0.3f, 0.85f);
            Pow(p.Layer(1f).At(-0.56f, -0.06f, 0.28f), PowYellow, 9, 1f);
            Pow(p.Layer(1f).At(0.48f, -0.06f, 0.28f), PowYellow, 9, 2f);
            skin(p.Layer(1f).At(1.12f, -0.08f, 0.66f));
        }

        private static void Launched(Scene p, Action<Pen> by)
        {
            // Twenty samples of a cubic curve trace the launched target's flight, ending at the
            // burst at (0.42, -0.12).
            var path = EmblemPainter.Cubic(EmblemPainter.V(-0.95f, -0.3f), EmblemPainter.V(-0.75f, 0.75f), EmblemPainter.V(0.05f, 0.85f), EmblemPainter.V(0.42f, -0.12f), 20);
            Dots(p.Layer(1f), path, 0.11f, 0.026f, new Color(1f, 1f, 1f, 0.85f));
            Shadow(p.Layer(1f).At(0.78f, -0.72f, 1f), 0.45f, 0.08f, 0.35f);
            Rat(p.Layer(1f).At(0.82f, -0.42f, 0.62f), true);
            Pow(p.Layer(1f).At(0.46f, -0.2f, 0.4f), PowYellow, 11, 2f);
            SpeedLines(p.Layer(1f).At(-0.12f, 0.52f, 1f, -40f), 4, 0.55f, 0.3f, PictureInk);
            Rat(p.Layer(1f).At(0.1f, 0.34f, 0.58f, -40f, true), true);
            by?.Invoke(p.Layer(1f).At(-1.05f, -0.4f, 0.62f));
        }

        private static void Exploding(Scene p, Action<Pen> skin)
        {
            Rat(p.Layer(1f).At(0.75f, -0.42f, 0.62f, 25f), true);
            Boom(p.Layer(1f).At(0.2f, 0.02f, 0.85f), 2f);
            skin?.Invoke(p.Layer(1f).At(-0.95f, 0.3f, 0.5f, -25f));
        }

        private static void Lucky(Scene p, Action<Pen> skin)
        {
            Pow(p.Layer(1f).At(0f, 0f, 0.95f), Holy, 14, 3f);
            skin(p.Layer(1f).At(0f, -0.02f, 0.85f, -8f));
            for (var i = 0; i < 4; i++)
            {
                // The four sparkles sit at 30°, 120°, 210° and 300° on a circle stretched to 1.2
                // by 0.75. Their sizes alternate between 0.13 and 0.17.
                Sparkle(p.Layer(1f).At(EmblemPainter.Polar(0.95f, 30f + i * 90f) * new Vector2(1.2f, 0.75f), 0.13f + 0.04f * (i % 2)), Color.white);
            }
        }

        private static void Guess(Scene p, Kit kit, string text)
        {
            // text must be non-null. Matching is plain substring search on the lower-cased text,
            // so a word also matches inside a longer word.
            var t = text.ToLowerInvariant();
            bool Has(params string[] words) { foreach (var w in words) { if (t.Contains(w)) { return true; } } return false; }
            // The first matching group wins, so order matters. "Faster fire rate" draws Faster
            // because "rate" is tested before "fire". Text matching nothing falls through to
            // Harder.
            if (Has("rate", "faster", "cooldown", "quicker")) { Faster(p, kit.Main); return; }
            if (Has("+1 ", "+2 ", "extra ", "another ")) { More(p, kit.Main, 3); return; }
            if (Has("length", "reach", "range", "further", "farther")) { Further(p, kit.Main, null); return; }
            if (Has("radius", "size", "bigger", "wider", "area", "cone")) { Bigger(p, kit.Main); return; }
            if (Has("last", "longer", "duration", "lifetime")) { Lasting(p, kit.Main); return; }
            if (Has("slow")) { Slower(p, kit.Tint); return; }
            if (Has("armor", "armour", "shield")) { Tougher(p, kit.Main, kit.Tint); return; }
            if (Has("heal", "health")) { Healing(p, kit.Main); return; }
            if (Has("drop", "pickup", "flies to you")) { Pulled(p, kit.Main); return; }
            if (Has("fire", "burn", "flame")) { Burning(p, kit.Main); return; }
            if (Has("zap", "shock", "lightning", "electr")) { Charged(p, kit.Main, new Color(0.5f, 0.8f, 1f)); return; }
            if (Has("explo", "burst")) { Exploding(p, kit.Main); return; }
            if (Has("crit", "luck")) { Lucky(p, kit.Main); return; }
            Harder(p, kit.Main);
        }

        private static void Fusion(Scene p, Kit kit, string family)
        {
            switch (family)
            {
                // Blades and bolt fall back to kit.Main when the kit has no Skin or Shot. Any
                // family besides blades, bolt and zap, including "aura", draws the aura scene.
                case "blades": FusionBlades(p, kit.Skin ?? kit.Main, null); break;
                case "bolt": FusionBolt(p, kit.Shot ?? kit.Main); break;
                case "zap": FusionZap(p, kit.Main, new Color(0.45f, 0.75f, 1f)); break;
                default: FusionAura(p, kit.Main, Holy); break;
            }
        }

        private static void FusionBlades(Scene p, Action<Pen> skin, Action<Pen, Vector2, Vector2> tether = null, bool upright = false)
        {
            var center = EmblemPainter.V(-0.12f, -0.02f);
            // Blades sit at 95°, 215° and 335° on an ellipse 1 wide and 0.4 tall.
            var angles = new float[] { 95f, 215f, 335f };
            var ground = new Color(1f, 1f, 1f, 0.18f);
            p.Layer(1f).Flat(ground, q => Mathf.Abs(EmblemPainter.Ellipse(q, center.x, center.y, 1f, 0.4f, 0f)) - 0.012f, 0f);
            Rat(p.Layer(1f).At(1.12f, -0.48f, 0.55f, -10f), true);
            // Pass 0 paints blades whose angle has a positive sine (the far half of the ellipse),
            // then the hub, then pass 1 paints the rest. Here 95° is far and 215° and 335° are
            // near, so the hub is painted after the far blade and before the near ones.
            for (var far = 0; far < 2; far++)
            {
                if (far == 1) { Hub(p.Layer(1f).At(center, 0.22f)); }
                foreach (var a in angles)
                {
                    var behind = Mathf.Sin(a * Mathf.Deg2Rad) > 0f;
                    if (behind != (far == 0)) { continue; }
                    var at = center + EmblemPainter.V(Mathf.Cos(a * Mathf.Deg2Rad) * 1f, Mathf.Sin(a * Mathf.Deg2Rad) * 0.4f);
                    var m = p.Layer(1f);
                    Whoosh(m.At(center, 1f, 0f, false), 1f, 0.4f, a - 75f, a - 8f, 0.07f, 0.75f);
                    tether?.Invoke(m, center, at);
                    // Far blades are drawn at 0.42 instead of 0.6 to read as distant. Each blade
                    // is turned by a−90° to follow its position unless upright is set.
                    skin(p.Layer(1f).At(at, behind ? 0.42f : 0.6f, upright ? 0 : a - 90f));
                }
            }
            Pow(p.Layer(1f).At(0.9f, -0.32f, 0.2f), PowYellow, 9, 3f);
        }

        private static void Hub(Pen p)
        {
            p.Solid(new Color(0.35f, 0.33f, 0.38f), q => EmblemPainter.Ring(q, 0f, 0f, 0.6f, 0.2f));
            // Taking the max with 0.2−y keeps the highlight to the part of the thin outer ring
            // above y 0.2, which reads as a top-lit rim.
            p.Flat(new Color(1f, 1f, 1f, 0.4f), q => Mathf.Max(EmblemPainter.Ring(q, 0f, 0f, 0.65f, 0.05f), -q.y + 0.2f), 0f);
        }

        private static void FusionBolt(Scene p, Action<Pen> obj)
        {
            Shadow(p.Layer(1f).At(0.95f, -0.68f, 1f), 0.5f, 0.08f, 0.35f);
            Rat(p.Layer(1f).At(1f, -0.42f, 0.72f), false);
            var at = EmblemPainter.V(0.18f, 0.08f);
            p.Layer(1f).Flat(new Color(Flame2.r, Flame2.g, Flame2.b, 0.55f), q => EmblemPainter.Circle(q, at.x, at.y, 0.42f), 0.35f);
            // The tail and the object share the same −20° tilt, so the fire trails straight behind
            // the object.
            FireTail(p.Layer(1f).At(at, 1f, -20f, false), 1.7f, 0.34f);
            var m = p.Layer(1f);
            Flame(m.At(at + EmblemPainter.V(0.02f, 0.18f), 0.5f, 65f), 0.12f);
            Flame(m.At(at + EmblemPainter.V(-0.02f, -0.12f), 0.42f, 105f), -0.12f);
            obj(p.Layer(1f).At(at, 0.62f, -20f));
            Embers(p.Layer(1f).At(-0.55f, 0.3f, 1f), 12, 0.9f, 2f);
        }

        private static void FusionZap(Scene p, Action<Pen> obj, Color tint)
        {
            var r1 = EmblemPainter.V(0.42f, 0.32f);
            var r2 = EmblemPainter.V(1.05f, -0.42f);
            // Min of two circle distances gives one glow covering both struck targets.
            p.Layer(1f).Flat(new Color(tint.r, tint.g, tint.b, 0.35f), q => Mathf.Min(EmblemPainter.Circle(q, r1.x, r1.y, 0.3f), EmblemPainter.Circle(q, r2.x, r2.y, 0.3f)), 0.3f);
            Rat(p.Layer(1f).At(r1 + EmblemPainter.V(0.05f, -0.06f), 0.55f, 8f), true);
            Rat(p.Layer(1f).At(r2 + EmblemPainter.V(0.05f, -0.06f), 0.55f, -8f), true);
            var m = p.Layer(1f);
            var from = EmblemPainter.V(-0.75f, 0f);
            // The bolts chain from beside the hero to target r1 and then on to r2; the third bolt
            // branches off downward toward empty ground.
            Bolt(m, from + EmblemPainter.V(0.3f, 0.12f), r1, tint, 1f, 0.05f);
            Bolt(m, r1, r2, tint, 2f, 0.04f);
            Bolt(m, from + EmblemPainter.V(0.25f, -0.2f), EmblemPainter.V(0.15f, -0.62f), tint, 3f, 0.035f);
            p.Layer(1f).Flat(new Color(tint.r, tint.g, tint.b, 0.45f), q => EmblemPainter.Circle(q, from.x, from.y, 0.5f), 0.4f);
            obj(p.Layer(1f).At(from, 0.72f, -8f));
        }

        private static void FusionAura(Scene p, Action<Pen> obj, Color tint)
        {
            var center = EmblemPainter.V(0f, -0.48f);
            HaloRing(p.Layer(1f).At(center, 1f), 1.15f, 0.3f, tint, true);
            Rat(p.Layer(1f).At(-1.22f, -0.4f, 0.5f, 0f, true), true);
            Rat(p.Layer(1f).At(1.25f, -0.38f, 0.5f, 0f), true);
            p.Layer(1f).Flat(new Color(tint.r, tint.g, tint.b, 0.5f), q => EmblemPainter.Circle(q, 0f, 0.12f, 0.5f), 0.45f);
            obj(p.Layer(1f).At(0f, 0.14f, 0.78f));
            p.Layer(1f).Solid(Color.Lerp(tint, Color.white, 0.3f), q => Mathf.Abs(EmblemPainter.Ellipse(q, 0f, 0.72f, 0.3f, 0.07f, 0f)) - 0.025f);
            Sparkle(p.Layer(1f).At(-0.7f, 0.4f, 0.13f), Color.white);
            Sparkle(p.Layer(1f).At(0.75f, 0.5f, 0.1f), Color.white);
        }

        private static void Signature(Scene p, Action<Pen> obj)
        {
            Chevrons(p.Layer(1f).At(-1.05f, 0f, 0.62f), PowYellow);
            Chevrons(p.Layer(1f).At(1.05f, 0f, 0.62f), PowYellow);
            p.Layer(1f).Flat(new Color(1f, 0.9f, 0.6f, 0.4f), q => EmblemPainter.Circle(q, 0f, 0f, 0.6f), 0.5f);
            // The hero's object is drawn larger here (1.05) than in any other scene, between two
            // chevrons and a warm glow.
            obj(p.Layer(1f).At(0f, -0.02f, 1.05f));
            Sparkle(p.Layer(1f).At(-0.55f, 0.62f, 0.14f), Color.white);
            Sparkle(p.Layer(1f).At(0.6f, -0.6f, 0.12f), Color.white);
        }

        #endregion

        #region Keys

        /// <summary>
        /// The prepared key behind a drawn card, or null where none exists.
        /// </summary>
        public static string KeyOf(CardLook look, UpgradeOption o)
        {
            // Any missing hero, option or key yields null.
            if (look == null || look.Hero == null || o == null || o.Key == null)
            {
                return null;
            }

            switch (look.Kind)
            {
                case CardKind.Perk:
                    // Only keys already in the "perk:<id>" form are returned, matching the keys
                    // Warm prepared.
                    return o.Key.StartsWith("perk:") ? o.Key : null;
                case CardKind.Signature: return "signature";
                case CardKind.Ability: return "ability";
                case CardKind.Fusion: case CardKind.FusionLevel:
                    // The part after the first colon is the fusion family; a key without a colon
                    // gives null, as does a family that FusionFamily returns null for.
                    var split = o.Key.IndexOf(':');
                    var family = split >= 0 ? FusionFamily(o.Key.Substring(split + 1)) : null;
                    return family == null ? null : "fusion:" + family;
                default:
                    return null;
            }
        }

        #endregion
    }
}
