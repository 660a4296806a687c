/*
 * Draws the booster-pack opening on the HUD with Unity's immediate-mode GUI: the sealed pack body
 * with its crimped seal, the backs rising out of the torn pack, each card flying to its slot and
 * flipping face up, the chase-card reveal that ends in the collection binder, and the glow and
 * rays left on revealed cards afterwards. Each drawing method compares the current time `now`
 * against timestamps read from CardPack (RipAt, RiseAt, Leave, GlowAt, FlipAt, ShownAt, the Chase
 * times), so progress comes from the clock and not from stored animation counters. Cards are
 * placed by setting GUI.matrix to a base matrix times Around(...). DrawPackCard, Rays, DrawChase
 * and DrawBinder put GUI.matrix back to the matrix they were given. StackPose is shared by
 * DrawStack and DrawPackCard, so a card leaving the stack starts its flight from the pose the
 * stack drew it in. GameSettings.ReducedMotion replaces shakes, spins and white flashes with still
 * poses and dark fades.
 */
using UnityEngine;

namespace BrateNo
{
    public partial class HUD : MonoBehaviour
    {
        /// <summary>One unfoiled pack.</summary>
        private void PackBody(Rect r, CardPack pack, float now, Color foil, Color shine, Color trim, Color best, float alpha)
        {
            // A pack at zero or negative alpha returns before any drawing call is made.
            if (alpha <= 0f)
            {
                return;
            }
            // Factory foil wraps the whole pack.
            UIKit.Fill(r, Alpha(foil, alpha));
            // Three gradients light the foil: a faint shine over the top half, a white highlight
            // over the left 40% whose strength is DealStart times alpha, and a 35% black shade
            // over the right 30%.
            UIKit.Fade(new Rect(r.x, r.y, r.width, r.height * 0.5f), UIKit.Side.Top, Alpha(shine, 0.18f * alpha));
            UIKit.Fade(new Rect(r.x, r.y, r.width * 0.4f, r.height), UIKit.Side.Left, Alpha(new Color(1f, 1f, 1f, 1f), DealStart * alpha));
            UIKit.Fade(new Rect(r.xMax - r.width * 0.3f, r.y, r.width * 0.3f, r.height), UIKit.Side.Right, Alpha(Color.black, 0.35f * alpha));
            // The tiling rect is proportional to the pack's own size (width/30 by height/30), so
            // the lattice pattern repeats more on a bigger pack instead of being stretched.
            CollectorCards.Tex(r, CardArt.Lattice, new Rect(0f, 0f, r.width / 30f, r.height / 30f), Alpha(trim, 0.06f * alpha));
            // The cello is holographic foil, so the chase card is promised by a slowly turning
            // rainbow shimmer across it — tiled far apart so it reads as a hologram, not noise.
            if (pack.HasChase)
            {
                CollectorCards.Tex(r, CardArt.Holo, new Rect(now * 0.15f, 0f, r.width / 240f, r.height / 240f), Alpha(Color.white, 0.4f * alpha));
            }
            // The sheen scrolls the opposite way to the holo (−now × QuietIn) from a 0.3 start
            // offset. Its tiling height is TipGap × height/width, so its proportions follow the
            // pack's aspect.
            CollectorCards.Tex(r, CardArt.Sheen, new Rect(-now * QuietIn + 0.3f, 0f, TipGap, TipGap * r.height / r.width), Alpha(Color.white, 0.3f * alpha));

            // ---- The front, which doubles as the artwork ----
            // The face shows the level the pack was scored at, with "LEVEL" sitting small over it.
            float portrait = r.y + 14f;
            // Two outlined title lines. The second is thicker (3 against 2) and passes a faded
            // trim colour as its last argument, where the first passes default.
            UIKit.Outlined(new Rect(r.x, portrait, r.width, 34f), "GONE", UIKit.Big, Alpha(trim, alpha), Alpha(new Color(0.1f, 0.02f, 0.02f), alpha), 2f, default);
            UIKit.Outlined(new Rect(r.x, portrait + 26f, r.width, 56f), "BONKING", packBig, Alpha(Color.white, alpha), Alpha(new Color(0.1f, 0.02f, 0.02f), alpha), 3f, Alpha(trim, 0.6f));
            // The medallion is centred horizontally and 172 units below the pack's top edge.
            Vector2 face = new Vector2(r.center.x, r.y + 172f);
            // The glow behind the medallion uses the `best` colour when pack.Best is at least 1 or
            // the pack carries a chase card, and `shine` otherwise.
            UIKit.Glow(new Rect(face.x - PortraitSize, face.y - PortraitSize, 240f, 240f), Alpha(pack.Best >= 1 || pack.HasChase ? best : shine, 0.45f * alpha));
            // Three nested diamonds (150, 136, 124) are drawn largest first, so each smaller one
            // covers the middle of the last. The result is a dark rim, a trim band, and a centre
            // of foil darkened 40%.
            CollectorCards.Diamond(face, 150f, Alpha(new Color(0.06f, 0.02f, 0.03f), alpha));
            CollectorCards.Diamond(face, 136f, Alpha(trim, alpha));
            CollectorCards.Diamond(face, 124f, Alpha(Color.Lerp(foil, Color.black, 0.4f), alpha));
            // Both conditions are needed: a positive Level and a Title containing "LEVEL". A null
            // Title counts as empty. With Level 3 and Title "LEVEL UP" the face shows "LEVEL" over
            // "3". With Level 3 and a null Title the caption is blank and the number is "?".
            bool levelled = pack.Level > 0 && (pack.Title ?? "").Contains("LEVEL");
            UIKit.Shadow(new Rect(face.x - 60f, face.y - 44f, PortraitSize, Edge), levelled ? "LEVEL" : "", packSmall, Alpha(trim, alpha));
            string lvl = levelled ? pack.Level.ToString() : "?";
            UIKit.Outlined(new Rect(face.x - 80f, face.y - EndPad, 160f, FlapRadius), lvl, packBig, Alpha(Color.white, alpha), Alpha(Color.black, 0.8f * alpha), 2.5f, default);

            UIKit.Outlined(new Rect(r.x, r.yMax - QuietH, r.width, 36f), "BOOSTER PACK", UIKit.Big, Alpha(trim, alpha), Alpha(new Color(0.1f, 0.02f, 0.02f), alpha), 2f, default);
            // The footer prints the card count, for example Count 5 gives "5 CARDS  ·  SERIES I".
            // Its white text uses TallyStart as its own alpha before the pack alpha is applied.
            UIKit.Shadow(new Rect(r.x, r.yMax - 66f, r.width, Edge), $"{pack.Count} CARDS  ·  SERIES I", packSmall, Alpha(new Color(1f, 1f, 1f, TallyStart), alpha));

            // Zigzag crimp at the foot: the seal.
            Crimp(new Rect(r.x, r.yMax - PageMargin, r.width, PageMargin), foil, trim, alpha, atTop: false);

            // Lit left edge, shaded right edge.
            UIKit.Fill(new Rect(r.x, r.y, 2f, r.height), Alpha(Color.white, 0.18f * alpha));
            // These 2-unit strips run the full height on both sides, at 18% white and 30% black.
            UIKit.Fill(new Rect(r.xMax - 2f, r.y, 2f, r.height), Alpha(Color.black, 0.3f * alpha));
        }

        /// <summary>Zigzag crimped seam: toothed strip with diamonds running along it.</summary>
        private static void Crimp(Rect r, Color foil, Color trim, float alpha, bool atTop)
        {
            // The seam base is the foil colour darkened 35%, the same colour the teeth use below,
            // so teeth and strip merge into one toothed shape.
            PackClip.Fill(r, Alpha(Color.Lerp(foil, Color.black, 0.35f), alpha));
            // Vertical ribs 2 wide, every 5 units, inset 2 from each end and 3 from top and
            // bottom. A 100-wide strip starting at x = 0 gets ribs at 2, 7, … 97, which is 20
            // ribs.
            for (float tx = r.x + 2f; tx < r.xMax - 2f; tx += 5f)
            {
                PackClip.Fill(new Rect(tx, r.y + 3f, 2f, r.height - 6f), Alpha(new Color(1f, 1f, 1f, 0.09f), alpha));
            }
            // The teeth go on the edge facing into the pack: the strip's bottom when the seam sits
            // at the top, and its top when the seam sits at the foot. Diamonds centred on that
            // edge stick out past it.
            float edge = atTop ? r.yMax : r.y;
            for (float x = r.x + 5f; x < r.xMax; x += QuietGap)
            {
                PackClip.Diamond(new Vector2(x, edge), 9f, Alpha(Color.Lerp(foil, Color.black, 0.35f), alpha));
            }
            // A 1-unit trim line sits just beyond the toothed edge: 3 below it for a top seam, 4
            // above it for a foot seam.
            PackClip.Fill(new Rect(r.x, atTop ? r.yMax + 3f : r.y - 4f, r.width, 1f), Alpha(trim, 0.5f * alpha));
        }

        /// <summary>How far up out of the pack the cards that have come up are — zero while
        /// they are still sealed inside it.</summary>
        private static float StackRise(CardPack pack, float now)
        {
            if (now <= pack.RipAt)
            {
                return 0f;
            }
            // k is the progress from RipAt to RiseAt. The 0.05 floor keeps the division finite
            // when RiseAt is not after RipAt. Example: RipAt 2, RiseAt 2.5, now 2.25 gives k =
            // 0.5. If both times are equal, the rise completes 0.05 after the rip.
            float k = Mathf.Clamp01((now - pack.RipAt) / Mathf.Max(0.05f, pack.RiseAt - pack.RipAt));
            // StackPose feeds this value to LerpUnclamped, so whatever the chosen easing returns,
            // including anything above 1, is passed straight into the card positions.
            return GameSettings.ReducedMotion ? Smooth(k) : EaseOutBack(k);
        }

        /// <summary>Where one of the stacked cards sits and at what angle, at a given rise.</summary>
        /// <param name="cw">Width of the full-size, upgrade-screen card.</param>
        /// <param name="ch">Height of the full-size, upgrade-screen card.</param>
        private static void StackPose(Rect packRect, int i, int n, float cw, float ch, float rise, out Vector2 centre, out float angle, out float scale)
        {
            // The stacked-card scale is capped at 0.62. It shrinks further when the full-size card
            // would not fit in the pack's width minus 44 or its height below the flap. Example: cw
            // 300 in a 220-wide pack gives 176/300 ≈ 0.587, which is used if the height bound is
            // not smaller.
            scale = Mathf.Min(0.62f, (packRect.width - 44f) / cw, (packRect.height - FlapRadius + 4f) / ch);
            float h = ch * scale;
            float out0 = packRect.y + FlapRadius - 7f;     // mostly hidden under the flap
            // spread centres the index on zero. With n = 5 it runs −2 … 2. With n = 4 it runs
            // −1.5, −0.5, 0.5, 1.5.
            float spread = i - (n - 1) * 0.5f;
            // At rise 0 the card's top is EndCardGap above out0. At rise 1 the top is 62% of the
            // card's height above out0.
            float y = Mathf.LerpUnclamped(out0 - EndCardGap, out0 - h * 0.62f, rise);
            // y + h/2 turns the top edge into a centre. Cards fan sideways by spread × EndCardGap
            // × rise. Outer cards drop 8 per step of |spread| to form an arc, and each higher
            // index is lifted 2 more.
            centre = new Vector2(packRect.center.x + spread * EndCardGap * rise, y + h * 0.5f + Mathf.Abs(spread) * 8f * rise - i * 2f);
            // Tilt is 5° per step of spread. With five cards at full rise, the outer cards lean
            // ±10°.
            angle = spread * 5f * rise;
        }

        /// <summary>The cards still standing in the opened pack, backs up, until each one
        /// leaves for its slot.</summary>
        private void DrawStack(GameManager gm, CardPack pack, Rect packRect, int n, float x0, float y0, float cw, float ch, float gap, float now, Matrix4x4 m)
        {
            float rise = StackRise(pack, now);
            // The hand is dimmed while the chase card is up.
            bool chaseRaised = pack.HasChase && now >= pack.ChaseRise && now < pack.ChaseGone + 0.3f;
            // Drawing from the last index down leaves card 0 painted on top of the stack.
            for (int i = n - 1; i >= 0; i--)
            {
                // From Leave(i) onward, DrawPackCard owns this card, so the stack stops drawing
                // it.
                if (now >= pack.Leave(i))
                {
                    // Already on its way to its slot.
                    continue;
                }
                StackPose(packRect, i, n, cw, ch, rise, out Vector2 centre, out float angle, out float scale);
                // The back is drawn in its slot's coordinates. The matrix moves and turns it by
                // (centre − slot centre) into its stack pose, so slot layout and stack pose stay
                // independent.
                Rect r = new Rect(x0 + i * (cw + gap), y0, cw, ch);
                GUI.matrix = m * Around(r.center, angle, scale, scale, centre - r.center);
                // glowK 0 keeps every stacked back plain. Only dim changes while the chase card is
                // up.
                UpgradeBack(r, now, CardGlow(gm.Choices[i]), glowK: 0f, dim: chaseRaised);
            }
        }

        /// <summary>One of the cards in a pack as it is dealt and then reveals itself.</summary>
        private void DrawPackCard(GameManager gm, CardPack pack, int i, int n, Rect slot, Rect packRect,
                                  float now, float titleH, float descH, Matrix4x4 baseMatrix)
        {
            float out0 = pack.Leave(i);
            // Before Leave(i) the card is still in the stack and DrawStack draws it, so nothing is
            // drawn here.
            if (now < out0)
            {
                return;
            }
            UpgradeOption c = gm.Choices[i];
            int flair = pack.Flair(i);
            Color glow = CardGlow(c);
            bool chaseRaised = pack.HasChase && now >= pack.ChaseRise && now < pack.ChaseGone + 0.3f;
            bool calm = GameSettings.ReducedMotion;

            // StackPose at full rise gives the launch point, launch angle and launch scale:
            // exactly where the stack drew this card.
            StackPose(packRect, i, n, slot.width, slot.height, 1f, out Vector2 stackAt, out float from, out float squash);
            float t = EaseOutCubic(Mathf.Clamp01((now - out0) / pack.FlyTime));
            // The sine term arcs the flight upward, peaking 110 above the straight line at t =
            // 0.5.
            Vector2 pos = Vector2.Lerp(stackAt, slot.center, t) + new Vector2(0f, -110f * Mathf.Sin(Mathf.PI * t));
            int mid = pack.Count / 2;
            // The launch tilt adds 22° per index from the middle and ±12° alternating by parity,
            // then decays to 0 by landing. Example: Count 5, i = 0, stack angle −10 gives −10 − 44
            // − 12 = −66° at launch.
            float angle = calm ? 0f : (1f - t) * (from + (i - mid) * 22f + (i % 2 == 0 ? -12f : 12f));
            float scale = Mathf.Lerp(squash, 1f, t);

            // More demonstrative as flair rises, so a MYTHIC is visibly different.
            float shake = 0f;
            // For flair 1 and above, the shake builds from 0 at GlowAt to 1 at FlipAt. The FlipAt
            // > GlowAt check keeps the division positive.
            if (flair >= 1 && now >= pack.GlowAt(i) && pack.FlipAt(i) > pack.GlowAt(i))
            {
                shake = Mathf.Clamp01((now - pack.GlowAt(i)) / (pack.FlipAt(i) - pack.GlowAt(i)));
            }
            if (flair >= 1 && now >= pack.FlipAt(i))
            {
                shake = 1f;
            }
            // The shake only acts until ShownAt.
            if (shake > 0f && now < pack.ShownAt(i))
            {
                // The jitter amplitude grows with the square of shake and with flair: at full
                // shake, flair 1 gives 3.5 and flair 3 gives 8.5.
                float amp = shake * shake * (1f + 2.5f * flair);
                if (!calm)
                {
                    // Different sine and cosine frequencies, offset by index, keep the cards from
                    // jittering in step.
                    pos += new Vector2(Mathf.Sin(now * 77f + i), Mathf.Cos(now * 61f + i * 2f)) * amp;
                }
                // Swell at full shake is 5% × flair/3, so flair 3 grows by 5%.
                scale *= 1f + 0.05f * shake * flair / 3f;
            }

            // Before FlipAt the ratio is negative and clamps to 0, so the back stays up.
            float flip = Mathf.Clamp01((now - pack.FlipAt(i)) / pack.FlipTime);
            bool showFront = flip >= 0.5f;
            // |cos(flip·π)| goes 1 → 0 → 1 over the flip. It is used as the horizontal scale, so
            // the card narrows to an edge, swaps faces at the midpoint, then widens. Reduced
            // motion keeps full width and just swaps.
            float turn = calm ? 1f : Mathf.Abs(Mathf.Cos(flip * Mathf.PI));
            // Punch on the flip — no white flood, so it reads as a snap rather than a strobe.
            if (showFront && !calm)
            {
                float since = now - pack.ShownAt(i);
                // The punch lasts 0.28 + 0.06 × flair and starts with a boost of 0.06 + 0.06 ×
                // flair. Flair 2 gives an 18% boost over 0.4.
                float punch = 1f - EaseOutCubic(since / (0.28f + 0.06f * flair));
                scale *= 1f + punch * (0.06f + 0.06f * flair);
            }

            Rect r = new Rect(slot.center.x - slot.width * 0.5f, slot.center.y - slot.height * 0.5f, slot.width, slot.height);
            // rel is the flight offset from the slot. Around applies it as a translation, so the
            // card itself is always laid out at its slot.
            Vector2 rel = pos - slot.center;

            // The glow behind the back exists only while shaking and before the flip.
            if (!showFront && shake > 0f)
            {
                // The glow swells as the vibration builds and is gone once the card flips.
                // Rays sit underneath the card.
                GUI.matrix = baseMatrix * Around(r.center, angle, scale, scale, rel);
                UIKit.Glow(new Rect(r.x - 70f, r.y - 70f, r.width + 140f, r.height + 140f),
                    Alpha(glow, (0.25f + 0.45f * shake) * (calm ? 0.9f : 0.8f + 0.2f * Mathf.Sin(now * 18f))));
                if (flair >= 3)
                {
                    // The pre-flip burst always passes 3 as the flair and shake × 0.6 as its time,
                    // so every flair from 3 up gets the flair-3 ray count and length here.
                    Rays(r.center, glow, shake * 0.6f, 3, GUI.matrix, shake);
                }
            }

            if (showFront && flair >= 1)
            {
                // The face glow is drawn untilted (angle 0) but at the card's scale and offset.
                GUI.matrix = baseMatrix * Around(r.center, 0f, scale, scale, rel);
                float y = calm ? 0.85f : TallyStart + QuietIn * Mathf.Sin(now * 3f + i * 1.7f);
                Rect boosted = new Rect(r.x - 60f, r.y - 60f, r.width + 120f, r.height + 120f);
                // The glow alpha steps by flair: 0.18 for flair 1, 0.3 for flair 2, 0.42 for 3 and
                // above. It is multiplied by a gentle pulse, or a flat 0.85 under reduced motion.
                UIKit.Glow(boosted, Alpha(glow, (flair == 2 ? 0.3f : flair == 1 ? 0.18f : 0.42f) * y));
            }

            // turn scales only x, which gives the flip its edge-on look.
            GUI.matrix = baseMatrix * Around(r.center, angle, scale * turn, scale, rel);
            if (!showFront)
            {
                UpgradeBack(r, now, glow, glowK: shake * (flair >= 1 ? 1f : 0f), chaseRaised);
            }
            else
            {
                UpgradeCards.Draw(r, c, i, titleH, descH, now, 0f, false);
                float shown = now - pack.ShownAt(i);
                if (ComicCards.On)
                {
                    // The reveal flash is drawn over the card.
                    ComicPack.LandingFlash(r, shown);
                }
                else
                {
                    // Cards of flair 2 and above get a solid 3-unit frame just outside the face.
                    if (flair >= 2)
                    {
                        UIKit.Frame(new Rect(r.x - 3f, r.y - 3f, r.width + 6f, r.height + 6f), Alpha(glow, 0.9f), 3f);
                    }
                    // On reveal, reduced motion fades from 80% black over 0.2. Otherwise a 70%
                    // white flash fades over 0.35. At 0.1 into the flash its alpha is 0.7 × (1 −
                    // 0.1/0.35) = 0.5.
                    if (calm)
                    {
                        if (shown < 0.2f)
                        {
                            UIKit.Fill(r, new Color(0f, 0f, 0f, 0.8f * (1f - shown / 0.2f)));
                        }
                    }
                    else if (shown < 0.35f)
                    {
                        UIKit.Fill(r, new Color(1f, 1f, 1f, 0.7f * (1f - shown / 0.35f)));
                    }
                }
            }
            // Restoring the base matrix keeps the next card's transform from stacking on this one.
            GUI.matrix = baseMatrix;
        }

        // ====================================================================================
        // Back + burst
        // ====================================================================================

        /// <summary>Card back: gold frames over a lattice, a diamond medallion with the monogram
        /// and a sheen sliding across, warming toward the card's own colour as it is about to
        /// reveal.</summary>
        private static void UpgradeBack(Rect r, float now, Color glow, float glowK, bool dim)
        {
            // In comic mode the comic back replaces this whole drawing.
            if (ComicCards.On)
            {
                ComicPack.Back(r, now, glow, glowK, dim);
                return;
            }
            UIKit.Fill(r, new Color(0.09f, 0.06f, 0.1f, 0.98f));
            Rect inner = CollectorCards.Inset(r, EndCardGap);
            UIKit.Fill(inner, new Color(0.13f, 0.06f, 0.09f));
            CollectorCards.Tex(inner, CardArt.Lattice, new Rect(0f, 0f, inner.width / EndPad, inner.height / EndPad),
                new Color(1f, TallyStart, 0.4f, 0.12f));
            // As glowK goes 0 → 1 the gold frames, diamonds and monogram move toward the card's
            // own glow colour, and the medallion glow rises from 0.3 to 0.8 alpha.
            Color gold = Color.Lerp(PackGold, glow, glowK);
            UIKit.Frame(inner, Alpha(gold, 0.85f), 2f);
            UIKit.Frame(CollectorCards.Inset(inner, 6f), Alpha(gold, 0.35f), 1f);
            Vector2 c = r.center;
            UIKit.Glow(new Rect(c.x - PortraitSize, c.y - PortraitSize, 240f, 240f),
                Alpha(Color.Lerp(new Color(0.9f, 0.3f, 0.2f), glow, glowK), 0.3f + 0.5f * glowK));
            CollectorCards.Diamond(c, 130f, new Color(0.05f, 0.02f, 0.03f));
            CollectorCards.Diamond(c, 118f, gold);
            CollectorCards.Diamond(c, 106f, new Color(0.16f, 0.05f, 0.08f));
            UIKit.Outlined(new Rect(r.x, c.y - 36f, r.width, 72f), "GB", UIKit.Huge, Color.Lerp(Color.white, glow, glowK * 0.5f),
                new Color(0.12f, 0.02f, 0.03f), 2.5f, default);
            // A small diamond sits 16 units in from each corner of the inner panel.
            foreach (Vector2 p in new[] { new Vector2(inner.x + 16f, inner.y + 16f), new Vector2(inner.xMax - 16f, inner.y + 16f),
                                          new Vector2(inner.x + 16f, inner.yMax - 16f), new Vector2(inner.xMax - 16f, inner.yMax - 16f) })
            {
                CollectorCards.Diamond(p, 14f, Alpha(gold, 0.8f));
            }
            // Adding r.x × 0.002 to the offset gives cards in different columns a different sheen
            // phase. The sheen also brightens by QuietIn × glowK.
            CollectorCards.Tex(r, CardArt.Sheen, new Rect(-now * 0.3f + r.x * 0.002f, 0f, 1f, r.height / r.width),
                new Color(1f, 1f, 1f, 0.12f + QuietIn * glowK));
            if (glowK > 0f)
            {
                // The tint grows with the square of glowK: at 0.5 it is 0.22 × 0.25 = 0.055.
                UIKit.Fill(r, Alpha(glow, 0.22f * glowK * glowK));
            }
            if (dim)
            {
                UIKit.Fill(r, new Color(0f, 0f, 0f, 0.35f));
            }
        }

        /// <summary>Rays bursting off a card, turning over time. Plain bars under the card
        /// with a paler core on each.</summary>
        private static void Rays(Vector2 centre, Color c, float since, int flair, Matrix4x4 baseMatrix, float strength = 1f)
        {
            // Ray count and length by flair: 18 rays of 900 for flair 4 and above, 14 of 620 for
            // flair 3, 9 of 420 otherwise.
            int count = flair >= 4 ? 18 : flair == 3 ? 14 : 9;
            float len = flair >= 4 ? 900f : flair == 3 ? 620f : 420f;
            // Lesser bursts settle down after a moment; flair 4 keeps its full strength.
            float alpha = (flair >= 4 ? 0.12f : flair == 3 ? 0.1f : 0.06f) * Mathf.Clamp01(since / 0.25f) * strength;
            if (flair < 4)
            {
                // Below flair 4, after 1.4 the alpha eases over 1.2 to a 40% floor. At since 2.0
                // the factor is 0.5 × 0.6 + 0.4 = 0.7. Before 1.4 the clamp gives 1, so the factor
                // is 1.
                alpha *= Mathf.Clamp01(1f - (since - 1.4f) / 1.2f) * 0.6f + 0.4f;
            }
            for (int i = 0; i < count; i++)
            {
                float spin = GameSettings.ReducedMotion ? 0f : since;
                // Each bar points up from the centre and is rotated by its share of 360° plus a
                // spin of 22° per unit for flair 4 and 12° otherwise. Reduced motion stops the
                // spin.
                GUI.matrix = baseMatrix * Around(centre, i * (360f / count) + spin * (flair >= 4 ? 22f : 12f), 1f, 1f, Vector2.zero);
                // Flair 4 colours each ray by hue around the circle and drifts the hues with the
                // spin. Lower flair uses the given colour.
                Color rc = flair >= 4 ? Color.HSVToRGB(Mathf.Repeat(i / (float)count + spin * 0.2f, 1f), 0.6f, 1f) : c;
                UIKit.Fill(new Rect(centre.x - 16f, centre.y - len, 32f, len), Alpha(rc, alpha));
                // A 10-wide white core at 60% of the bar's alpha runs along the middle of each
                // 32-wide bar.
                UIKit.Fill(new Rect(centre.x - 5f, centre.y - len, 10f, len), Alpha(Color.white, alpha * 0.6f));
            }
            GUI.matrix = baseMatrix;
        }

        /// <summary>The chase card reveal: the card rises out of the pack's mouth back up,
        /// shakes, flips to its face, is stamped and named, then flies off into the binder.</summary>
        private void DrawChase(CardPack pack, float w, float h, Vector2 mouth, float now, Matrix4x4 baseMatrix)
        {
            Collectibles.Pull chase = pack.Chase;
            // A pull without a card draws nothing, not even the curtain or binder.
            if (chase.Card == null)
            {
                return;
            }
            // The reveal centre sits just below mid-screen, and the binder dock sits 120 from the
            // right edge and 170 down.
            Vector2 seal = new Vector2(w * 0.5f, h * 0.52f);
            Vector2 dock = new Vector2(w - 120f, 170f);
            // The curtain fades in over 0.5 after ChaseRise and out over 0.6 after ChaseCollect.
            float curtain = Smooth((now - pack.ChaseRise) / 0.5f) * (1f - Smooth((now - pack.ChaseCollect) / 0.6f));

            // The backdrop is drawn under a scale-only matrix with a 50-unit margin, so its
            // placement does not depend on baseMatrix. baseMatrix is then restored.
            GUI.matrix = Matrix4x4.Scale(new Vector3(UIKit.Scale, UIKit.Scale, 1f));
            UIKit.Fill(new Rect(-50f, -50f, w + 100f, h + 100f), new Color(0.01f, 0f, 0.02f, 0.78f * curtain));
            UIKit.Vignette(new Rect(0f, 0f, w, h), new Color(0.3f, 0.05f, 0.4f, 0.5f * curtain));
            GUI.matrix = baseMatrix;

            Rect card = new Rect(seal.x - 180f, seal.y - 252f, 360f, 504f);

            // Over 0.75 the card rises from 60 below the pack mouth to the seal and grows from
            // quarter scale to full. Its wobble shrinks as the lift completes.
            float lift = EaseOutCubic((now - pack.ChaseRise) / 0.75f);
            Vector2 pos = Vector2.Lerp(mouth + new Vector2(0f, 60f), seal, lift);
            float scale = Mathf.Lerp(0.25f, 1f, lift);
            bool calm = GameSettings.ReducedMotion;
            float wobble = calm ? 0f : (1f - lift) * 18f * Mathf.Sin(now * 9f);
            // The shake ramps from ChaseUp to ChaseFlip and holds at 1 after the flip. The 0.05
            // floor keeps the division finite.
            float shake = now >= pack.ChaseUp ? Mathf.Clamp01((now - pack.ChaseUp) / Mathf.Max(0.05f, pack.ChaseFlip - pack.ChaseUp)) : 0f;
            if (now >= pack.ChaseFlip)
            {
                shake = 1f;
            }
            float flip = Mathf.Clamp01((now - pack.ChaseFlip) / RevealFly);
            // Once flip passes halfway, this flag is true and the face branch below is taken.
            bool showBack = flip >= 0.5f;
            float turn = calm ? 1f : Mathf.Abs(Mathf.Cos(flip * Mathf.PI));
            float collect = Mathf.Clamp01((now - pack.ChaseCollect) / 0.6f);

            if (collect > 0f)
            {
                // Squaring collect makes the flight to the binder start slowly. It arcs up to 120
                // at the midpoint and shrinks the card to 12%.
                float t = collect * collect;
                pos = Vector2.Lerp(seal, dock, t) + new Vector2(0f, -120f * Mathf.Sin(Mathf.PI * collect));
                scale = Mathf.Lerp(1f, 0.12f, t);
                wobble = calm ? 0f : -25f * t;
                // Particles are emitted only on Repaint, so the other OnGUI event passes in a
                // frame add none. A 90% chance per repaint thins the trail.
                if (Event.current.type == EventType.Repaint && Random.value < 0.9f)
                {
                    Emit(pos + Random.insideUnitCircle * 30f * scale, Random.insideUnitCircle * 60f,
                        Color.HSVToRGB(Random.value, 0.5f, 1f), 1, Random.Range(10f, 20f), 0.5f, 0f, 2f);
                }
            }

            // After ChaseGone the card is gone and only the binder is drawn.
            if (now >= pack.ChaseGone)
            {
                DrawBinder(pack, dock, now);
                return;
            }

            if (!showBack)
            {
                if (shake > 0f)
                {
                    // The pre-flip burst uses flair 4 with shake × 1.2 as its time.
                    Rays(pos, Color.white, shake * 1.2f, 4, baseMatrix, shake);
                    if (!calm)
                    {
                        pos += new Vector2(Mathf.Sin(now * 83f), Mathf.Cos(now * 71f)) * (1.5f + 9f * shake * shake);
                    }
                    scale *= 1f + 0.06f * shake;
                    // Spawn chance per repaint is 0.4 + shake, so from shake 0.6 on a particle is
                    // emitted on every repaint.
                    if (Event.current.type == EventType.Repaint && Random.value < 0.4f + shake)
                    {
                        float a = Random.Range(0f, 2f * Mathf.PI);
                        // Particles start on a ring 320–520 from the card, with velocity 2.2 ×
                        // their offset pointing inward, so they converge on it.
                        Vector2 from = pos + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * Random.Range(320f, 520f);
                        Emit(from, (pos - from) * 2.2f, Color.HSVToRGB(Random.value, 0.5f, 1f), 1, Random.Range(10f, 18f), 0.42f, 0f, 0f);
                    }
                }
                UIKit.Glow(new Rect(pos.x - 300f * scale, pos.y - 380f * scale, 600f * scale, 760f * scale),
                    Alpha(Color.HSVToRGB(Mathf.Repeat(now * 0.5f, 1f), 0.6f, 1f), (0.3f + 0.5f * shake) * lift));
                GUI.matrix = baseMatrix * Around(card.center, wobble, scale * turn, scale, pos - card.center);
                CollectorCards.DrawBack(card, now, shake, 1f);
                GUI.matrix = baseMatrix;
                return;
            }

            {
                float since = now - pack.ChaseShown;
                bool comic = ComicCards.On;
                Color finish = comic ? ComicCollector.FinishColor(chase.Finish, now, 0f) : CollectorCards.FrameColor(chase.Finish, now, 0f);
                if (collect <= 0f)
                {
                    // A finish of 2 or above gets the flair-4 burst, and lower finishes get flair
                    // 3. The burst and glow stop once collection starts.
                    Rays(pos, finish, since, (int)chase.Finish >= 2 ? 4 : 3, baseMatrix);
                    UIKit.Glow(new Rect(pos.x - 340f, pos.y - 420f, 680f, 840f),
                        Alpha(finish, calm ? 0.5f : 0.45f + 0.1f * Mathf.Sin(now * 3f)));
                }
                // The face slams in 22% oversize, settling over 0.45. Reduced motion skips it.
                float slam = calm ? 0f : 1f - EaseOutCubic(since / 0.45f);
                float szoom = scale * (1f + 0.22f * slam);
                GUI.matrix = baseMatrix * Around(card.center, wobble, szoom * turn, szoom, pos - card.center);
                // The card's face.
                CollectorCards.Draw(card, chase.Card, chase.Finish, now, 1f, chase.Count);
                if (calm)
                {
                    if (since < 0.25f)
                    {
                        UIKit.Fill(card, new Color(0f, 0f, 0f, 0.8f * (1f - since / 0.25f)));
                    }
                }
                else if (since < 0.5f)
                {
                    UIKit.Fill(card, new Color(1f, 1f, 1f, 0.9f * (1f - since / 0.5f)));
                }
                // The NEW / copy-count stamp punches in shortly after the reveal.
                if (since > 0.35f && collect < 0.3f)
                {
                    // Over 0.18 the stamp fades in while its scale drops from 2.4 to 1.
                    float inf = Mathf.Clamp01((since - 0.35f) / 0.18f);
                    float k = calm ? 1f : Mathf.Lerp(2.4f, 1f, EaseOutCubic(inf));
                    if (comic)
                    {
                        ComicCollector.RevealStamp(card, chase.IsNew, chase.Count, k, inf);
                    }
                    else
                    {
                        Rect stamp = new Rect(card.xMax - 150f, card.y - 26f, 170f, 56f);
                        // The stamp's matrix is built on top of the card's, so it follows the
                        // card's wobble, flip and zoom, then tilts −12° about its own centre.
                        GUI.matrix = baseMatrix * Around(card.center, wobble, szoom * turn, szoom, pos - card.center)
                                                * Around(stamp.center, -12f, k, k, Vector2.zero);
                        // A first copy gets a red "NEW!". A repeat gets a blue "×count".
                        Color hit = chase.IsNew ? new Color(1f, 0.22f, 0.25f) : new Color(0.35f, 0.75f, 1f);
                        UIKit.Fill(stamp, Alpha(hit, inf));
                        UIKit.Frame(CollectorCards.Inset(stamp, 4f), Alpha(Color.white, 0.85f * inf), 2f);
                        UIKit.Outlined(stamp, chase.IsNew ? "NEW!" : $"×{chase.Count}", stampStyle, Alpha(Color.white, inf),
                            Alpha(new Color(0.2f, 0f, 0f), inf), 2f, default);
                    }
                }
                GUI.matrix = baseMatrix;
                // The finish nameplate under the card.
                if (collect <= 0f)
                {
                    // The nameplate fades in between 0.4 and 0.7 after the reveal.
                    float a = Mathf.Clamp01((since - 0.4f) / 0.3f);
                    float bannerY = card.yMax + 18f;
                    string label = Collectibles.FinishName(chase.Finish) + " FINISH";
                    if (comic)
                    {
                        ComicCollector.FinishLine(new Rect(0f, bannerY, w, 50f), chase.Finish, now, a);
                    }
                    else
                    {
                        UIKit.Outlined(new Rect(0f, bannerY, w, 50f), label, UIKit.Huge, Alpha(finish, a), Alpha(Color.black, 0.85f * a), 2.5f, default);
                        // halfText pushes the diamonds out with label length: a 20-character label
                        // gives 350 each side of centre.
                        float halfText = 230f + label.Length * 6f;
                        // The row has Finish + 1 diamonds on each side, stepping 26 outward, with
                        // colour phases offset per diamond and between the two sides.
                        for (int d = 0; d <= (int)chase.Finish; d++)
                        {
                            CollectorCards.Diamond(new Vector2(w * 0.5f - halfText - d * 26f, bannerY + 28f), 20f,
                                Alpha(CollectorCards.FrameColor(chase.Finish, now, d * 0.2f), a));
                            CollectorCards.Diamond(new Vector2(w * 0.5f + halfText + d * 26f, bannerY + 28f), 20f,
                                Alpha(CollectorCards.FrameColor(chase.Finish, now, d * 0.2f + 0.5f), a));
                        }
                    }
                    // Only Mythic and Legendary finishes add an odds suffix.
                    string odds = chase.Finish == CardFinish.Mythic ? "  ·  1 in 12,500 packs"
                                : chase.Finish == CardFinish.Legendary ? "  ·  1 in 2,500 packs" : "";
                    UIKit.Shadow(new Rect(0f, bannerY + 58f, w, 30f),
                        $"{(chase.IsNew ? "Added to your collection" : $"Copy number {chase.Count}")}" +
                        $"  ·  {Collectibles.UniqueOwned} / {Collectibles.Total} cards  ·  {Collectibles.NumberText(chase.Card)}{odds}",
                        packHint, Alpha(Color.white, 0.85f * a));
                    DrawBinder(pack, dock, now);
                    return;
                }
                DrawBinder(pack, dock, now);
            }
        }

        /// <summary>The collection binder the chase card flies into: it pops as the card lands
        /// and a "+1" floats off.</summary>
        private void DrawBinder(CardPack pack, Vector2 at, float now)
        {
            // The binder fades in over 0.4 from ChaseShown and fades out over 0.4 starting 0.9
            // after ChaseGone.
            float shown = Smooth((now - pack.ChaseShown) / 0.4f) * (1f - Smooth((now - pack.ChaseGone - 0.9f) / 0.4f));
            if (shown <= 0f)
            {
                return;
            }
            // After binderPulse the binder pops to 135% and settles back over 0.35.
            float pop = now >= binderPulse ? 1f + 0.35f * (1f - EaseOutCubic((now - binderPulse) / 0.35f)) : 1f;
            // Three fanned pages.
            Matrix4x4 m = GUI.matrix;
            // Depths 2, 1, 0 are drawn back to front with turns of +9°, 0°, −9° and offsets of +7,
            // 0, −7.
            for (int depth = 2; depth >= 0; depth--)
            {
                Rect page = new Rect(at.x - 30f, at.y - 42f, 60f, 84f);
                GUI.matrix = m * Around(at, (depth - 1) * 9f, pop, pop, new Vector2((depth - 1) * 7f, 0f));
                CollectorCards.DrawBack(page, now, 0f, shown);
            }
            GUI.matrix = m;
            bool popped = now >= binderPulse;
            // Before the pulse, a new card is left out of the count, so the total ticks up when
            // the card lands: 41 owned shows "40" until binderPulse, then "41".
            int seen = Collectibles.UniqueOwned - (!popped && pack.Chase.IsNew ? 1 : 0);
            UIKit.Shadow(new Rect(at.x - 120f, at.y + 48f, 240f, 26f), "COLLECTION", packSmall, Alpha(Color.white, 0.8f * shown));
            UIKit.Shadow(new Rect(at.x - 120f, at.y + 70f, 240f, 30f), $"{seen} / {Collectibles.Total}", UIKit.Center,
                Alpha(popped ? new Color(1f, 0.85f, 0.35f) : Color.white, shown));
            // The "+1" rises 30 units per unit of time and fades out over 1.2.
            if (popped && now - binderPulse < 1.2f)
            {
                UIKit.Outlined(new Rect(at.x + 20f, at.y - 70f - 30f * (now - binderPulse), 80f, 40f), "+1", UIKit.Big,
                    Alpha(PackGold, 1f - (now - binderPulse) / 1.2f), Alpha(Color.black, 0.8f), 2f, default);
            }
        }

        // ====================================================================================
        // Afterglow
        // ====================================================================================

        private void PackAfterglow(GameManager gm, float w, float h, float x0, float y0, float cw, float ch, float gap)
        {
            if (Event.current.type == EventType.Repaint)
            {
                // Pack events are consumed only on Repaint, once per frame's drawing pass rather
                // than on every GUI event.
                ConsumePackEvents(gm, w, h, x0, y0, cw, ch, gap);
            }
            // The afterglow arrays are used only when they belong to the current pack's start
            // time.
            if (packShownFor != gm.Pack.Start)
            {
                return;
            }
            float now = Time.unscaledTime;
            Matrix4x4 m = GUI.matrix;
            // The loop is bounded by both lists, so a mismatch in lengths cannot index past
            // either.
            for (int i = 0; i < Mathf.Min(gm.Choices.Count, shownAt.Length); i++)
            {
                // A negative shownAt marks a card not yet revealed.
                if (shownAt[i] < 0f)
                {
                    continue;
                }
                Rect r = new Rect(x0 + i * (cw + gap), y0, cw, ch);
                if (ComicCards.On)
                {
                    // Over the front face.
                    ComicPack.Slap(r, CardGlow(gm.Choices[i]), shownFlair[i], now - shownAt[i]);
                }
                if (shownFlair[i] >= 2)
                {
                    // Flair 2 and above keep rays after the reveal, timed from that card's own
                    // reveal, so flair 2 and 3 dim to their floor while flair 4 stays full.
                    Rays(r.center, CardGlow(gm.Choices[i]), now - shownAt[i], shownFlair[i], m, 1f);
                }
            }
            DrawComicBits();
        }
    }
}
