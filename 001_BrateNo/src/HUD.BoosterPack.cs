using UnityEngine;

namespace BrateNo
{
    public partial class HUD : MonoBehaviour
    {
        // A booster pack rendered front-on: a foil strip across the top with a grip tab at its loose
        // end, and the art panel below it. Tear along the strip to open it; the flap peels up off the
        // sealed end as you go.

        private void ConsumePackEvents(GameManager gm, float w, float h, float x0, float y0, float cw, float ch, float gap)
        {
            CardPack pack = gm.Pack;
            // The reveal timing is keyed to the pack's Start time, so a new pack resets every slot
            // to -10. That value is well in the past, so no card reads as just revealed.
            if (packShownFor != pack.Start)
            {
                packShownFor = pack.Start;
                // The arrays only ever grow. A smaller later pack reuses the longer arrays, and
                // the reset loop below clears all of their slots, including ones the new pack
                // won't use.
                if (shownAt.Length < pack.Count) { shownAt = new float[pack.Count]; shownFlair = new int[pack.Count]; }
                for (int i = 0; i < shownAt.Length; i++) shownAt[i] = -10f;
            }
            Rect capsule = PackRect(w, y0, ch);
            Vector2 flapSpark = new Vector2(capsule.center.x, capsule.y + 70f);
            // The queue is drained completely here, so each pack event triggers its effects
            // exactly once, on the frame it is consumed.
            while (pack.Events.Count > 0)
            {
                PackEvent e = pack.Events.Dequeue();
            switch (e.Kind)
                {
                    case PackEventKind.Land:
                        // Landing dust under the pack and a small kick
                        for (int j = 0; j < 16; j++)
                            Emit(new Vector2(capsule.center.x + Random.Range(-140f, 140f), capsule.yMax - 6f),
                                 new Vector2(Random.Range(-260f, 260f), Random.Range(-90f, -20f)),
                                 new Color(TallyStart, 0.7f, 0.65f, 0.35f), 2, Random.Range(18f, 34f), Random.Range(0.4f, 0.7f), 0f, 3f);
                        Kick(4f, 0f, Color.clear, 6f);
                        break;
                    case PackEventKind.Rip:
                    {
                        Color flair = e.Flair >= 4 ? Color.white : e.Flair >= 1 ? pack.BestColor : PackGold;
                        // The spark count grows with flair: flair 0 gives 26 sparks, and flair 4
                        // gives 26 + 32 = 58.
                        int burst = 26 + e.Flair * 8;
                        ComicPack.Stock stock = ComicPack.StockFor(pack.Title);
                        for (int j = 0; j < burst; j++)
                        {
                            float a = Random.Range(-160f, -20f) * Mathf.Deg2Rad;
                            Color c = e.Flair >= 4 ? Color.HSVToRGB(Random.value, 0.6f, 1f)
                                : ComicCards.On ? (j % 3 == 0 ? ComicTheme.Paper : j % 3 == 1 ? stock.Base : Color.Lerp(flair, ComicTheme.Yellow, 0.5f))
                                : j % 3 == 0 ? Color.white : Color.Lerp(flair, PackGold, Random.value * 0.5f);
                            Emit(flapSpark + new Vector2(Random.Range(-120f, PortraitSize), 0f), new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * Random.Range(250f, 700f),
                                 c, (byte)(j % 4 == 0 ? 1 : 0), Random.Range(7f, 15f), Random.Range(0.7f, 1.3f), 1100f, TipGap);
                        }
                        // The shake strength stops growing at flair 4, where it reaches 5 + 12 =
                        // 17. From flair 2 up the flash grows too, so flair 3 gives 0.18 + 0.18 =
                        // 0.36.
                        Kick(5f + 3f * Mathf.Min(e.Flair, 4), e.Flair >= 2 ? 0.18f + 0.06f * e.Flair : 0.1f, Color.Lerp(flair, Color.white, 0.5f), 6f);
                        break;
                    }
                    case PackEventKind.Reveal:
                    {
                        // Reveal: burst over the card and its slot word above it
                        int idx = e.Card;
                        // A Reveal for an index outside Choices is dropped without any effect,
                        // rather than drawing a slot with no option behind it.
                        if (idx < 0 || idx >= gm.Choices.Count) break;
                        // Choices can outnumber shownAt, so a valid card may still get its burst
                        // and banner without a recorded reveal time.
                        if (idx < shownAt.Length) { shownAt[idx] = Time.unscaledTime; shownFlair[idx] = e.Flair; }
                        Rect slot = new Rect(x0 + idx * (cw + gap), y0, cw, ch);
                        UpgradeOption o = gm.Choices[idx];
                        Color glow = CardGlow(o);
                        RevealBurst(slot, glow, e.Flair);
                        string word = UpgradeCards.RevealWord(o, e.Flair);
                        if (word != null)
                            Banner(word, glow, new Vector2(slot.center.x, ComicCards.On ? slot.y - 30f : slot.y - (e.Flair >= 3 ? 46f : 40f)), e.Flair >= 3 ? 1f : 0.72f);
                        break;
                    }
                    case PackEventKind.ChaseReveal:
                    {
                        // Chase reveal: rainbow volley, finish-coloured sparks, big screen kick
                        Vector2 ctr = new Vector2(w * 0.5f, h * 0.52f);
                        Color finish = Collectibles.FinishColor(pack.Chase.Finish);
                        for (int j = 0; j < 150; j++)
                        {
                            float a = Random.Range(0f, Mathf.PI * 2f);
                            Emit(ctr + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * Random.Range(20f, 120f),
                                 new Vector2(Mathf.Cos(a), Mathf.Sin(a) - 0.6f) * Random.Range(400f, 1400f),
                                 Color.HSVToRGB(Random.value, 0.65f, 1f), 0, Random.Range(9f, 18f), Random.Range(1.6f, 3f), 900f, TallyTime);
                        }
                        for (int j = 0; j < 70; j++)
                        {
                            float a = Random.Range(0f, Mathf.PI * 2f);
                            Emit(ctr, new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * Random.Range(200f, 900f),
                                 Color.Lerp(finish, Color.white, 0.4f), 1, Random.Range(16f, 34f), Random.Range(0.8f, 1.6f), 0f, 2.2f);
                        }
                        Kick(Edge, 0.95f, Color.white, 2.6f);
                        Banner("COLLECTOR CARD!", Color.HSVToRGB(Mathf.Repeat(Time.unscaledTime * 0.3f, 1f), 0.5f, 1f), new Vector2(w * 0.5f, ComicCards.On ? 136f : 98f), 1.05f);
                        break;
                    }
                    case PackEventKind.ChaseCollect:
                        // The book takes it: the binder pulses
                        binderPulse = pack.Now + 0.6f;
                        break;
                }
            }
        }
        private void RevealBurst(Rect slot, Color c, int flair)
        {
            if (ComicCards.On) { ComicRevealBurst(slot, c, flair); return; }
            Vector2 ctr = slot.center;
            if (flair == 0)
            {
                for (int j = 0; j < 8; j++)
                    Emit(new Vector2(ctr.x + Random.Range(-slot.width * 0.5f, slot.width * 0.5f), slot.yMax),
                         new Vector2(Random.Range(-120f, 120f), Random.Range(-60f, -10f)),
                         new Color(1f, 1f, 1f, QuietIn), 2, Random.Range(14f, 24f), 0.45f, 0f, 3f);
                return;
            }
            // Flair 1 gives 18 sparks and flair 2 gives 34. Every other nonzero flair, including 3
            // and above, gives 50.
            int burst = flair == 2 ? 34 : flair == 1 ? 18 : 50;
            for (int j = 0; j < burst; j++)
            {
                float a = Random.Range(0f, Mathf.PI * 2f);
                Emit(ctr + new Vector2(Mathf.Cos(a) * slot.width * 0.3f, Mathf.Sin(a) * slot.height * 0.3f),
                     new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * Random.Range(150f, 300f + 150f * flair),
                     Color.Lerp(c, Color.white, Random.value * 0.5f), 1, Random.Range(10f, 18f + 6f * flair),
                     Random.Range(0.5f, 0.9f + 0.2f * flair), 0f, 2.5f);
            }
            if (flair >= 2)
            {
                // The upward fountain only runs from flair 2: flair 2 adds 16 sparks, and anything
                // higher adds 70.
                int n = flair == 2 ? 16 : 70;
                for (int j = 0; j < n; j++)
                {
                    float a = Random.Range(-170f, -10f) * Mathf.Deg2Rad;
                    Color col = flair >= 3 ? (j % 3 == 0 ? Color.white : j % 3 == 1 ? c : PackGold)
                        : Color.Lerp(c, Color.white, Random.value * 0.4f);
                    Emit(new Vector2(ctr.x, slot.y + 20f), new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * Random.Range(300f, 800f + 250f * (flair - 2)),
                         col, 0, Random.Range(8f, 14f), Random.Range(TallyTime, 2f), PageH, TipGap);
                }
            }
            // The shake follows the same split as the burst count. Flair 1 and 2 get their own
            // values, and flair 3 and up gets the largest kick.
            Kick(flair == 2 ? 7f : flair == 1 ? 2f : 15f, flair == 2 ? 0.16f : flair == 1 ? 0.06f : 0.38f,
                Color.Lerp(c, Color.white, 0.6f), flair >= 3 ? 4f : 7f);
        }
        // Lift of the folded flap in degrees at this tear value, shared by the live peel and the
        // opening pass.
        private static float FlapLift(float tear) => 14f + 106f * tear;

        private void PaintStrip(in StripLook s, float alpha, bool shadow)
        {
            if (shadow) { if (s.Comic) ComicPack.TopShadow(s.Top, alpha); }
            else if (s.Comic) ComicPack.Top(s.Top, s.Pack, s.Now, s.Best, s.Power, s.Tease, alpha);
            else PackTop(s.Top, s.Now, s.Foil, s.Shine, s.Trim, s.Best, s.Power, s.Tease, alpha);
        }
        private void DrawBoosterPack(GameManager gm, CardPack pack, Rect r, int n, float x0, float y0, float cw, float ch, float gap, float now, Color best, Matrix4x4 baseMatrix)
        {
            // The 0.05 floor keeps the division finite if Landed equals Start. t is the deal
            // progress from 0 to 1.
            float t = Mathf.Clamp01((now - pack.Start) / Mathf.Max(0.05f, pack.Landed - pack.Start));
            float age = now - pack.RipAt;              // since the booster came apart
            float cardsAge = now - pack.RiseAt;        // since the cards were lifted out (launch or drag grab)
            // The method draws nothing only once both the rip and the card lift are more than 0.9
            // s old.
            if (cardsAge > 0.9f && age > 0.9f) return;  // shattered booster and seen cards: nothing pack-shaped left
            bool calm = GameSettings.ReducedMotion;
            bool comic = ComicCards.On;

            // A chase card forces power to 5, above every per-power cap of 4 used below.
            int power = pack.HasChase ? 5 : pack.Best;
            float tear = pack.Tear;
            bool strain = pack.Straining(now);
            // A null title becomes empty so the Contains checks can run. An empty title matches
            // none of them and falls through to the default blue foil.
            string title = pack.Title ?? "";
            // LEGENDARY is tested first in the colour chains, so it wins over CHEST and LEVEL if a
            // title holds more than one.
            bool chest = title.Contains("CHEST");
            bool level = title.Contains("LEVEL");
            bool legendary = title.Contains("LEGENDARY");
            Color foil = legendary ? new Color(0.16f, 0.08f, 0.12f)
                : chest ? new Color(0.50f, 0.31f, 0.05f)
                : level ? new Color(0.55f, 0.05f, 0.08f)
                : new Color(0.10f, 0.18f, 0.45f);
            Color shine = legendary ? new Color(1f, 0.7f, 0.23f)
                : chest ? new Color(1f, 0.86f, 0.4f) : level ? new Color(1f, 0.38f, 0.32f) : new Color(0.45f, 0.72f, 1f);
            Color trim = chest ? new Color(1f, 0.95f, 0.7f) : PackGold;
            Color light = power >= 1 ? best : new Color(1f, 0.93f, 0.76f);

            // Deal: slides in from the top with a little overshoot, already rocking.
            float drop = (1f - EaseOutBack(t)) * -(r.yMax + 200f);
            float swing = (1f - t) * -14f;
            // Rip: wobble that builds as you clench, then an angled shake the instant you let go,
            // then relax onto a settle twist. The telegraph runs just under the truth's jitter, and
            // only while the flap is still yours: telegraphing a rip that already happened is a lie.
            float wobble = 0f;
            // The wobble only runs between landing and the rip: age < 0 means the pack hasn't come
            // apart yet.
            if (age < 0f && now >= pack.Landed)
                wobble = strain ? TipGap + 0.9f * Mathf.Min(power, 4)
                    : tear <= 0f && power >= 2 ? 0.4f * Mathf.Min(power, 4) : 0f;
            Vector2 shake = new Vector2(Mathf.Sin(now * 57f), Mathf.Cos(now * 47f)) * wobble;
            if (age < 0f) swing += Mathf.Sin(now * 39f) * wobble * 0.35f + 2.2f * Mathf.Sin(Mathf.PI * tear);
            float breathe = strain ? 1f + 0.012f * Mathf.Sin(now * 26f) * (1f + power * 0.3f) : 1f;
            float startled = 1f;
            // Reduced motion removes every offset. The pack instead fades in through startled,
            // which scales the alpha and fall used later.
            if (calm) { drop = 0f; swing = 0f; shake = Vector2.zero; breathe = 1f; startled = Smooth(t); }
            Matrix4x4 packM = Around(r.center, swing, breathe, breathe, shake + new Vector2(0f, drop));

            // Hull geometry: the strip across the top, the art panel below it.
            const float TearAtX = -1e6f;   // open clip bound, far past any pack
            Rect strip = new Rect(r.x, r.y, r.width, FlapRadius);
            Rect body = new Rect(r.x, r.y + FlapRadius, r.width, r.height - FlapRadius);
            float tearY = strip.yMax - 7f;     // knuckle of the paper over the foil edge
            float tearX = strip.x + tear * strip.width;
            StripLook look = new StripLook { Comic = comic, Top = strip, Pack = pack, Now = now, Best = best,
                Power = power, Foil = foil, Shine = shine, Trim = trim, Tease = power >= 1 ? (strain ? 1f : Mathf.Clamp01(tear * 4f)) : 0f };

            if (age < 0f) UIKit.Glow(new Rect(r.x - 30f, r.yMax - 30f + drop * 0.1f, r.width + 60f, 70f), new Color(0f, 0f, 0f, 0.55f * t));
            GUI.matrix = baseMatrix * packM;
            // A tense seal holds the tell even while the seal is being leaned on
            if (strain && power >= 3) UIKit.Glow(new Rect(r.x - 70f, r.y - 70f, r.width + 140f, r.height + 140f), Alpha(light, (calm ? 0.35f : 0.3f + 0.1f * Mathf.Sin(now * 20f))));
            // Glow along the torn length
            float flash = age < 0f ? Mathf.Clamp01((tearX - strip.x) / 60f) : 1f - Smooth(cardsAge / 0.45f);
            if (tear > 0f && flash > 0f)
            {
                float f = (0.3f + 0.1f * Mathf.Min(power, 4)) * flash * (strain ? 1.4f + (calm ? 0f : 0.3f * Mathf.Sin(now * 22f)) : 1f);
                float seen = age < 0f ? tearX - strip.x : strip.width;
                UIKit.Glow(new Rect(strip.x - 50f, tearY - 90f, seen + 100f, 170f), Alpha(light, Mathf.Min(0.95f, f)));
                if (power >= 2 && !calm)   // light spikes off the tear from power 2 up
                {
                    for (int s = 0; s < 5; s++)
                    {
                        // The five spikes spread across the torn length, from 0.15 of it at s = 0
                        // to 0.85 of it at s = 4.
                        float sx = strip.x + seen * (0.15f + 0.175f * s);
                        float len = (160f + 60f * Mathf.Min(power, 4)) * flash * (0.7f + 0.3f * Mathf.Sin(now * 5f + s * 1.9f));
                        GUI.matrix = baseMatrix * packM * Around(new Vector2(sx, tearY), (s - 2f) * 11f, 1f, 1f, Vector2.zero);
                        UIKit.Fill(new Rect(sx - 7f, tearY - len, 14f, len), Alpha(light, 0.12f * flash));
                        UIKit.Fill(new Rect(sx - 2f, tearY - len, 4f, len), Alpha(Color.white, 0.1f * flash));
                    }
                    // Each spike sets its own rotated matrix, so the plain pack matrix is restored
                    // before the cards are drawn.
                    GUI.matrix = baseMatrix * packM;
                }
            }
            // Cards show through once the tear has started.
            if (tear > 0f) DrawStack(gm, pack, r, n, x0, y0, cw, ch, gap, now, baseMatrix * packM);
            // Once the cards are taken the body tips and falls away.
            float drive = calm ? 0f : Mathf.Max(0f, cardsAge);
            // fall stays at 1 until the cards are 0.2 s out, then eases to 0 by 0.7 s. At 0 the
            // body is no longer drawn.
            float fall = (1f - Smooth((Mathf.Max(0f, cardsAge) - 0.2f) / 0.5f)) * startled;
            if (fall > 0f)
            {
                // The drop grows with the square of time: at drive 0.5 the body has tipped 7.5
                // degrees and sunk 175 px.
                GUI.matrix = baseMatrix * Around(r.center, swing + drive * drive * 30f, breathe, breathe, shake + new Vector2(0f, drop + 700f * drive * drive));
                PackClip.Whole();
                if (comic) ComicPack.Body(body, pack, now, best, age < 0f ? tearX : r.xMax, fall);
                else PackBody(body, pack, now, foil, shine, trim, best, fall);
                if (tear > 0f)
                {
                    // Before the rip, only the strip to the left of the tear head is painted over
                    // the body. After the rip, the bound opens to the whole strip.
                    PackClip.Set(TearAtX, age < 0f ? tearX : 1e6f, tearY, strip.yMax, 2);
                    PaintStrip(in look, fall, false);
                    PackClip.Whole();
                    if (age < 0f) UIKit.Glow(new Rect(strip.x - EndCardGap, tearY - QuietGap, tearX - strip.x + Edge, 20f), Alpha(Color.Lerp(light, Color.white, 0.45f), (0.35f + DealStart * Mathf.Min(power, 4)) * Mathf.Clamp01((tearX - strip.x) / 30f)));
                }
            }
            // The strip paints after the body so its shadow falls over the paint it sits above.
            if (age < 0f)
            {
                GUI.matrix = baseMatrix * packM;
                // Clipping from tearX paints only the part of the strip still sealed. With no
                // tear, the whole strip is shown.
                PackClip.Set(tear > 0f ? tearX : TearAtX, 1e6f, TearAtX, 1e6f, 0);         // the still-sealed rest of the strip
                // This must follow the Set call and come before PaintStrip, so the tab isn't drawn
                // on the sealed part once the tear has begun.
                if (tear > 0f) PackClip.Tab = false;                   // the tab end must test as uncovered
                PaintStrip(in look, startled, false);
                if (tear > 0f)
                {
                    // Back flap: peels rearward (toward upper left) off the sealed end and
                    // hangs open over the art as the tear runs across the top.
                    float lift = calm ? 0f : FlapLift(tear) + 3f * Mathf.Sin(now * 31f) * Mathf.Clamp01(pack.TearRate / 3f);
                    // Under reduced motion the flap doesn't rotate. Instead the pack lifts by up
                    // to 8 px, reached at a quarter tear.
                    Matrix4x4 lead = calm ? packM * Matrix4x4.Translate(new Vector3(0f, -8f * Mathf.Clamp01(tear * 4f), 0f)) : packM;
                    // Shadow pass first, then the face.
                    if (comic) DrawFlap(in look, tearY, tearX, lift, 0f, baseMatrix * Matrix4x4.Translate(new Vector3(9f, 11f, 0f)), lead, startled, true);
                    DrawFlap(in look, tearY, tearX, lift, 0f, baseMatrix, lead, startled, false);
                }
            }
            else if (age < TallyStart)
            {
                float e = age;
                // a runs from 0 to 1 across the opening pass, and the fade starts at a = 0.55.
                float a = e / TallyStart;
                float fade = (calm ? 1f - Smooth(e / 0.35f) : 1f - Smooth((a - 0.55f) / 0.45f)) * startled;
                // The torn flap spins off the far end of the strip. The 900·e² term pulls its
                // upward fling back down like gravity.
                Matrix4x4 flap = calm ? Matrix4x4.identity : Around(new Vector2(strip.xMax, tearY), 320f * e, 1f, 1f, new Vector2(260f * e, -560f * e + 900f * e * e));
                // Relax: the flap eases flat over its first moments, so open isn't a wall held at full tilt.
                float relax = calm ? 0f : Smooth(e / 0.16f);
                Matrix4x4 lead = calm ? packM * Matrix4x4.Translate(new Vector3(0f, -8f, 0f)) : packM * flap;
                float open = calm ? 0f : FlapLift(1f);
                if (comic) DrawFlap(in look, tearY, strip.xMax, open, relax, baseMatrix * Matrix4x4.Translate(new Vector3(9f, 11f, 0f)), lead, fade, true);
                DrawFlap(in look, tearY, strip.xMax, open, relax, baseMatrix, lead, fade, false);
            }

            PackClip.Whole();
            GUI.matrix = baseMatrix * packM;
            // Zipper spark at the tear head while the foil is still giving
            if (tear > 0f && age < 0f && !calm)
                UIKit.Glow(new Rect(tearX - 30f, tearY - 22f, 60f, 44f), Alpha(Color.Lerp(light, Color.white, 0.6f), 0.5f + 0.4f * Mathf.Clamp01(pack.TearRate / 3f)));
            TearSpray(pack, strip, tearY, tearX, packM, power, light, calm);
            // Grab burst: the cards leap clear and the booster goes up in light.
            if (age > 0f && age < 0.6f)
            {
                float k = 1f - age / 0.6f;
                Vector2 bc = new Vector2(r.center.x, tearY + 700f * drive * drive);
                UIKit.Glow(new Rect(bc.x - 260f, bc.y - 220f, 520f, 300f), Alpha(power >= 1 ? best : Color.white, (calm ? 0.45f : TallyStart) * k));
                for (int s = 0; s < 9 && !calm; s++)
                {
                    GUI.matrix = baseMatrix * packM * Around(bc, -60f + s * 15f, 1f, 1f, Vector2.zero);
                    UIKit.Fill(new Rect(bc.x - 9f, bc.y - 520f * (0.5f + 0.5f * (1f - k)), 18f, 520f * (0.5f + 0.5f * (1f - k))), Alpha(power >= 1 ? best : PackGold, 0.13f * k));
                }
            }
            GUI.matrix = baseMatrix;
        }
        // The strip's flap lifted about the tear line at (tx, ty): painted in 8 px slices that bend
        // around FlapRadius, each slice turned a little further; the turning eases toward the full
        // lift as relax goes to 1. Lead/local: the shadow offset and the pack's own transform.
        private void DrawFlap(in StripLook look, float ty, float tx, float lift, float relax, Matrix4x4 lead, Matrix4x4 local, float alpha, bool shadow)
        {
            if (alpha <= 0f) return;
            Rect top = look.Top;
            // bendTo limits the curled part to the arc length angle × FlapRadius. At the full 120
            // degrees that is about 2.09 × FlapRadius.
            float angle = lift * Mathf.Deg2Rad;
            float span = tx - top.x;
            // The bend covers at most angle * FlapRadius of the strip; the rest stays flat at the full lift.
            float bendTo = Mathf.Min(span, angle * FlapRadius);
            Vector2 q = new Vector2(tx, ty);
            float s = 0f;
            while (s < bendTo - 0.01f)
            {
                float s2 = Mathf.Min(bendTo, s + 8f);
                // With relax = 0 each slice turns by its own arc position. With relax = 1 every
                // slice takes the full lift.
                float th = Mathf.Lerp((s + s2) * 0.5f / FlapRadius, angle, relax);
                Vector2 p = new Vector2(tx - s, ty);
                // Only the slice that reaches the loose end may draw the grip tab, and its clip is
                // left open on that side.
                bool full = s2 >= span - 0.01f;
                PackClip.Set(full ? -1e6f : tx - s2, tx - s, -1e6f, ty - 10f, 1);
                PackClip.Tab = full;
                GUI.matrix = lead * local * Around(p, th * Mathf.Rad2Deg, 1f, 1f, q - p);
                PaintStrip(in look, alpha, shadow);
                // q moves along the turned direction, so the next slice starts where this one
                // ended and the curl stays joined.
                q += (s2 - s) * new Vector2(-Mathf.Cos(th), -Mathf.Sin(th));
                s = s2;
            }
            // Past the bend, the remaining span is painted once at the full lift, pivoting at the
            // end of the curl.
            if (bendTo < span - 0.01f) // the angle is capped: the rest opens along one straight ridge
            {
                Vector2 p = new Vector2(tx - bendTo, ty);
                PackClip.Set(-1e6f, tx - bendTo, -1e6f, ty - 10f, 1);
                PackClip.Tab = true;
                GUI.matrix = lead * local * Around(p, lift, 1f, 1f, q - p);
                PaintStrip(in look, alpha, shadow);
            }
            PackClip.Whole();
        }
        // Spray of foil and paper flecks from the tear head as the strip gives.
        private void TearSpray(CardPack pack, Rect top, float ty, float tx, Matrix4x4 packM, int power, Color light, bool calm)
        {
            // Only Repaint passes count the tear. Otherwise layout and input passes would use up
            // the gain and emit extra flecks.
            if (Event.current.type != EventType.Repaint) return;
            // The per-pack tear tracking is reset when Start changes, so a new pack doesn't take
            // over the old tear progress.
            if (tearFor != pack.Start) { tearFor = pack.Start; lastTear = 0f; tearDust = 0f; }

            // lastTear is updated before the early return, so a tear that moves back re-bases
            // without spraying anything.
            float gained = (pack.Tear - lastTear) * top.width;
            lastTear = pack.Tear;
            if (gained <= 0f) return;

            float hot = Mathf.Clamp01(pack.TearRate / 4f);
            Kick(0.8f + 2.4f * hot, 0f, Color.clear, 6f);    // ripping shakes the screen

            Vector2 src = (Vector2)packM.MultiplyPoint3x4(new Vector3(tx, ty, 0f));
            ComicPack.Stock stock = ComicPack.StockFor(pack.Title);
            // Reduced motion halves the fleck rate.
            tearDust += gained * (calm ? 0.5f : 1f);
            int n = 0;
            // Each fleck costs 9 px of tear and the remainder carries over. A 30 px gain emits 3
            // flecks and leaves 3 px toward the next.
            while (tearDust >= 9f)
            {
                tearDust -= 9f;
                // Flung up and forward from the tear head, faster for a quick rip
                float a = Random.Range(-115f, -35f) * Mathf.Deg2Rad;
                Vector2 v = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * Random.Range(150f, 380f + 200f * hot) + new Vector2(PortraitSize * hot, 0f);
                if (ComicCards.On)
                {
                    // Comic path: paper, stock colour and yellow scraps, with the odd ink fleck
                    int kind = Random.Range(0, 4);
                    if (kind == 3) Emit(src, v * 0.8f, ComicTheme.Ink, 4, Random.Range(2.5f, 4.5f), Random.Range(0.35f, 0.6f), 1000f, 1.5f);
                    else Emit(src, v, kind == 0 ? ComicTheme.Paper : kind == 1 ? stock.Base : ComicTheme.Yellow, 5, Random.Range(6f, 11f), Random.Range(0.5f, 0.9f), 1000f, 1.4f);
                }
                else
                    Emit(src, v, n % 3 == 0 ? Color.white : Color.Lerp(light, PackGold, Random.value * 0.5f),
                        0, Random.Range(6f, 11f), Random.Range(0.5f, 0.9f), 1000f, 1.4f);
                // From power 1, every second fleck also gets a short-lived bright spark.
                if (power >= 1 && n % 2 == 0)
                    Emit(src + Random.insideUnitCircle * 6f, v * 0.6f, Color.Lerp(light, Color.white, 0.4f), 1, Random.Range(8f, 14f), Random.Range(0.3f, 0.5f), 0f, 3f);
                n++;
            }
        }




        // The strip across the top: foil panel, crimped edge, perforated tear line and the grip tab.
        private void PackTop(Rect r, float now, Color foil, Color shine, Color trim, Color best, int power, float tease, float alpha)
        {
            if (alpha <= 0f) return;
            float ty = r.yMax - 7f;

            // Dark underside of the torn edge
            Color under = Alpha(Color.Lerp(foil, Color.black, 0.45f), alpha);
            // Edge 1 is the upper lip of the torn row, drawn before the foil fill so the panel
            // covers its inner part.
            if (PackClip.Edge == 1)                        // upper lip of the split row
            {
                PackClip.TearEdge(r.x, r.xMax, ty - 11f, r.x, under, true, 1e6f);
                PackClip.TearEdge(r.x, r.xMax, ty - 13.5f, r.x, Alpha(trim, alpha), true, 1e6f);
                PackClip.TearEdge(r.x, r.xMax, ty - 16f, r.x, Alpha(foil, alpha), true, 1e6f);
            }
            // Foil panel with a shine gradient
            PackClip.Fill(r, Alpha(foil, alpha));
            for (int i = 0; i < 8; i++)
                PackClip.Fill(new Rect(r.x, r.y + i * r.height / 8f, r.width, r.height / 8f), Alpha(shine, 0.4f * alpha * (1f - (i + 0.5f) / 8f)));
            Crimp(new Rect(r.x, r.y, r.width, PageMargin), foil, trim, alpha, true);
            for (float x = r.x + 6f; x < r.xMax - 6f; x += 12f)   // factory tear perforations
                PackClip.Fill(new Rect(x, ty - 1f, 6f, 2f), Alpha(new Color(0f, 0f, 0f, 0.6f), alpha));

            // Grip tab at the loose end
            Rect tab = new Rect(r.x - 24f, ty - 25f, 62f, 18f);
            // The tab is drawn only where the current clip lets it show, so it follows the loose
            // end of the flap.
            if (PackClip.HoldsTab(tab))
            {
                UIKit.Fill(tab, Alpha(trim, 0.9f * alpha));
                Color prev = GUI.color; GUI.color = Alpha(new Color(0.15f, 0.05f, 0.03f), alpha);
                GUI.Label(tab, "TEAR ›", packSmall);
                GUI.color = prev;
            }

            // Glint sweep across the face
            PackClip.Tex(r, CardArt.Sheen, new Rect(-now * 0.25f, 0f, 1.2f, 1.2f * r.height / r.width), Alpha(Color.white, 0.25f * alpha));
            // The tease, along the tear line, brightening as you lift it
            if (power >= 1 && tease > 0f)
                PackClip.Fill(new Rect(r.x, ty - 1.5f, r.width, 3f), Alpha(Color.Lerp(best, Color.white, 0.5f), tease * alpha));
            // Edge shading
            PackClip.Fill(new Rect(r.x, r.y, 2f, r.height), Alpha(Color.white, 0.18f * alpha));
            PackClip.Fill(new Rect(r.xMax - 2f, r.y, 2f, r.height), Alpha(Color.black, 0.3f * alpha));
            // Lower lip of the split row
            if (PackClip.Edge == 2)
            {
                PackClip.TearEdge(r.x, r.xMax, ty - 13f, r.x, under, false, r.yMax);
                PackClip.TearEdge(r.x, r.xMax, ty - 10.5f, r.x, Alpha(trim, alpha), false, r.yMax);
                PackClip.TearEdge(r.x, r.xMax, ty - 8f, r.x, Alpha(foil, alpha), false, r.yMax);
            }
        }
    }
}
