/*
 * Drives an endless demo routine for one menu character. Create builds the actor, its rig and its
 * WalkAnimator, and stores the definition, the home mark, the shared dummy list and a stagger
 * index. Unity then runs Start as a coroutine: it waits a staggered delay and picks a routine by
 * Def.Id. Each routine loops forever, moving the actor and its props with the shared beats
 * (TurnTo, WalkTo, Zip, Fly, Prop), hitting the MenuMob dummies, spawning popups and effects, and
 * ending each round back at Home facing forward. Sound goes through Play, which is silent unless
 * Loud is set, and Cheer can be called after Create for a one-off pose that overlaps whatever is
 * running.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo;

/// <summary>
/// Runs one character's showroom on the menu. Each character gets a looping
/// routine that shows off its moves against a couple of <see cref="MenuMob"/>
/// dummies that never fight back.
/// </summary>
public class PreviewActor : MonoBehaviour
{
    /// <summary>
    /// Set only by Create. Start, NightShift and Cheer switch on Def.Id, and the routines read
    /// Accent, Sway and the arm rests back from it, so editing the definition changes the showroom
    /// too.
    /// </summary>
    public CharacterDefinition Def { get; private set; }
    /// <summary>
    /// The mark each round returns to. Most destinations are fixed offsets from it, for example
    /// RopeBoy's anchor at Home + (-2.6, 2.6, 1.6), so moving Home moves the whole routine with it.
    /// </summary>
    public Vector3 Home { get; private set; }

    /// <summary>When false, the actor plays no sounds.</summary>
    public bool Loud { get; set; }

    /// <summary>
    /// Built by the definition under the Model child in Create. Routines read hands, shoulders,
    /// muzzles and named points from it, and write Intensity, FanBoost and similar values directly.
    /// </summary>
    private CharacterRig rig;
    /// <summary>
    /// Added to the Model child. Routines write previewSpeed, swayAmount, the arm rests and sink
    /// straight into its fields and call its pose methods, so any value a routine overrides must be
    /// restored by that routine.
    /// </summary>
    private WalkAnimator anim;
    /// <summary>
    /// Holds the caller's list itself, not a copy. Routines index mobs[0] without a check, so at
    /// least one dummy is required. RopeBoy, DrunkUnc-style and other routines fall back to mobs[0]
    /// when there is no second entry, while Janitor needs two.
    /// </summary>
    private List<MenuMob> mobs;
    /// <summary>Staggers the start so actors do not all open on the same frame.</summary>
    private int index;

    /// <summary>
    /// The component is added before its fields are filled in. This works because Unity defers
    /// Start until later, so by the time Start runs it sees Def, mobs and index already set. The
    /// root transform carries position and facing, and the rig and animator live on the Model child
    /// below it.
    /// </summary>
    public static PreviewActor Create(Transform parent, CharacterDefinition def,
        Vector3 home, List<MenuMob> mobs, int index)
    {
        GameObject go = new(def.Name);
        go.transform.SetParent(parent, false);
        // The parent is set with worldPositionStays false, and only then is the position assigned.
        // This makes home a world position whatever the parent's transform is.
        go.transform.position = home;

        Transform model = new GameObject("Model").transform;
        model.SetParent(go.transform, false);
        PreviewActor actor = go.AddComponent<PreviewActor>();
        actor.Def = def;
        actor.Home = home;
        actor.mobs = mobs;
        actor.index = index;
        actor.rig = def.BuildModel(model);
        actor.anim = model.gameObject.AddComponent<WalkAnimator>();
        // These four values are copied from the definition. Major overrides the arm rests during
        // its vent and restores them from Def afterwards, and DrunkUnc rewrites swayAmount from
        // Def.Sway every round.
        actor.anim.armAngle = def.ArmSwing;
        actor.anim.armRestL = def.ArmRestL;
        actor.anim.armRestR = def.ArmRestR;
        actor.anim.swayAmount = def.Sway;
        return actor;
    }

    private IEnumerator Start()
    {
        // Staggers the opening by index modulo 6. Index 0 waits 0.3 s, index 5 waits 5 × 0.6 + 0.3
        // = 3.3 s, and index 6 wraps back to 0.3 s.
        yield return new WaitForSeconds(index % 6 * 0.6f + 0.3f);
        // Five Ids get their own routine here; every other Id falls through to NightShift, which
        // switches on the Id again. Every routine is an endless loop, so this coroutine never
        // finishes on its own.
        switch (Def.Id)
        {
            case "ropeboy": yield return RopeBoy(); break;
            case "drunkunc": yield return DrunkUnc(); break;
            case "major": yield return Major(); break;
            case "trashwizard": yield return TrashWizard(); break;
            default: yield return NightShift(); break;
        }
    }

    /// <summary>Victory pose for the results screen.</summary>
    public void Cheer()
    {
        // Does not stop or pause the running routine. The raised arm, the sparks and the shout
        // simply play on top of whatever beat is in progress. Ids not listed get their line from
        // NightShiftCheer, which has a fallback of its own.
        anim.Throw(false, -170f, 0.1f);
        Fx.Burst(FxKind.Spark, transform.position + Vector3.up * 1.6f, Def.Accent, 16, 4f, 0.2f, 0.5f, 0.1f);
        Say(Def.Id switch
        {
            "ropeboy" => "JUSTICE IS... TIED UP!",
            "drunkunc" => "LET'S GOOO",
            "major" => "LOCKED AND OVERLOADED",
            "trashwizard" => "BEHOLD, REFUSE!",
            _ => NightShiftCheer(),
        }, Def.Accent, 1.3f);
    }

    // --- Shared beats ------------------------------------------------------

    private Vector3 HeadTop => transform.position + Vector3.up * 1.9f;

    /// <summary>
    /// Each line is spawned at HeadTop, 1.9 units above the root pivot, measured at the moment Say
    /// is called.
    /// </summary>
    private void Say(string text, Color color, float size = 1.1f) =>
        DamagePopups.Spawn(HeadTop, text, color, size);

    /// <summary>
    /// This is the one gate for the actor's sounds: nothing plays unless Loud is true. Volume is
    /// scaled to 60%, so a call with 0.5 plays at 0.3. The 0.06 is passed through unchanged.
    /// </summary>
    private void Play(SfxId id, float volume = 1f, float pitch = 1f)
    {
        if (Loud) Sfx.Play(id, volume * 0.6f, pitch, 0.06f);
    }

    /// <summary>
    /// Allocates a new WaitForSeconds on every call. WaitForSeconds counts scaled game time, so the
    /// routines slow down or stop along with Time.timeScale.
    /// </summary>
    private static WaitForSeconds Wait(float s) => new(s);

    /// <summary>Turn on the spot to face a point, ignoring height.</summary>
    private IEnumerator TurnTo(Vector3 point, float duration = 0.25f)
    {
        // Height is dropped so the actor only turns about the vertical axis.
        Vector3 dir = point - transform.position;
        dir.y = 0f;
        // A target closer than about 0.03 units horizontally (a squared length under 0.001) would
        // hand LookRotation a near-zero vector, so the turn is skipped entirely.
        if (dir.sqrMagnitude < 0.001f) yield break;
        Quaternion from = transform.rotation;
        Quaternion to = Quaternion.LookRotation(dir);
        // Slerps from the rotation captured at the start. The loop can end before t reaches
        // duration, so the assignment after it snaps exactly onto the target. A duration of zero
        // skips the loop and only snaps.
        for (float t = 0f; t < duration; t += Time.deltaTime)
        {
            transform.rotation = Quaternion.Slerp(from, to, t / duration);
            yield return null;
        }
        transform.rotation = to;
    }

    /// <summary>
    /// No camera is looked up here. The target is a fixed world offset, 5 units along +Z and 0.8
    /// along +X from the actor, so every actor ends up facing the same way wherever it stands.
    /// </summary>
    private IEnumerator FaceCamera() =>
        TurnTo(transform.position + Vector3.forward * 5f + Vector3.right * 0.8f, 0.3f);

    /// <summary>Walk to a mark with the walk cycle running.</summary>
    private IEnumerator WalkTo(Vector3 target, float speed)
    {
        // The target is lifted to the actor's own height so that a floor-level mark cannot make
        // the actor sink or climb. previewSpeed holds the walk speed for the whole walk and is set
        // back to 0 on arrival.
        target.y = transform.position.y;
        yield return TurnTo(target, 0.15f);
        anim.previewSpeed = speed;
        // Stops within 0.05 units of the target (0.0025 squared). MoveTowards never overshoots, so
        // the loop does reach that range.
        while ((target - transform.position).sqrMagnitude > 0.0025f)
        {
            transform.position = Vector3.MoveTowards(transform.position, target, speed * Time.deltaTime);
            yield return null;
        }
        anim.previewSpeed = 0f;
    }

    /// <summary>A quick dash to a mark with an optional hop.</summary>
    private IEnumerator Zip(Vector3 target, float duration, float hop)
    {
        // Keeps the starting height, like WalkTo, so a Home offset with y = 0 lands level. The hop
        // follows sin(f·π): it is zero at both ends and the full hop height at f = 0.5. The final
        // assignment corrects for the last partial frame.
        Vector3 from = transform.position;
        target.y = from.y;
        for (float t = 0f; t < duration; t += Time.deltaTime)
        {
            float f = t / duration;
            transform.position = Vector3.Lerp(from, target, f) + Vector3.up * Mathf.Sin(f * Mathf.PI) * hop;
            yield return null;
        }
        transform.position = target;
    }

    /// <summary>Throw an object along an arc, optionally spinning it.</summary>
    private static IEnumerator Fly(Transform obj, Vector3 from, Vector3 to, float duration, float arc, float spin = 0f)
    {
        // Shows the object before moving it but never hides it afterwards; callers deactivate or
        // destroy it themselves. The term 4·arc·f·(1−f) peaks at exactly arc at f = 0.5, so arc
        // 1.4 lifts the object 1.4 above the straight line at mid-flight.
        obj.gameObject.SetActive(true);
        for (float t = 0f; t < duration; t += Time.deltaTime)
        {
            float f = t / duration;
            obj.position = Vector3.Lerp(from, to, f) + Vector3.up * 4f * arc * f * (1f - f);
            // Spins about local x at spin degrees per second and about local y at 60% of that. A
            // spin of zero skips rotation entirely, so the object keeps whatever orientation it
            // had.
            if (spin != 0f) obj.Rotate(spin * Time.deltaTime, spin * 0.6f * Time.deltaTime, 0f, Space.Self);
            yield return null;
        }
        obj.position = to;
    }

    /// <summary>A hidden prop beside the actor, shown when it is thrown.</summary>
    private Transform Prop(PrimitiveType type, Color color, Vector3 scale, bool glow = false)
    {
        // Parented to the actor's parent, not to the actor. Props therefore stay where they are
        // put while the actor moves or turns. Each prop starts hidden until a routine places it
        // and shows it, usually through Fly.
        Transform prop = ModelKit.Part(transform.parent, type, color, Vector3.zero, scale, default, glow, "Preview Prop");
        prop.gameObject.SetActive(false);
        return prop;
    }

    // --- RopeBoy: Justice ---------------------------------------------------

    /// <summary>Two rope hits, a yank into the second dummy, then a swing off a high anchor.</summary>
    private IEnumerator RopeBoy()
    {
        // The rope is a child of the actor. It stays disabled except during a throw or the anchor
        // swing, and SetSag redraws its points every frame while it is shown.
        LineRenderer line = RopeVisual.MakeLine(transform, "Preview Rope", 0.05f);
        line.enabled = false;
        Transform weight = Prop(PrimitiveType.Cube, new Color(0.55f, 0.57f, 0.62f), Vector3.one * 0.32f);
        MenuMob first = mobs[0];
        // With a single dummy, second is the same object as first. The bonk later in the round
        // then skips its extra hit and knock.
        MenuMob second = mobs.Count > 1 ? mobs[1] : mobs[0];

        while (true)
        {
            yield return Wait(0.5f);
            anim.Throw(false, -170f, 0.1f);
            if (Random.value < 0.5f) Say("JUSTICE!", Def.Accent);
            yield return Wait(0.8f);

            yield return TurnTo(first.Center);

            // Fling the weight twice, each throw adding two snare stacks.
            int stacks = 0;
            // held is the parent of the rig's own weight, if the rig has one. It is shrunk to
            // 0.001 while the separate thrown prop flies, so only one weight is visible at a time,
            // and set back to scale one afterwards. Without a rig weight nothing is hidden and the
            // throw starts from the right hand.
            Transform held = rig.Weight != null ? rig.Weight.parent : null;
            for (int swing = 0; swing < 2; swing++)
            {
                Play(SfxId.Whoosh, 0.25f, 0.8f);
                // anim.Play returns a length in seconds, and this wait uses it, so the overhand
                // wind-up finishes before the weight leaves the hand.
                yield return Wait(anim.Play(ArmMoves.Overhand, true, first.Center - transform.position, 1f));
                Play(SfxId.Whoosh, 0.5f, 1.1f);
                Vector3 start = rig.Weight != null ? rig.Weight.position : rig.HandR.position;
                if (held != null) held.localScale = Vector3.one * 0.001f;

                line.enabled = true;
                weight.gameObject.SetActive(true);
                // dir is measured once, from the hand before the throw. Both hits below reuse it,
                // the second in reverse for the yank.
                Vector3 dir = first.Center - rig.HandR.position;
                // Over 0.28 s the weight eases toward the dummy with SmoothStep, spinning 600° per
                // second. The rope hangs with a sag of 0.35 and the right arm tracks the weight
                // every frame.
                for (float t = 0f; t < 0.28f; t += Time.deltaTime)
                {
                    weight.position = Vector3.Lerp(start, first.Center, Mathf.SmoothStep(0f, 1f, t / 0.28f));
                    weight.Rotate(600f * Time.deltaTime, 0f, 0f);
                    RopeVisual.SetSag(line, rig.HandR.position, weight.position, 0.35f);
                    anim.AimArm(true, weight.position - rig.ShoulderR.position, 0.1f, 12f, 0f, -12f);
                    yield return null;
                }

                // Hit on the way in, and again the other way on the yank.
                anim.Play(ArmMoves.Yank, true, first.Center - transform.position, 1f);
                // stacks counts up within one round: the first throw's two hits set 1 and 2, the
                // second throw's set 3 and 4. It starts again at 0 in the next round.
                first.Hit(dir, 1f);
                first.SetSnare(++stacks);
                DamagePopups.SpawnDamage(first.Center + Vector3.up * 0.5f, 14f, false);
                Play(SfxId.Thwack, 0.5f, 1f);
                yield return Wait(0.08f);
                first.Hit(-dir, 1f);
                first.SetSnare(++stacks);
                // The yank hit shows 21 with the flag true, while the inbound hit above shows 14
                // with it false.
                DamagePopups.SpawnDamage(first.Center + Vector3.up * 0.5f, 21f, true);
                Play(SfxId.Thwack, 0.6f, 0.85f);

                // Reels the weight back linearly over 0.22 s with a lighter sag of 0.1. After that
                // the rope is hidden and the rig weight is restored.
                for (float t = 0f; t < 0.22f; t += Time.deltaTime)
                {
                    weight.position = Vector3.Lerp(first.Center, rig.HandR.position, t / 0.22f);
                    RopeVisual.SetSag(line, rig.HandR.position, weight.position, 0.1f);
                    yield return null;
                }
                line.enabled = false;
                weight.gameObject.SetActive(false);
                if (held != null) held.localScale = Vector3.one;
                anim.Throw(true, 32f, 0.04f);
                yield return Wait(0.3f);
            }

            // Bonk the OTHER body with the yanked one.
            DamagePopups.Spawn(first.Center + Vector3.up, "YOINK!", RopeBoyKit.RopeColor, 1.2f);
            Play(SfxId.Whoosh, 0.6f, 1.3f);
            // toB is the floor-to-floor gap to the second dummy. Knock gets that gap divided by
            // 0.3 together with a time of 0.3, so the vector times the time spans exactly the gap.
            // The 0.3 s wait that follows matches it before the second dummy reacts.
            Vector3 toB = second.Feet - first.Feet;
            first.Knock(toB / 0.3f, 0.3f, 900f);
            yield return Wait(0.3f);
            // Skipped when there is only one dummy, so it is not struck by itself. The BONK popup,
            // sound and sparks still play.
            if (second != first)
            {
                second.Hit(toB, 1.5f);
                second.Knock(toB.normalized * 3f, 0.25f, 500f);
            }
            DamagePopups.Spawn(second.Center + Vector3.up, "BONK!", new Color(1f, 0.75f, 0.3f), 1.4f);
            Play(SfxId.Bonk, 0.8f, 1f);
            Fx.Burst(FxKind.Spark, second.Center, new Color(1f, 0.9f, 0.5f), 12, 6f, 0.2f, 0.3f, 0.1f);
            yield return Wait(1.2f);

            // Anchor the rope high overhead and zip along it.
            Vector3 anchor = Home + new Vector3(-2.6f, 2.6f, 1.6f);
            yield return TurnTo(anchor);
            yield return Wait(anim.Play(ArmMoves.Overhand, true, anchor - transform.position, 1.6f));
            Play(SfxId.Whoosh, 0.7f, 0.8f);
            line.enabled = true;
            // The rope shoots out over 0.12 s by sliding its far end from the hand to the anchor.
            for (float t = 0f; t < 0.12f; t += Time.deltaTime)
            {
                RopeVisual.SetSag(line, rig.HandR.position, Vector3.Lerp(rig.HandR.position, anchor, t / 0.12f), 0.2f);
                yield return null;
            }
            Say("...IT HELD?!", RopeBoyKit.RopeColor);
            anim.Lean(25f, 0.4f);
            // The zip runs as its own coroutine while this loop keeps the rope pinned to the
            // anchor and both arms aimed at it for the same 0.35 s. Yielding the Coroutine handle
            // afterwards waits until the zip has actually finished.
            Coroutine zip = StartCoroutine(Zip(Home + new Vector3(-2f, 0f, 1.2f), 0.35f, 0.8f));
            for (float t = 0f; t < 0.35f; t += Time.deltaTime)
            {
                RopeVisual.SetSag(line, rig.HandR.position, anchor, 0.05f);
                anim.AimArm(true, anchor - rig.ShoulderR.position, 0.1f, 18f, 0f, -10f);
                anim.AimArm(false, anchor - rig.ShoulderL.position, 0.1f, 16f, 0f, -35f);
                yield return null;
            }
            yield return zip;
            line.enabled = false;
            yield return Wait(0.4f);

            yield return WalkTo(Home, 3.5f);
            yield return FaceCamera();
            // Both arms go up together as the closing pose. The next round opens with another wait
            // and a single raised arm.
            anim.Throw(false, -170f, 0.1f);
            anim.Throw(true, -170f, 0.1f);
            yield return Wait(1.6f);
        }
    }

    // --- DrunkUnc: Hangover -------------------------------------------------

    /// <summary>
    /// Drinks, throws a bottle wide, throws again and connects, then tumbles
    /// away; the buzz climbs each round and eases off a little after.
    /// </summary>
    private IEnumerator DrunkUnc()
    {
        // One bottle prop is reused for both throws in every round. It is hidden after each
        // landing because Fly leaves it visible.
        Transform bottle = Prop(PrimitiveType.Cylinder, new Color(0.45f, 0.25f, 0.08f), new Vector3(0.14f, 0.16f, 0.14f));
        MenuMob target = mobs[0];
        // buzz carries over between rounds. It rises 0.25 per swig, capped at 1, and falls 0.4 at
        // round end, never below 0.2. Traced: 0.3 → 0.55 → 0.2, then 0.45 → 0.2, so after the
        // first round it alternates between 0.2 and 0.45.
        float buzz = 0.3f;
        while (true)
        {
            rig.Intensity = buzz;
            // Intensity and sway are set from buzz at the top of the round and again right after
            // the burp, so the rise shows at once. Sway adds 10 per unit of buzz, so a buzz of
            // 0.45 adds 4.5 to the definition's sway.
            anim.swayAmount = Def.Sway + buzz * 10f;

            // Swig and burp; the buzz goes up.
            yield return Wait(0.5f);
            anim.Throw(true, -150f, 0.1f);
            yield return Wait(0.4f);
            Say("*glug glug*", new Color(1f, 0.9f, 0.6f), 0.9f);
            yield return Wait(0.7f);
            Say("*BURP*", new Color(0.8f, 1f, 0.5f), 1.3f);
            Play(SfxId.Burp, 0.8f);
            buzz = Mathf.Min(1f, buzz + 0.25f);
            rig.Intensity = buzz;
            anim.swayAmount = Def.Sway + buzz * 10f;
            yield return Wait(0.8f);

            // The first throw misses.
            yield return TurnTo(target.Center);
            anim.Throw(true, -160f, 0.1f);
            Play(SfxId.Whoosh, 0.4f, 1.3f);
            // The miss lands 1.5 units to the side and 0.8 along z from the dummy's feet, and hits
            // nothing.
            Vector3 miss = target.Feet + new Vector3(1.5f, 0f, 0.8f);
            yield return Fly(bottle, rig.HandR.position, miss, 0.5f, 1.4f, 900f);
            Shatter(miss, false);
            bottle.gameObject.SetActive(false);
            Say("...warmup", new Color(1f, 0.9f, 0.7f), 0.9f);
            yield return Wait(0.7f);

            // The second one connects.
            anim.Throw(true, -160f, 0.1f);
            Play(SfxId.Whoosh, 0.4f, 1.3f);
            yield return Fly(bottle, rig.HandR.position, target.Feet, 0.5f, 1.4f, 900f);
            Shatter(target.Feet, true);
            bottle.gameObject.SetActive(false);
            // The hit direction runs from the actor to the dummy's feet, so the dummy reacts away
            // from the thrower.
            target.Hit(target.Feet - transform.position, 1.4f);
            DamagePopups.SpawnDamage(target.Center + Vector3.up * 0.5f, 58f, true);
            yield return Wait(0.8f);

            // Then he tumbles away.
            Vector3 roll = Home + new Vector3(1.3f, 0f, 1.8f);
            yield return TurnTo(roll, 0.15f);
            anim.Tumble(0.42f, false, default);
            Play(SfxId.Whoosh, 0.6f, 0.75f);
            Fx.Burst(FxKind.Puff, transform.position + Vector3.down * 0.9f,
                new Color(0.7f, 0.65f, 0.55f), 8, 2f, 0.4f, 0.5f, 0.1f);
            // A short dash with a 0.25 hop, played while the tumble from Tumble is running.
            yield return Zip(roll, 0.42f, 0.25f);
            Say("I MEANT THAT", new Color(1f, 0.85f, 0.3f));

            yield return Wait(0.6f);
            yield return WalkTo(Home, 3f);
            yield return FaceCamera();
            anim.Throw(false, -130f, 0.1f);
            yield return Wait(1.4f);
            // Applied after the round, so the next round opens with the lowered buzz before the
            // swig raises it again.
            buzz = Mathf.Max(0.2f, buzz - 0.4f);
        }
    }

    /// <summary>Glass and foam where the bottle lands.</summary>
    private void Shatter(Vector3 p, bool big)
    {
        // big raises the debris to 18 and the puffs to 10, and plays the shatter at 0.7. The miss
        // uses 10, 5 and 0.45.
        Fx.Burst(FxKind.Debris, p + Vector3.up * 0.2f, new Color(0.55f, 0.32f, 0.1f), big ? 18 : 10, 5f, 0.09f, 0.6f, 0.1f);
        Fx.Burst(FxKind.Puff, p + Vector3.up * 0.2f, new Color(1f, 0.97f, 0.85f), big ? 10 : 5, 2.5f, 0.45f, 0.5f, 0.1f);
        Play(SfxId.Shatter, big ? 0.7f : 0.45f);
    }

    // --- Major: Overclock ---------------------------------------------------

    /// <summary>
    /// Fires bursts of bolts as the heat climbs, vents on overheat, then
    /// dashes past the dummy and knocks it aside.
    /// </summary>
    private IEnumerator Major()
    {
        // Six bolt props are made once and handed out round-robin through nextBolt. A bolt is
        // reused on the seventh shot after it, long after its 0.1 s Laser flight has ended.
        const int barrels = 6;
        Transform[] bolts = new Transform[barrels];
        for (int b = 0; b < barrels; b++)
            bolts[b] = Prop(PrimitiveType.Cube, new Color(0.4f, 0.95f, 1f), new Vector3(0.12f, 0.12f, 0.8f), true);
        int nextBolt = 0;
        MenuMob target = mobs[0];

        while (true)
        {
            yield return Wait(0.6f);
            yield return TurnTo(target.Center);

            // Spin-up: the cadence quickens with the heat.
            float heat = 0f;
            // heat resets to 0 each round and climbs 0.042 per shot. Eight bursts of three give 24
            // shots, and 24 × 0.042 = 1.008, so heat is capped at 1 on the last shot. Both waits
            // divide by 1 + 1.3·heat, so the gap between shots shrinks from about 0.071 s to 0.075
            // / 2.3 ≈ 0.033 s.
            for (int burst = 0; burst < 8; burst++)
            {
                // Even bursts fire from the right muzzle and odd bursts from the left. The pitch
                // and the arm flick follow the same side.
                bool right = burst % 2 == 0;
                // Three shots per burst, alternating arms between bursts.
                for (int shot = 0; shot < barrels / 2; shot++)
                {
                    Transform muzzle = right ? rig.MuzzleR : rig.MuzzleL;
                    Transform bolt = bolts[nextBolt];
                    nextBolt = (nextBolt + 1) % barrels;

                    // Each Laser runs on its own so shots overlap. The dummy is hit when the bolt
                    // arrives, not when it is fired.
                    StartCoroutine(Laser(bolt, muzzle.position, target));
                    Fx.Burst(FxKind.Spark, muzzle.position, new Color(0.4f, 0.95f, 1f), 3, 3f, 0.2f, 0.08f, 0.1f);
                    Play(SfxId.Pew, 0.3f, right ? 1.05f : 0.95f);
                    anim.Throw(right, -8f, 0.1f);

                    heat = Mathf.Min(1f, heat + 0.042f);
                    rig.Intensity = heat;
                    yield return Wait(0.075f / (1f + heat * 1.3f));
                }
                yield return Wait(0.22f / (1f + heat * 1.3f));
            }

            // Bad day: overheat.
            Say("OVERHEAT!", new Color(1f, 0.3f, 0.2f), 1.4f);
            Play(SfxId.Overheat, 0.8f);
            // Both arm rests are overridden for the vent and restored from Def once it ends.
            anim.armRestL = anim.armRestR = -25f;
            rig.FanBoost = 3f;
            // t steps 0.12 per 0.12 s wait, giving 14 puffs over 1.6 s. Intensity falls linearly
            // from 1 toward 0 and is then set to exactly 0.
            for (float t = 0f; t < 1.6f; t += 0.12f)
            {
                Fx.Burst(FxKind.Puff, transform.position + Vector3.up * 0.8f - transform.forward * 0.7f,
                    new Color(0.92f, 0.94f, 0.96f, 0.8f), 3, 2.5f, 0.5f, 0.9f, 0.3f);
                rig.Intensity = 1f - t / 1.6f;
                yield return Wait(0.12f);
            }
            rig.Intensity = 0f;
            rig.FanBoost = 1f;
            anim.armRestL = Def.ArmRestL;
            anim.armRestR = Def.ArmRestR;
            yield return Wait(0.3f);

            // Breach protocol: dash up to the dummy.
            Say("BREACH PROTOCOL", new Color(0.5f, 0.9f, 1f), 1.1f);
            Play(SfxId.Charge, 0.8f);
            anim.Lean(28f, 0.45f);
            // toA runs from the actor's floor point to the dummy's feet. The dash stops 0.9 units
            // short of the dummy along that line. If the actor already stands on those feet,
            // toA.normalized is zero and the dash target is the feet.
            Vector3 toA = target.Feet - new Vector3(transform.position.x, 0f, transform.position.z);
            yield return Zip(transform.position + toA - toA.normalized * 0.9f, 0.32f, 0f);
            // Knock it sideways across the dash as well as forwards.
            Vector3 across = Vector3.Cross(Vector3.up, toA.normalized);
            target.Knock(across * 7f + toA.normalized * 3f, 0.4f, 900f);
            Play(SfxId.Bonk, 0.9f, 0.6f);
            Fx.Ring(transform.position + Vector3.down * 0.9f, new Color(0.7f, 0.65f, 0.6f), 2.5f, 24, 0.4f);
            yield return Wait(0.7f);

            // Back home.
            yield return WalkTo(Home, 2.2f);
            yield return FaceCamera();
            Say("Stealth.", new Color(0.8f, 0.9f, 1f));
            yield return Wait(1.6f);
        }
    }

    /// <summary>One hitscan-looking bolt: lit from the barrel to the rival.</summary>
    private IEnumerator Laser(Transform bolt, Vector3 from, MenuMob target)
    {
        // The aim point is jittered within 0.15 of the dummy's centre and fixed at launch. A dummy
        // that moves during the 0.1 s flight is still credited with the hit.
        Vector3 to = target.Center + Random.insideUnitSphere * 0.15f;
        bolt.rotation = Quaternion.LookRotation(to - from);
        bolt.gameObject.SetActive(true);
        for (float t = 0f; t < 0.1f; t += Time.deltaTime)
        {
            bolt.position = Vector3.Lerp(from, to, t / 0.1f);
            yield return null;
        }
        bolt.gameObject.SetActive(false);
        target.Hit(to - from, 0.5f);
        Fx.Burst(FxKind.Spark, to, new Color(0.4f, 0.95f, 1f), 3, 3f, 0.15f, 0.15f, 0.1f);
    }

    // --- Trash Wizard: Garbage Day --------------------------------------------

    /// <summary>
    /// Pelts every dummy with junk, builds a trash minion that snaps at one,
    /// then swaps places with a trash bag that bursts.
    /// </summary>
    private IEnumerator TrashWizard()
    {
        // One can bounces between the dummies. The three scrap props are made once and reused
        // every round.
        Transform junk = Prop(PrimitiveType.Cylinder, new Color(0.75f, 0.76f, 0.8f), new Vector3(0.22f, 0.15f, 0.22f));
        Transform[] scrap = new Transform[3];
        for (int s = 0; s < scrap.Length; s++)
            scrap[s] = Prop(PrimitiveType.Cube, TrashWizardKit.ScrapColor, new Vector3(0.28f, 0.07f, 0.28f), true);

        while (true)
        {
            yield return Wait(0.6f);
            yield return TurnTo(mobs[0].Center);
            anim.Throw(true, -60f, 0.1f);
            Play(SfxId.Whoosh, 0.3f, 1.5f);
            Vector3 start = rig.StaffTip.position;

            // --- Dump: a can bounces from dummy to dummy.
            foreach (MenuMob victim in mobs)
            {
                yield return Fly(junk, start, victim.Center, 0.24f, 0.3f, 900f);
                victim.Hit(victim.Center - start, 1f);
                DamagePopups.SpawnDamage(victim.Center + Vector3.up * 0.5f, 11f, false);
                Fx.Burst(FxKind.Debris, victim.Center, new Color(0.75f, 0.76f, 0.8f), 4, 3f, 0.1f, 0.4f, 0.1f);
                Play(SfxId.Clang, 0.4f, Random.Range(0.9f, 1.4f));
                start = victim.Center;
            }
            junk.gameObject.SetActive(false);
            Fx.Burst(FxKind.Puff, start, TrashWizardKit.MagicGreen, 4, 1.5f, 0.3f, 0.4f, 0.1f);

            // --- Scrap flies back to him.
            yield return Wait(0.3f);
            // Throws only as many pieces as both the scrap array (3) and the dummy count allow.
            // Each flies from a dummy's feet to the actor, started 0.15 s apart, and all of them
            // have landed before the 0.4 s wait ends and they are hidden.
            for (int i = 0; i < scrap.Length && i < mobs.Count; i++)
            {
                StartCoroutine(Fly(scrap[i],
                    mobs[i].Feet + Vector3.up * 0.3f, transform.position + Vector3.up * 0.5f,
                    0.5f, 1.2f, 400f));
                Play(SfxId.Clang, 0.2f, 1.6f);
                yield return Wait(0.15f);
            }
            yield return Wait(0.4f);
            foreach (Transform s in scrap) s.gameObject.SetActive(false);

            // --- The scrap becomes a minion.
            Say("8/8!", TrashWizardKit.ScrapColor);
            yield return Wait(0.3f);
            Transform minionRoot = new GameObject("Preview Minion").transform;
            minionRoot.SetParent(transform.parent, false);
            // The minion is placed at floor height 0, 0.9 to the side of Home and 1.2 back on z.
            minionRoot.position = new Vector3(Home.x + 0.9f, 0f, Home.z - 1.2f);
            JunkMinion.BuildModel(minionRoot, out Transform body, out Transform lid, out Transform legL, out Transform legR);
            Fx.Burst(FxKind.Puff, minionRoot.position + Vector3.up * 0.5f, TrashWizardKit.MagicGreen, 12, 2f, 0.5f, 0.6f, 0.1f);
            Play(SfxId.Assemble, 0.7f);
            Say("IT'S ALIVE!", TrashWizardKit.MagicGreen, 1.2f);
            // Grows over 0.35 s as 0.8·sin(0.6π·f)/sin(0.6π). The sine peaks at f = 5/6, giving an
            // overshoot of about 0.8 / 0.951 ≈ 0.84, and the curve comes back to 0.8 at f = 1.
            for (float t = 0f; t < 0.35f; t += Time.deltaTime)
            {
                minionRoot.localScale = Vector3.one * 0.8f *
                    Mathf.Sin(t / 0.35f * Mathf.PI * 0.6f) / Mathf.Sin(Mathf.PI * 0.6f);
                yield return null;
            }

            // --- The minion marches up to the first dummy.
            MenuMob target = mobs[0];
            // goal is 0.8 units from the dummy's feet, on the minion's side of it.
            Vector3 goal = target.Feet + (minionRoot.position - target.Feet).normalized * 0.8f;
            minionRoot.rotation = Quaternion.LookRotation(Flat(goal - minionRoot.position));
            // Here t is a gait phase that advances 14 radians per second, not elapsed time. The
            // legs swing in opposition by ±35° and the body rolls at half that rate. The march
            // moves at 4 units per second and ends within 0.1 units of the goal.
            for (float t = 0f; (goal - minionRoot.position).sqrMagnitude > 0.01f; t += Time.deltaTime * 14f)
            {
                minionRoot.position = Vector3.MoveTowards(minionRoot.position, goal, 4f * Time.deltaTime);
                legL.localRotation = Quaternion.Euler(Mathf.Sin(t) * 35f, 0f, 0f);
                legR.localRotation = Quaternion.Euler(-Mathf.Sin(t) * 35f, 0f, 0f);
                body.localRotation = Quaternion.Euler(0f, 0f, Mathf.Sin(t * 0.5f) * 8f);
                yield return null;
            }

            // --- Two snaps of the lid.
            for (int snap = 0; snap < 2; snap++)
            {
                // Each snap opens the lid to −110° and shuts it as a half sine over 0.25 s. The
                // hit lands after the lid closes, twice in all.
                for (float t = 0f; t < 0.25f; t += Time.deltaTime)
                {
                    lid.localRotation = Quaternion.Euler(-110f * Mathf.Sin(t / 0.25f * Mathf.PI), 0f, 0f);
                    yield return null;
                }
                target.Hit(target.Feet - minionRoot.position, 1f);
                Play(SfxId.Clang, 0.4f, 0.8f);
            }
            yield return Wait(0.3f);

            // --- The minion falls apart.
            Fx.Burst(FxKind.Debris, minionRoot.position + Vector3.up * 0.5f,
                new Color(0.45f, 0.5f, 0.48f), 12, 4f, 0.14f, 0.7f, 0.1f);
            Play(SfxId.Clang, 0.35f, 0.7f);
            // Destroying the root also removes the body, lid and legs built under it.
            Destroy(minionRoot.gameObject);
            yield return Wait(0.5f);

            // --- A trash bag takes his place while he pops up nearby.
            Transform bag = TrashBagDecoy.BuildBag(transform.parent);
            // The bag takes the actor's floor spot. It is built fresh each round and destroyed
            // after it bursts.
            bag.position = new Vector3(transform.position.x, 0f, transform.position.z);
            Fx.Burst(FxKind.Puff, transform.position, TrashWizardKit.MagicGreen, 14, 3f, 0.5f, 0.5f, 0.1f);
            Play(SfxId.Poof, 0.8f);
            // An instant teleport rather than a Zip. The puffs on either side mark both ends of
            // the swap.
            transform.position = Home + new Vector3(1.7f, 0f, 0.8f);
            Fx.Burst(FxKind.Puff, transform.position, TrashWizardKit.MagicGreen, 14, 3f, 0.5f, 0.5f, 0.1f);
            yield return FaceCamera();
            // It rattles first, and then it bursts.
            {
                for (float t = 0f; t < 0.9f; t += Time.deltaTime)
                {
                    // The shake is sin(40t)·12°, ramped in by Clamp01(2t). It reaches its full
                    // ±12° after 0.5 s of the 0.9 s rattle.
                    float shake = Mathf.Sin(t * 40f) * 12f * Mathf.Clamp01(t * 2f);
                    bag.localRotation = Quaternion.Euler(shake, 0f, shake * 0.6f);
                    yield return null;
                }
            }
            Vector3 boom = bag.position + Vector3.up * 0.4f;
            Color[] contents = {
                new Color(0.7f, 0.55f, 0.35f), new Color(0.75f, 0.76f, 0.8f),
                new Color(1f, 0.88f, 0.2f), new Color(0.4f, 0.8f, 0.3f),
            };
            // One debris burst per colour in contents, four in all, all from the same burst point.
            for (int ring = 0; ring < contents.Length; ring++)
                Fx.Burst(FxKind.Debris, boom, contents[ring], 8, 6f, 0.14f, 0.8f, 0.1f);
            Fx.Burst(FxKind.Puff, boom, new Color(0.55f, 0.75f, 0.3f), 14, 3f, 0.6f, 0.6f, 0.1f);
            DamagePopups.Spawn(boom + Vector3.up * 1.2f, "GARBAGE DAY!",
                new Color(0.6f, 1f, 0.4f), 1.3f);
            Play(SfxId.Poof, 0.8f, 0.7f);
            Play(SfxId.Bonk, 0.6f, 0.8f);
            Destroy(bag.gameObject);
            yield return Wait(0.8f);

            // He pops back home.
            Fx.Burst(FxKind.Puff, transform.position, TrashWizardKit.MagicGreen, 10, 3f, 0.5f, 0.5f, 0.1f);
            // Another instant teleport, this time back to Home, with a puff at each end.
            transform.position = Home;
            Fx.Burst(FxKind.Puff, transform.position, TrashWizardKit.MagicGreen, 10, 3f, 0.5f, 0.5f, 0.1f);
            yield return FaceCamera();
            Say("*sparkle*", new Color(1f, 0.9f, 0.4f));
            yield return Wait(1.5f);
        }
    }

    private static Vector3 Flat(Vector3 v)
    {
        v.y = 0f;
        // Returns a horizontal unit direction. If the flattened vector is shorter than 0.01 (1e-4
        // squared), it returns world forward instead, so callers that feed LookRotation never pass
        // zero. Because the result has length one, callers that scale it get a distance in units,
        // not a fraction of the gap.
        return v.sqrMagnitude > 1e-4f ? v.normalized : Vector3.forward;
    }

    /// <summary>
    /// The second-level dispatch, reached from Start's default branch. Any Id not listed here runs
    /// Mascot.
    /// </summary>
    private IEnumerator NightShift() => Def.Id switch
    {
        "lunchlady" => LunchLady(),
        "janitor" => Janitor(),
        "repoman" => RepoMan(),
        "insomniac" => Insomniac(),
        "exterminator" => Exterminator(),
        "clown" => Clown(),
        "fisherman" => Fisherman(),
        "crossingguard" => CrossingGuard(),
        "beekeeper" => Beekeeper(),
        "photographer" => Photographer(),
        "gravedigger" => GraveDigger(),
        _ => Mascot(),
    };

    /// <summary>
    /// Mirrors the routine dispatch in NightShift: Ids without a line here shout the Mascot cheer.
    /// </summary>
    private string NightShiftCheer() => Def.Id switch
    {
        "lunchlady" => "ORDER UP!",
        "janitor" => "...FINE. I'LL GO.",
        "repoman" => "SIGN HERE.",
        "insomniac" => "I'M AWAKE! I'M AWAKE!",
        "exterminator" => "I'M CERTIFIED! ...ISH",
        "clown" => "HONK HONK!",
        "fisherman" => "FISH ON!",
        "crossingguard" => "SAFETY FIRST!",
        "beekeeper" => "BZZZZZZZ",
        "photographer" => "SAY CHEESE!",
        "gravedigger" => "ROOM FOR ONE MORE",
        _ => "GOOOO TEAM!",
    };

    // --- Night Shift: helpers shared by the night shift routines -------------

    /// <summary>Where a named point sits on the model right now.</summary>
    private Vector3 PointOr(string name) => rig.PointPosition(name);

    /// <summary>
    /// Flattens a point to y = 0, the floor height the Night Shift routines use. Feet is recomputed
    /// on every read, so it follows Zip moves and teleports.
    /// </summary>
    private static Vector3 Ground(Vector3 p) => new(p.x, 0f, p.z);
    private Vector3 Feet => Ground(transform.position);

    /// <summary>The crowd's average footprint.</summary>
    private Vector3 Middle()
    {
        // The average of the dummies' feet. The Max guard makes an empty list return the origin
        // instead of dividing by zero.
        Vector3 sum = Vector3.zero;
        foreach (MenuMob mob in mobs) sum += mob.Feet;
        return sum / Mathf.Max(1, mobs.Count);
    }

    /// <summary>An empty named transform beside the actor.</summary>
    private Transform Holder(string name)
    {
        // An empty transform under the actor's parent, so it stays put while the actor moves.
        // Callers build into it, place it and destroy it themselves.
        Transform t = new GameObject(name).transform;
        t.SetParent(transform.parent, false);
        return t;
    }

    /// <summary>Shrink something down to nothing, then destroy it.</summary>
    private IEnumerator FadeOut(Transform t, float delay, float duration = 0.35f)
    {
        // After the delay, squashes x and z linearly to zero over duration while y stays full,
        // then destroys the object. The null checks cover something else destroying it first;
        // Unity's overloaded == makes a destroyed Transform compare equal to null.
        yield return Wait(delay);
        if (t == null) yield break;
        Vector3 full = t.localScale;
        for (float f = 0f; f < duration && t != null; f += Time.deltaTime)
        {
            t.localScale = new Vector3(full.x * (1f - f / duration), full.y, full.z * (1f - f / duration));
            yield return null;
        }
        if (t != null) Destroy(t.gameObject);
    }

    /// <summary>A wet decal on the floor that fades after a while.</summary>
    private Transform Puddle(Vector3 at, Color color, float radius, float life, bool glow = false)
    {
        // A cylinder 0.01 thick set 0.03 above the floor, with a random yaw and one axis stretched
        // to a random 75–100%, so repeated puddles look uneven. FadeOut removes it after life
        // seconds, so callers need not keep the returned transform.
        Transform spot = ModelKit.Part(transform.parent, PrimitiveType.Cylinder, color,
            Ground(at) + Vector3.up * 0.03f, new Vector3(radius * 2f, 0.01f, radius * 2f * Random.Range(0.75f, 1f)),
            new Vector3(0f, Random.Range(0f, 360f), 0f), glow, "Preview Puddle");
        StartCoroutine(FadeOut(spot, life));
        return spot;
    }

    private void Poof(Vector3 at, Color color, int count = 12)
    {
        Fx.Burst(FxKind.Puff, at, color, count, 2.5f, 0.45f, 0.6f, 0.1f);
    }

    private LineRenderer Line(Color color, float width)
    {
        // A line under the actor using an unlit material in the given colour. It is hidden until
        // the routine enables it.
        LineRenderer line = RopeVisual.MakeLine(transform, "Preview Line", width);
        line.sharedMaterial = Prims.UnlitMat(color);
        line.enabled = false;
        return line;
    }

    /// <summary>Slide smoothly to a mark.</summary>
    private IEnumerator Glide(Vector3 target, float duration)
    {
        Vector3 from = transform.position;
        for (float f = 0f; f < duration; f += Time.deltaTime)
        {
            transform.position = Vector3.Lerp(from, target, ProcAnim.Smooth01(f / duration));
            yield return null;
        }
        transform.position = target;
    }

    // --- LUNCH LADY -----------------------------------------------------------
    // Slops both dummies, a meatball pops up at the first one and flies back to
    // her tray, a bigger slop hits the second, every other round a leftover
    // meatball joins in, then she charges and leaves a trail of slop.

    private IEnumerator LunchLady()
    {
        MenuMob first = mobs[0];
        MenuMob second = mobs.Count > 1 ? mobs[1] : first;
        // One glob is reused for all of this routine's throws. Its scale is raised for the big
        // throw and set back right after.
        Transform glob = Prop(PrimitiveType.Sphere, LunchLadyKit.Slop, Vector3.one * 0.36f);
        // Flips every round, so the leftover meatball appears in the first round and then in every
        // other round after it.
        bool fight = false;
        while (true)
        {
            yield return Wait(0.5f);
            yield return TurnTo(first.Center);

            // One slop at each dummy.
            foreach (MenuMob mob in new[] { first, second })
            {
                anim.Throw(true, -125f, 0.1f);
                Play(SfxId.Whoosh, 0.3f, 0.8f);
                // Flies from the Ladle point, read fresh for each throw, with an arc of 1.4 and a
                // spin of 300° per second.
                yield return Fly(glob, PointOr("Ladle"), mob.Feet + Vector3.up * 0.1f, 0.45f, 1.4f, 300f);
                glob.gameObject.SetActive(false);
                Splat(mob.Feet, 0.9f, false);
                mob.Hit(mob.Feet - Feet, 1f);
                DamagePopups.SpawnDamage(mob.Center + Vector3.up * 0.5f, 10f, false);
                yield return Wait(0.35f);
            }
            yield return Wait(0.4f);
            // The same zero-vector, 0.05 knock that RepoMan, Clown and GraveDigger give a dummy
            // just before it becomes the source or target of an effect.
            first.Knock(Vector3.zero, 0.05f, 900f);

            // A meatball pops up at the first dummy and flies back to the tray.
            Transform food = Holder("Preview Food");
            ModelKit.Part(food, PrimitiveType.Sphere, new Color(0.45f, 0.26f, 0.16f), Vector3.zero, Vector3.one * 0.36f, default, false, "Meatball");
            for (int s = -1; s <= 1; s += 2)
            {
                ModelKit.Part(food, PrimitiveType.Sphere, Color.white, new Vector3(s * 0.07f, 0.12f, 0.14f), Vector3.one * 0.1f, default, false, "Eye");
            }
            food.position = first.Feet + Vector3.up * 0.4f;
            Fx.Burst(FxKind.Spark, food.position, LunchLadyKit.Pink, 8, 2.5f, 0.15f, 0.4f, 0.1f);
            yield return Wait(0.5f);
            // Flies from where it popped up to just above the Tray point, then is destroyed on
            // arrival.
            yield return Fly(food, food.position, PointOr("Tray") + Vector3.up * 0.2f, 0.5f, 0.8f, 360f);
            Destroy(food.gameObject);
            Say("SECONDS!", LunchLadyKit.Pink);
            Play(SfxId.Ding, 0.5f);

            // Back to the real business, harder this time.
            yield return Wait(0.5f);
            anim.Throw(true, -125f, 0.1f);
            // The shared glob is enlarged to 0.62 for this throw and put back to 0.36 straight
            // after, so the next round's ordinary throws use the small size.
            glob.localScale = Vector3.one * 0.62f;
            yield return Fly(glob, PointOr("Ladle"), second.Feet + Vector3.up * 0.1f, 0.5f, 1.8f, 300f);
            glob.gameObject.SetActive(false);
            glob.localScale = Vector3.one * 0.36f;
            Splat(second.Feet, 1.5f, true);
            second.Hit(second.Feet - Feet, 1.5f);
            DamagePopups.SpawnDamage(second.Center + Vector3.up * 0.5f, 26f, true);
            Say("FAMILY STYLE!", LunchLadyKit.Pink, 1.2f);
            yield return Wait(0.8f);

            // Every other round a leftover meatball flies at the first dummy.
            fight = !fight;
            if (fight)
            {
                Transform leftover = Holder("Preview Leftover");
                ModelKit.Part(leftover, PrimitiveType.Sphere, new Color(0.45f, 0.26f, 0.16f), Vector3.zero, Vector3.one * 0.36f, default, false, "Meatball");
                for (int s = -1; s <= 1; s += 2)
                {
                    ModelKit.Part(leftover, PrimitiveType.Sphere, Color.white, new Vector3(s * 0.07f, 0.12f, 0.14f), Vector3.one * 0.1f, default, false, "Eye");
                    ModelKit.Part(leftover, PrimitiveType.Sphere, Color.black, new Vector3(s * 0.07f, 0.12f, 0.18f), Vector3.one * 0.05f, default, false, "Pupil");
                }
                // Placed relative to the actor's feet: 0.9 on x, 0.3 up and 1.4 back on z.
                leftover.position = Feet + new Vector3(0.9f, 0.3f, -1.4f);
                yield return Wait(0.5f);
                Say("FOOD FIGHT!", LunchLadyKit.Pink, 1.1f);
                yield return Fly(leftover, leftover.position, first.Center, 0.45f, 1.4f, 720f);
                first.Hit(first.Center - leftover.position, 1.2f);
                Splat(first.Feet, 0.6f, false);
                Destroy(leftover.gameObject);
                yield return Wait(0.4f);
            }

            // Then she charges, leaving a trail of slop.
            Vector3 aim = transform.position + Flat(first.Feet - Feet) * 2.6f;
            anim.Throw(true, -85f, 0.45f);
            anim.Throw(false, -85f, 0.45f);
            anim.Lean(22f, 0.45f);
            Play(SfxId.Charge, 0.6f, 1.2f);
            Say("NO RUNNING!", LunchLadyKit.Pink);
            // The dash runs on its own while three quiet splats land 0.13 s apart, 0.39 s in all,
            // inside the 0.45 s charge.
            Coroutine zip = StartCoroutine(Zip(aim, 0.45f, 0f));
            for (int s = 0; s < 3; s++)
            {
                yield return Wait(0.13f);
                Splat(Feet, 0.55f, false, true);
            }
            yield return zip;
            yield return Wait(0.6f);
            yield return WalkTo(Home, 2.4f);
            yield return FaceCamera();
            yield return Wait(1.4f);
        }
    }

    /// <summary>One slop stain; the big one is hotter and glows.</summary>
    private void Splat(Vector3 at, float radius, bool big, bool quiet = false)
    {
        // big uses the hot slop colour with glow and 16 debris pieces. quiet silences only the
        // sound. Every stain fades after 2.6 s.
        Puddle(at, big ? LunchLadyKit.SlopHot : LunchLadyKit.Slop, radius, 2.6f, big);
        Fx.Burst(FxKind.Debris, Ground(at) + Vector3.up * 0.2f, LunchLadyKit.Slop, big ? 16 : 8, 4f, 0.12f, 0.5f, 0.1f);
        if (!quiet) Play(SfxId.Splat, big ? 0.8f : 0.5f, Random.Range(0.85f, 1.15f));
    }

    // --- JANITOR --------------------------------------------------------------
    // Mops a lap, sweeps every dummy, slips one into the other, splashes the
    // crowd, then slides across the wet floor.

    private IEnumerator Janitor()
    {
        Transform pole = rig.Point("Mop Pole");
        // The mop swing is optional; without the Mop Pole point or its MopSwing component, only
        // the arm throw plays.
        MopSwing swing = pole != null ? pole.GetComponent<MopSwing>() : null;

        while (true)
        {
            yield return Wait(0.5f);

            // A pass back and forth so there is something left to stand in.
            Vector3[] lanes = {
                Home + new Vector3(-1.6f, 0f, -1.5f),
                Home + new Vector3(0f, 0f, -2.5f),
                Home + new Vector3(1.6f, 0f, -1.5f),
                Home,
            };
            // Four legs at 3.2 units per second: out to the left, far back along −z, out to the
            // right, then back to Home.
            foreach (Vector3 lane in lanes) yield return MopTo(lane, 3.2f);

            // Indexes mobs[1] directly, so this routine needs at least two dummies.
            yield return TurnTo(mobs[1].Center);
            if (swing != null) swing.Swing(0.32f, false);
            anim.Throw(true, -70f, 0.15f);
            Play(SfxId.Whoosh, 0.4f, 1.05f);
            // wash is perpendicular to the line toward the second dummy. Every dummy is hit along
            // −wash, the left side of that line.
            Vector3 wash = Vector3.Cross(Vector3.up, Flat(mobs[1].Feet - Feet));
            foreach (MenuMob mob in mobs)
            {
                mob.Hit(-wash, 1f);
                DamagePopups.SpawnDamage(mob.Center + Vector3.up * 0.5f, 12f, false);
                Fx.Burst(FxKind.Debris, mob.Center, NightJanitorKit.Water, 4, 3f, 0.06f, 0.4f, 0.1f);
            }
            yield return Wait(0.35f);

            MenuMob a = mobs[0];
            MenuMob b = mobs[1];
            Play(SfxId.Squeak, 0.7f);
            // Same pattern as RopeBoy's yank: the gap divided by 0.35, with a time of 0.35 and a
            // matching wait, before b takes the hit.
            a.Knock((b.Feet - a.Feet) / 0.35f, 0.35f, 400f);
            yield return Wait(0.35f);
            b.Hit(b.Feet - a.Feet, 1.5f);
            DamagePopups.Spawn(b.Center + Vector3.up, "BONK!", new Color(1f, 0.75f, 0.3f), 1.3f);
            Play(SfxId.Bonk, 0.8f);
            yield return Wait(0.9f);

            Say("SPOTLESS!", NightJanitorKit.Yellow, 1.2f);
            if (swing != null) swing.Swing(0.5f, true);
            Fx.Ring(Feet + Vector3.up * 0.2f, NightJanitorKit.Water, 3f, 30, 0.45f);
            foreach (MenuMob mob in mobs) mob.Hit(mob.Feet - Feet, 1.2f);
            Play(SfxId.Splash, 0.6f, 1.1f);
            yield return Wait(0.9f);

            Vector3 slide = Home + new Vector3(2.3f, 0f, -1.2f);
            yield return TurnTo(slide, 0.15f);
            anim.Slide(0.55f);
            Play(SfxId.Squeak, 0.6f, 0.9f);
            Say("WHEEE", NightJanitorKit.Yellow, 1.1f);
            // The slide runs on its own while four puddles drop at 0.12 s intervals, 0.48 s in
            // all, inside the 0.55 s slide.
            Coroutine zip = StartCoroutine(Zip(slide, 0.55f, 0f));
            for (int s = 0; s < 4; s++)
            {
                yield return Wait(0.12f);
                Puddle(Feet, NightJanitorKit.Water, 0.65f, 2f);
            }
            yield return zip;

            yield return Wait(0.4f);
            yield return WalkTo(Home, 2.5f);
            yield return FaceCamera();
            yield return Wait(1.3f);
        }
    }

    /// <summary>A mopping walk: lays a wet decal under the mop as he goes.</summary>
    private IEnumerator MopTo(Vector3 target, float speed)
    {
        // Walks like WalkTo but without setting previewSpeed, and counts the distance travelled.
        // Every 0.7 units it drops a puddle at the Mop point, with a 30% chance of a quiet squeak.
        // At 3.2 units per second that is about one puddle every 0.22 s. The counter starts at
        // zero on each call.
        target.y = transform.position.y;
        yield return TurnTo(target, 0.15f);
        float dropped = 0f;
        Vector3 last = transform.position;
        while ((target - transform.position).sqrMagnitude > 0.0025f)
        {
            transform.position = Vector3.MoveTowards(transform.position, target, speed * Time.deltaTime);
            dropped += (transform.position - last).magnitude;
            last = transform.position;
            if (dropped > 0.7f)
            {
                dropped = 0f;
                Puddle(PointOr("Mop"), NightJanitorKit.Water, 0.6f, 2.6f);
                if (Random.value < 0.3f) Play(SfxId.Squeak, 0.2f, Random.Range(0.9f, 1.2f));
            }
            yield return null;
        }
    }

    // --- REPO MAN -------------------------------------------------------------
    // Hooks both dummies and takes a trophy from each, sends a ghost out of one
    // into the other, then gets towed away; the trophies circle him meanwhile.

    private IEnumerator RepoMan()
    {
        MenuMob first = mobs[0];
        MenuMob second = mobs.Count > 1 ? mobs[1] : first;
        // The chain line and the hook are made once and hidden between throws.
        LineRenderer chain = Line(RepoManKit.Spectral, 0.05f);
        Transform hook = Holder("Preview Hook");
        RepoHook.BuildHook(hook);
        hook.gameObject.SetActive(false);
        // Shared with Orbit, which is started once outside the round loop and reads this same list
        // for the actor's lifetime. Trophies added later join the circle, and the list is cleared
        // at round end.
        var trophies = new List<Transform>();

        // The trophies circle him for the whole round.
        StartCoroutine(Orbit(trophies, 1.2f, 0.3f));

        while (true)
        {
            yield return Wait(0.5f);

            // Chain and rip BOTH of them, one after the other.
            RepoManKit.TrophyKind[] rips = { RepoManKit.TrophyKind.Teeth, RepoManKit.TrophyKind.Hide };
            MenuMob[] victims = { first, second };
            for (int i = 0; i < 2; i++)
            {
                MenuMob victim = victims[i];
                yield return TurnTo(victim.Center);
                anim.Throw(true, -150f, 0.1f);
                Play(SfxId.Chain, 0.5f, 1.3f);
                hook.gameObject.SetActive(true);
                chain.enabled = true;
                // The hook flies out over 0.25 s with a sag of 0.3, then returns over 0.2 s with a
                // sag of 0.1. The chain is redrawn from the hand every frame.
                for (float t = 0f; t < 0.25f; t += Time.deltaTime)
                {
                    hook.position = Vector3.Lerp(rig.HandR.position, victim.Center, t / 0.25f);
                    RopeVisual.SetSag(chain, rig.HandR.position, hook.position, 0.3f);
                    yield return null;
                }
                victim.Hit(victim.Center - transform.position, 1f);
                DamagePopups.SpawnDamage(victim.Center + Vector3.up * 0.5f, 16f, false);

                // Each trophy starts at the victim's centre, and Orbit then eases it into its slot
                // around the actor.
                Transform trophy = RepoManKit.BuildTrophy(rips[i], transform.parent);
                trophy.position = victim.Center;
                trophies.Add(trophy);
                Say(i == 0 ? "REPO'D! +DAMAGE" : "REPO'D! +ARMOR", RepoManKit.Spectral, 1.1f);

                for (float t = 0f; t < 0.2f; t += Time.deltaTime)
                {
                    hook.position = Vector3.Lerp(victim.Center, rig.HandR.position, t / 0.2f);
                    RopeVisual.SetSag(chain, rig.HandR.position, hook.position, 0.1f);
                    yield return null;
                }
                hook.gameObject.SetActive(false);
                chain.enabled = false;
                yield return Wait(0.4f);
            }
            first.Knock(Vector3.zero, 0.05f, 900f);

            // A ghost leaves the first dummy and flies into the second.
            Transform ghost = Holder("Preview Ghost");
            ModelKit.Part(ghost, PrimitiveType.Capsule, RepoManKit.Spectral,
                new Vector3(0f, 0.72f, 0f), new Vector3(0.75f, 0.62f, 0.75f), default, true, "Ghost");
            for (int s = -1; s <= 1; s += 2)
            {
                ModelKit.Part(ghost, PrimitiveType.Sphere, Color.white,
                    new Vector3(s * 0.14f, 1f, 0.3f), Vector3.one * 0.13f, default, true, "Eye");
            }
            ghost.position = first.Feet;
            // The ghost faces along the floor toward the second dummy before it flies there with
            // an arc of 0.6 and no spin.
            ghost.rotation = Quaternion.LookRotation(Flat(second.Feet - first.Feet));
            Poof(first.Center, RepoManKit.Spectral, 16);
            Say("FULL REPOSSESSION!", RepoManKit.Spectral);
            Play(SfxId.Shriek, 0.3f, 1.6f);
            yield return Wait(0.5f);
            yield return Fly(ghost, ghost.position, second.Feet, 0.45f, 0.6f, 0f);
            second.Hit(second.Feet - first.Feet, 1.4f);
            DamagePopups.SpawnDamage(second.Center + Vector3.up * 0.5f, 12f, false);
            Fx.Burst(FxKind.Spark, second.Center, RepoManKit.Spectral, 8, 4f, 0.2f, 0.3f, 0.1f);
            yield return Wait(0.4f);
            Poof(ghost.position + Vector3.up * 0.7f, RepoManKit.Spectral, 12);
            Destroy(ghost.gameObject);

            // Towed away, leaning back.
            Vector3 tow = Home + new Vector3(-2.2f, 0f, -1.5f);
            yield return TurnTo(tow, 0.15f);
            anim.Lean(30f, 0.4f);
            anim.Throw(true, -160f, 0.3f);
            Play(SfxId.Chain, 0.7f, 0.8f);
            Coroutine zip = StartCoroutine(Zip(tow, 0.35f, 0f));
            // Two-particle puffs every 0.05 s, about seven during the 0.35 s tow.
            for (float t = 0f; t < 0.35f; t += 0.05f)
            {
                Poof(transform.position, new Color(0.72f, 0.45f, 1f, 0.6f), 2);
                yield return Wait(0.05f);
            }
            yield return zip;
            Say("NOTHING PERSONAL", RepoManKit.Spectral);

            yield return Wait(0.6f);
            yield return WalkTo(Home, 3f);
            yield return FaceCamera();
            yield return Wait(0.8f);
            // Trophies are destroyed and the list is cleared at the end of each round, so the next
            // round starts an empty circle.
            foreach (var t in trophies)
            {
                Poof(t.position, RepoManKit.Spectral, 6);
                Destroy(t.gameObject);
            }
            trophies.Clear();
            yield return Wait(0.6f);
        }
    }

    /// <summary>
    /// Advances the angle 110° per second and spaces props evenly, i·360/count apart, so two
    /// trophies sit opposite each other. Each prop eases toward its slot by 1 − e^(−6·dt), which
    /// does not depend on frame rate, and bobs up to 0.15 vertically. Slots follow the actor every
    /// frame. Destroyed entries are skipped but still count toward the spacing.
    /// </summary>
    private IEnumerator Orbit(List<Transform> props, float radius, float height)
    {
        float angle = 0f;
        while (true)
        {
            angle += Time.deltaTime * 110f;
            for (int i = 0; i < props.Count; i++)
            {
                Transform t = props[i];
                if (t == null) continue;
                float a = (angle + i * 360f / props.Count) * Mathf.Deg2Rad;
                Vector3 want = transform.position + Vector3.up * height +
                    new Vector3(Mathf.Cos(a), Mathf.Sin(Time.time * 2f + i) * 0.15f, Mathf.Sin(a)) * radius;
                t.position = Vector3.Lerp(t.position, want, 1f - Mathf.Exp(-6f * Time.deltaTime));
                // Rotation is set outright, not eased, spinning the opposite way at twice the
                // orbit rate.
                t.rotation = Quaternion.Euler(0f, -angle * 2f, 0f);
            }
            yield return null;
        }
    }

    // --- INSOMNIAC --------------------------------------------------------------
    // Pillow hits on both dummies, each echoed a second later by the nightmare
    // that trails him; then he swaps places with it and it lunges.

    private IEnumerator Insomniac()
    {
        MenuMob first = mobs[0];
        MenuMob second = mobs.Count > 1 ? mobs[1] : first;
        // The shadow starts 1.5 units behind the actor's feet and lives as long as the actor.
        // Trail drives it from the timestamped history in positions.
        NightmareFollower shadow = NightmareFollower.Spawn(Feet + Vector3.back * 1.5f, 1f, transform.parent);
        var positions = new List<(float, Vector3)>();
        StartCoroutine(Trail(shadow, positions, 1f));

        while (true)
        {
            yield return Wait(0.6f);

            // Each pillow hit is echoed by the shadow where he stood, a beat later.
            MenuMob[] order = { first, second };
            foreach (MenuMob mob in order)
            {
                // Walks 55% of the way from Home toward each dummy's feet, at Home's height,
                // before swinging the pillow.
                yield return WalkTo(Vector3.Lerp(Home, new Vector3(mob.Feet.x, Home.y, mob.Feet.z), 0.55f), 2.6f);
                yield return TurnTo(mob.Center, 0.15f);
                Vector3 was = transform.position;
                anim.Throw(true, mob == first ? -150f : -110f, 0.1f);
                Play(SfxId.Whoosh, 0.4f, 0.65f);
                Fx.Burst(FxKind.Debris, PointOr("Pillow"), InsomniacKit.Feather, 12, 3.5f, 0.07f, 0.9f, 0.3f);
                mob.Hit(mob.Center - was, 1f);
                DamagePopups.SpawnDamage(mob.Center + Vector3.up * 0.5f, 11f, false);
                // Echoes the strike one second later from was, the spot where this swing happened,
                // even though the actor has moved on by then.
                StartCoroutine(Echo(shadow, was, mob, 1f));
                yield return Wait(0.3f);
            }
            yield return Wait(1.3f);

            // He swaps places with the shadow, which lunges at where he was.
            Vector3 was2 = transform.position;
            Vector3 at = shadow.transform.position;
            Poof(was2, InsomniacKit.Dream, 16);
            // Teleports to the shadow's position at Home height, while the shadow lunges at the
            // spot the actor left.
            transform.position = new Vector3(at.x, Home.y, at.z);
            Poof(transform.position, InsomniacKit.Dream, 16);
            shadow.Lunge(was2);
            // Clearing the history discards the path from before the swap. Trail's next sample
            // becomes the oldest point the shadow follows.
            positions.Clear();
            Say("DEJA VU", InsomniacKit.Dream, 1.2f);
            Play(SfxId.Poof, 0.6f, 0.7f);
            yield return Wait(0.3f);
            second.Hit(second.Feet - Ground(was2), 1.4f);
            DamagePopups.SpawnDamage(second.Center + Vector3.up * 0.5f, 17f, true);
            Play(SfxId.Growl, 0.5f, 1.2f);

            // Back to his own corner.
            yield return Wait(0.8f);
            yield return WalkTo(Home, 2.2f);
            yield return FaceCamera();
            Say("zzz...", InsomniacKit.Dream);
            Play(SfxId.Snore, 0.5f, 1f);
            yield return Wait(1.8f);
        }
    }

    /// <summary>The shadow follows his recent path with a lag.</summary>
    private IEnumerator Trail(NightmareFollower f, List<(float, Vector3)> history, float delay)
    {
        // Each frame appends the time and position, then trims from the front while the second
        // entry is already older than delay. It never trims below two entries. history[0] is then
        // the newest sample at least delay old, roughly where the actor stood one second ago. The
        // Add guarantees an entry to read even right after a Clear. The loop ends once the shadow
        // is destroyed.
        while (f != null)
        {
            history.Add((Time.time, transform.position));
            while (history.Count > 2 && history[1].Item1 < Time.time - delay) history.RemoveAt(0);
            f.Follow(history[0].Item2, transform.position, 1f);
            yield return null;
        }
    }

    private IEnumerator Echo(NightmareFollower f, Vector3 at, MenuMob d, float delay)
    {
        yield return Wait(delay);
        // Does nothing if the shadow has been destroyed during the delay. Otherwise it strikes and
        // hits the dummy from the recorded spot.
        if (f == null) yield break;
        f.Strike();
        Fx.Ring(Ground(at) + Vector3.up * 0.1f, InsomniacKit.Shadow, 2.2f, 22, 0.5f);
        Fx.Burst(FxKind.Puff, at, new Color(0.25f, 0.15f, 0.4f, 0.8f), 6, 2f, 0.5f, 0.6f, 0.1f);
        d.Hit(d.Center - at, 1.2f);
        DamagePopups.SpawnDamage(d.Center + Vector3.up * 0.7f, 11f, false);
        Play(SfxId.Growl, 0.4f, 1.4f);
    }

    // --- EXTERMINATOR ---------------------------------------------------------
    // Sprays while the bugs on each dummy swell, pops them into flying insects
    // that circle him and then dive at random dummies, then sets off a bug bomb
    // and hops clear.

    private IEnumerator Exterminator()
    {
        while (true)
        {
            yield return Wait(0.5f);

            // Every dummy crawls with bugs, and they swell while he sprays.
            Vector3 mid = Middle();
            yield return TurnTo(mid + Vector3.up);
            // One swarm per dummy, in the order of mobs, so crawl[i] belongs to mobs[i] when the
            // swarms pop.
            var crawl = new List<Transform>();
            foreach (MenuMob mob in mobs) crawl.Add(BugDots(mob));
            Vector3 dir = Flat(mid - Feet);
            // Spray ticks every 0.11 s for 1.5 s, 14 ticks in all. Each tick puts four puffs 1.2,
            // 2.4, 3.6 and 4.8 units along the aim, each turned by up to ±22°, sinking from nozzle
            // height to 0.5 at the far end.
            for (float t = 0f; t < 1.5f; t += 0.11f)
            {
                Vector3 nozzle = PointOr("Nozzle");
                for (int i = 1; i <= 4; i++)
                {
                    Vector3 p = nozzle + Quaternion.Euler(0f, Random.Range(-22f, 22f), 0f) * dir * (i * 1.2f);
                    p.y = Mathf.Lerp(nozzle.y, 0.5f, i / 4f);
                    Fx.Burst(FxKind.Puff, p, new Color(0.75f, 0.95f, 0.2f, 0.55f), 1,
                        0.8f, 0.25f + 0.12f * i, 0.35f, 0.15f * i);
                }
                Play(SfxId.Spray, 0.2f, 1.1f);
                // Anyone caught inside it takes the hit.
                if (Random.value < 0.4f)
                {
                    // On 40% of ticks, one random dummy takes a light hit along the spray
                    // direction.
                    MenuMob soaked = mobs[Random.Range(0, mobs.Count)];
                    soaked.Hit(dir, 0.3f);
                }
                foreach (Transform swarm in crawl)
                    swarm.localScale = Vector3.one * Mathf.Lerp(0.5f, 1.5f, t / 1.5f);
                yield return Wait(0.11f);
            }

            // Each swarm pops and two insects fly out of every dummy.
            var thrown = new List<Transform>();
            // Depends on crawl matching mobs index by index, so the dummy list must not change
            // between building the swarms and popping them.
            for (int i = 0; i < mobs.Count; i++)
            {
                MenuMob d = mobs[i];
                Fx.Burst(FxKind.Debris, d.Center, new Color(0.1f, 0.1f, 0.08f), 14, 5f, 0.06f, 0.7f, 0.1f);
                Fx.Burst(FxKind.Puff, d.Center, new Color(0.75f, 0.95f, 0.2f, 0.8f), 10, 3f, 0.5f, 0.6f, 0.1f);
                Play(SfxId.Squelch, 0.6f, Random.Range(0.9f, 1.3f));
                d.Hit(d.Feet - Feet, 1.4f);
                DamagePopups.SpawnDamage(d.Center + Vector3.up * 0.5f, 16f, false);
                Destroy(crawl[i].gameObject);
                // Two insects per dummy. Each gets a Flap coroutine that keeps running until the
                // insect is destroyed.
                for (int k = 0; k < 2; k++)
                {
                    Transform bugRoot = Holder("Preview Insect");
                    InsectBug.Build(bugRoot, out Transform wL, out Transform wR);
                    bugRoot.position = d.Center;
                    StartCoroutine(Flap(wL, wR, bugRoot));
                    thrown.Add(bugRoot);
                }

                if (i == mobs.Count - 1) Say("OUTBREAK!", ExterminatorKit.Toxic, 1.2f);
                yield return Wait(0.22f);
            }

            // They circle him a beat, then each dives at a random dummy.
            Coroutine orbit = StartCoroutine(Orbit(thrown, 1.1f, 0.6f));
            yield return Wait(1.4f);
            StopCoroutine(orbit);
            foreach (Transform t in thrown)
            {
                MenuMob victim = mobs[Random.Range(0, mobs.Count)];
                // Fly and HitLater both take 0.3 s, so the hit lands as the insect arrives.
                // Insects launch 0.1 s apart.
                StartCoroutine(Fly(t, t.position, victim.Center, 0.3f, 0.3f));
                StartCoroutine(HitLater(victim, 0.3f, 6f));
                yield return Wait(0.1f);
            }
            yield return Wait(0.5f);
            // The last launch is followed by 0.1 + 0.5 s of waiting, longer than the 0.3 s flight,
            // so every insect has landed before the list is destroyed.
            foreach (Transform t in thrown) Destroy(t.gameObject);

            // The bomb goes down and fogs the spot while he hops clear.
            Transform bomb = Holder("Preview Bug Bomb");
            BugBomb.BuildCanister(bomb);
            bomb.position = Feet;
            Vector3 hop = Home + new Vector3(1.8f, 0f, 1.3f);
            yield return TurnTo(hop, 0.15f);
            Play(SfxId.Whoosh, 0.6f, 0.9f);
            Say("FUMIGATING!", ExterminatorKit.Toxic);
            // Fog checks for the canister on each 0.25 s tick and stops once the canister is
            // destroyed after the hop and the wait.
            StartCoroutine(Fog(bomb, 2.2f));
            yield return Zip(hop, 0.5f, 1.4f);
            yield return Wait(1.6f);
            Destroy(bomb.gameObject);

            yield return WalkTo(Home, 2.6f);
            yield return FaceCamera();
            yield return Wait(1.2f);
        }
    }

    /// <summary>A small swarm crawling around one dummy.</summary>
    private Transform BugDots(MenuMob d)
    {
        // Five glowing cubes under one root placed at the dummy's centre. Crawl keeps them moving
        // until the root is destroyed.
        Transform root = Holder("Preview Infestation");
        root.position = d.Center;
        for (int j = 0; j < 5; j++)
        {
            ModelKit.Part(root, PrimitiveType.Cube, ExterminatorKit.Toxic,
                Vector3.zero, Vector3.one * 0.08f, default, true, "Bug");
        }
        StartCoroutine(Crawl(root, d));
        return root;
    }

    private IEnumerator Crawl(Transform t, MenuMob d)
    {
        while (t != null)
        {
            // Re-centres on the dummy every frame. The bugs are spread evenly around a 0.5-radius
            // circle that turns at 6 rad/s, with a vertical wobble of up to 0.35.
            t.position = d.Center;
            float phase = Time.time * 6f;
            for (int b = 0; b < t.childCount; b++)
            {
                float a = phase + b * Mathf.PI * 2f / t.childCount;
                t.GetChild(b).localPosition = new Vector3(
                    Mathf.Cos(a) * 0.5f, Mathf.Sin(phase * 1.7f + b) * 0.35f, Mathf.Sin(a) * 0.5f);
            }
            yield return null;
        }
    }

    /// <summary>Wings that buzz fast enough to read as wings.</summary>
    private IEnumerator Flap(Transform wingL, Transform wingR, Transform owner)
    {
        while (owner != null)
        {
            // A ±50° wing beat at 60 rad/s, about 9.5 beats per second. It runs until the owner is
            // destroyed.
            float a = Mathf.Sin(Time.time * 60f) * 50f;
            wingL.localRotation = Quaternion.Euler(0f, 0f, a);
            wingR.localRotation = Quaternion.Euler(0f, 0f, -a);
            yield return null;
        }
    }

    private IEnumerator HitLater(MenuMob d, float delay, float damage)
    {
        yield return Wait(delay);
        // The hit direction is measured from the actor's position, not from the insect's.
        d.Hit(d.Center - transform.position, 0.6f);
        DamagePopups.SpawnDamage(d.Center + Vector3.up * 0.5f, damage, false);
    }

    private IEnumerator Fog(Transform at, float duration)
    {
        // One puff burst and a quiet spray every 0.25 s, for up to duration seconds.
        for (float t = 0f; t < duration && at != null; t += 0.25f)
        {
            Fx.Burst(FxKind.Puff, at.position + Vector3.up * 0.4f,
                new Color(0.7f, 0.85f, 0.4f, 0.55f), 5, 2.4f, 0.8f, 1.1f, 0.3f);
            Play(SfxId.Spray, 0.12f, 0.6f);
            yield return Wait(0.25f);
        }
    }

    // --- CLOWN ----------------------------------------------------------------
    // Two balloons float over the dummies and pop; the second becomes a balloon
    // dog that kicks the first dummy, then he rides a balloon up and drops two
    // more on the way.

    private IEnumerator Clown()
    {
        MenuMob first = mobs[0];
        MenuMob second = mobs.Count > 1 ? mobs[1] : first;
        while (true)
        {
            yield return Wait(0.5f);
            yield return TurnTo(first.Center);

            // Two balloons float over the dummies.
            Transform small = BalloonProp(BirthdayClownKit.BalloonColors[0], false);
            Transform medium = BalloonProp(BirthdayClownKit.BalloonColors[1], false);
            anim.Throw(false, -150f, 0.1f);
            Play(SfxId.Squeak, 0.3f, 1.6f);
            // Each balloon flies from one unit above the Bunch point to 1.2 above its dummy's
            // centre, with an arc of 0.8 and no spin.
            yield return Fly(small, PointOr("Bunch") + Vector3.up, first.Center + Vector3.up * 1.2f,
                0.4f, 0.8f);
            anim.Throw(false, -150f, 0.1f);
            yield return Fly(medium, PointOr("Bunch") + Vector3.up, second.Center + Vector3.up * 1.2f,
                0.4f, 0.8f);
            // The handles are kept so each Bob can be stopped before its balloon is popped. Both
            // Bobs use Time.time, so they move in step.
            Coroutine bobSmall = StartCoroutine(Bob(small, first.Center + Vector3.up * 1.2f));
            Coroutine bobMedium = StartCoroutine(Bob(medium, second.Center + Vector3.up * 1.2f));
            yield return Wait(1.1f);

            // The first one pops.
            StopCoroutine(bobSmall);
            PopProp(small, first, 14f);
            yield return Wait(0.5f);

            // The second one glows, pops and becomes a balloon dog.
            second.Knock(Vector3.zero, 0.05f, 900f);
            // Swaps the medium balloon to the glow material in the same colour as its warning
            // before it pops.
            medium.GetComponentInChildren<Renderer>().sharedMaterial =
                Prims.GlowMat(BirthdayClownKit.BalloonColors[1]);
            Say("THE PARTY NEVER ENDS", BirthdayClownKit.Magenta, 1.1f);
            yield return Wait(1.3f);
            StopCoroutine(bobMedium);
            // The position is taken before PopProp destroys the balloon, and the dog appears under
            // it.
            Vector3 at = medium.position;
            PopProp(medium, second, 14f);

            Transform dog = Holder("Preview Balloon Dog");
            BalloonAnimal.Build(dog, BirthdayClownKit.BalloonColors[1],
                out Transform body, out Transform air);
            dog.position = Ground(at);
            Say("PARTY ANIMAL!", BirthdayClownKit.BalloonColors[1], 1.1f);
            Play(SfxId.Squeak, 0.5f, 1.4f);
            // It hops over to the first dummy and kicks him.
            dog.rotation = Quaternion.LookRotation(Flat(first.Feet - dog.position));
            Vector3 from = dog.position;
            // Flat gives a unit vector, so the dog stops 0.6 units from the dummy on its own side,
            // not 60% of the way.
            Vector3 to = first.Feet + Flat(dog.position - first.Feet) * 0.6f;
            for (float t = 0f; t < 0.7f; t += Time.deltaTime)
            {
                dog.position = Vector3.Lerp(from, to, t / 0.7f);
                // Hops |sin(14t)|·0.25 above a body height of 0.5 while sliding linearly over 0.7
                // s.
                body.localPosition = new Vector3(0f, 0.5f + Mathf.Abs(Mathf.Sin(t * 14f)) * 0.25f, 0f);
                yield return null;
            }
            for (int kick = 0; kick < 2; kick++)
            {
                first.Hit(first.Feet - dog.position, 0.7f);
                DamagePopups.SpawnDamage(first.Center + Vector3.up * 0.5f, 9f, false);
                Play(SfxId.Squeak, 0.4f, 1.8f);
                yield return Wait(0.35f);
            }
            Fx.Burst(FxKind.Debris, dog.position + Vector3.up * 0.5f,
                BirthdayClownKit.BalloonColors[1], 12, 5f, 0.08f, 0.7f, 0.1f);
            Play(SfxId.Pop, 0.6f, 0.8f);
            Destroy(dog.gameObject);
            yield return Wait(0.6f);

            // Up he goes on a balloon.
            Say("UP, UP AND AWAY!", BirthdayClownKit.Magenta, 1.1f);
            Play(SfxId.BalloonFill, 0.9f);
            // The ride runs on its own with the actor, animator and rig handed over, and receives
            // !Loud. Further down, the routine polls ride.Done each frame and stops waiting if
            // ride is null.
            BalloonRide ride = BalloonRide.Play(transform, anim, rig, 1,
                new Vector3(0.5f, 0f, 0.85f), true, Home.y - 1f,
                false, 1.4f, 1.5f, !Loud);
            yield return Wait(0.2604f);
            Play(SfxId.Honk, 0.6f, 1.25f);
            yield return Wait(0.7f);

            // Two glowing balloons drop away under him and fade.
            for (int drop = 0; drop < 2; drop++)
            {
                // Drop colours are BalloonColors[2] and [3], with glow.
                Transform bunny = BalloonProp(BirthdayClownKit.BalloonColors[2 + drop], true);
                bunny.position = transform.position + Vector3.down * 0.7f;
                // Floats with no arc to 1.4 above the floor under the actor, offset −0.5 and +0.5
                // on x. FadeOut destroys each balloon after 2.4 s.
                StartCoroutine(Fly(bunny, bunny.position,
                    Ground(transform.position) + new Vector3(drop - 0.5f, 1.4f, 0f), 0.9f, 0f));
                StartCoroutine(FadeOut(bunny, 2.4f));
                yield return Wait(0.5f);
            }
            while (ride != null && !ride.Done) yield return null;

            yield return Wait(0.5f);
            yield return WalkTo(Home, 2.2f);
            yield return FaceCamera();
            Say("HONK HONK", BirthdayClownKit.Magenta, 1.1f);
            Play(SfxId.Honk, 0.6f);
            anim.Throw(true, -60f, 0.1f);
            yield return Wait(1.3f);
        }
    }

    /// <summary>A loose balloon prop, optionally glowing.</summary>
    private Transform BalloonProp(Color color, bool glow)
    {
        // A holder with a balloon built inside it. glow swaps the ball's material for the glow
        // version.
        Transform root = Holder("Preview Balloon");
        ClownBalloon.BuildBalloon(root, color, out Renderer ball);
        if (glow) ball.sharedMaterial = Prims.GlowMat(color);
        return root;
    }

    private IEnumerator Bob(Transform t, Vector3 at)
    {
        while (t != null)
        {
            // Hovers with a 0.08 sine at 3 rad/s around a fixed point, and ends when the balloon
            // is destroyed.
            t.position = at + Vector3.up * Mathf.Sin(Time.time * 3f) * 0.08f;
            yield return null;
        }
    }

    private void PopProp(Transform balloon, MenuMob d, float damage)
    {
        Vector3 p = balloon.position + Vector3.up * 0.2f;
        // One three-piece debris burst for every colour in the palette, whatever colour the popped
        // balloon was.
        foreach (Color c in BirthdayClownKit.BalloonColors)
        {
            Fx.Burst(FxKind.Debris, p, c, 3, 5f, 0.07f, 0.8f, 0.1f);
        }
        Play(SfxId.Pop, 0.7f, Random.Range(0.9f, 1.2f));
        // The dummy is knocked away from the actor's feet, not from the balloon, and the balloon
        // is then destroyed.
        d.Hit(d.Feet - Feet, 1.2f);
        DamagePopups.SpawnDamage(d.Center + Vector3.up * 0.5f, damage, false);
        Destroy(balloon.gameObject);
    }

    // --- FISHERMAN ------------------------------------------------------------
    // Casts into the middle of the crowd, the dummies gather round, a shark
    // breaches, he reels in through them, then cannonballs.

    private IEnumerator Fisherman()
    {
        // The line and the bobber are made once and stay hidden between casts.
        LineRenderer line = Line(new Color(0.85f, 0.95f, 0.95f), 0.02f);
        Transform bob = Holder("Preview Bobber");
        FishingLure.BuildBobber(bob);
        bob.gameObject.SetActive(false);

        while (true)
        {
            yield return Wait(0.5f);

            // Cast into the middle of the crowd.
            Vector3 spot = Middle();
            yield return TurnTo(spot + Vector3.up);
            anim.Throw(true, -170f, 0.1f);
            Play(SfxId.Whoosh, 0.4f, 1.2f);
            bob.gameObject.SetActive(true);
            line.enabled = true;

            Vector3 tip = PointOr("RodTip");
            for (float t = 0f; t < 0.45f; t += Time.deltaTime)
            {
                float f = t / 0.45f;
                // The same parabola as Fly with an arc of 2, peaking 2 units above the straight
                // line mid-cast. PointOr is read every frame, rather than reusing tip, so the line
                // follows the rod tip as it moves.
                bob.position = Vector3.Lerp(tip, spot, f) + Vector3.up * 4f * 2f * f * (1f - f);
                RopeVisual.SetSag(line, PointOr("RodTip"), bob.position + Vector3.up * 0.25f, 0.4f);
                yield return null;
            }
            bob.position = spot;
            Fx.Burst(FxKind.Debris, spot + Vector3.up * 0.2f, NightFishermanKit.Water, 10, 3f, 0.06f, 0.5f, 0.1f);
            Fx.Ring(spot + Vector3.up * 0.05f, NightFishermanKit.Teal, 1.5f, 16, 0.3f);
            Play(SfxId.Splash, 0.4f, 1.4f);

            // Everyone gathers round the bobber.
            foreach (MenuMob mob in mobs) mob.Shuffle(spot + Flat(mob.Feet - spot) * 0.8f, 1.2f);

            // The dummies have just been sent to points 0.8 units from the bobber, each on its own
            // side. Meanwhile the bobber bobs 0.04 and dips 0.1 during the first 0.1 s of every
            // 0.4 s, four dips over 1.3 s.
            for (float t = 0f; t < 1.3f; t += Time.deltaTime)
            {
                bob.position = spot + Vector3.up *
                    (Mathf.Sin(Time.time * 4f) * 0.04f - (Mathf.Repeat(t, 0.4f) < 0.1f ? 0.1f : 0f));
                RopeVisual.SetSag(line, PointOr("RodTip"), bob.position + Vector3.up * 0.25f, 0.8f);
                yield return null;
            }
            Say($"{mobs.Count} NIBBLING", NightFishermanKit.Teal);

            // A shark breaches under the second dummy.
            StartCoroutine(SharkBreach(spot, mobs[mobs.Count > 1 ? 1 : 0]));
            // The breach started above runs alone against mobs[1], or mobs[0] when there is one
            // dummy. The line keeps being redrawn for 0.7 s meanwhile.
            for (float t = 0f; t < 0.7f; t += Time.deltaTime)
            {
                RopeVisual.SetSag(line, PointOr("RodTip"), bob.position + Vector3.up * 0.25f, 0.8f);
                yield return null;
            }

            // The big one: reel in, hitting everyone the bobber passes.
            Play(SfxId.Reel, 0.6f);
            Vector3 start = bob.position;
            // The line ends just in front of him.
            Vector3 end = Feet + Flat(spot - Feet) * 0.8f + Vector3.up * 0.3f;
            // A fresh set for each reel. HashSet.Add returns false for a dummy already struck, so
            // each dummy takes at most one hit per reel while it stays in range for several
            // frames. The range is a squared floor distance under 1.2, about 1.1 units.
            var hit = new HashSet<MenuMob>();
            for (float t = 0f; t < 0.6f; t += Time.deltaTime)
            {
                bob.position = Vector3.Lerp(start, end, t / 0.6f);
                RopeVisual.SetSag(line, PointOr("RodTip"), bob.position + Vector3.up * 0.25f, 0.1f);
                foreach (MenuMob mob in mobs)
                {
                    if ((Ground(mob.Feet) - Ground(bob.position)).sqrMagnitude < 1.2f && hit.Add(mob))
                    {
                        // Every dummy struck is pushed along the reel direction, end minus start,
                        // not away from the bobber.
                        mob.Hit(end - start, 1.2f);
                        DamagePopups.SpawnDamage(mob.Center + Vector3.up * 0.5f, 31f, true);
                        Fx.Burst(FxKind.Debris, mob.Center, NightFishermanKit.Water, 4, 3f, 0.06f, 0.4f, 0.1f);
                    }
                }
                yield return null;
            }
            Say("BIG ONE!", NightFishermanKit.Teal, 1.2f);
            bob.gameObject.SetActive(false);
            line.enabled = false;
            yield return Wait(0.5f);

            // The dummies go back to their places.
            foreach (MenuMob mob in mobs) mob.ReturnHome(0.8f);

            // Cannonball.
            Vector3 flop = Home + new Vector3(-1.6f, 0f, -1.2f);
            yield return TurnTo(flop, 0.15f);
            anim.Lean(65f, 0.6f);
            anim.Throw(true, -170f, 0.5f);
            anim.Throw(false, -170f, 0.5f);
            Say("CANNONBALL!", NightFishermanKit.Teal);
            Play(SfxId.Whoosh, 0.5f, 0.7f);
            // A cannonball arc with a 1.3 hop to the splash point, 1.6 to the side and 1.2 back
            // from Home.
            yield return Zip(flop, 0.55f, 1.3f);
            Fx.Ring(Feet + Vector3.up * 0.1f, NightFishermanKit.Water, 3f, 30, 0.5f);
            Fx.Burst(FxKind.Debris, Feet + Vector3.up * 0.3f, NightFishermanKit.Water, 26, 7f, 0.08f, 0.7f, 0.6f);
            Play(SfxId.Splash, 0.8f, 0.8f);
            yield return Wait(0.8f);

            yield return WalkTo(Home, 2.2f);
            yield return FaceCamera();
            yield return Wait(1.3f);
        }
    }

    /// <summary>A shark arcs out of the water and bites the victim at the top of the arc.</summary>
    private IEnumerator SharkBreach(Vector3 at, MenuMob victim)
    {
        // Crosses the bobber on a random heading, from 2 units before it to 2 after, 0.8 below the
        // floor spot. The path is lifted by ProcAnim.Bump scaled by 2.6.
        Transform shark = Holder("Preview Shark");
        SpectralShark.Build(shark);
        Vector3 heading = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
        Vector3 from = at - heading * 2f + Vector3.down * 0.8f;
        Vector3 to = at + heading * 2f + Vector3.down * 0.8f;
        Fx.Ring(at + Vector3.up * 0.05f, NightFishermanKit.Teal, 1.2f, 16, 0.35f);
        Play(SfxId.Splash, 0.4f, 0.9f);
        bool bit = false;
        for (float t = 0f; t < 0.55f; t += Time.deltaTime)
        {
            float f = t / 0.55f;
            Vector3 pos = Vector3.Lerp(from, to, f) + Vector3.up * ProcAnim.Bump(f) * 2.6f;
            // Facing comes from a point 5% further along the same path. Near the end both points
            // clamp to f = 1, so the length check keeps LookRotation away from a zero vector.
            Vector3 ahead = Vector3.Lerp(from, to, Mathf.Min(1f, f + 0.05f)) +
                Vector3.up * ProcAnim.Bump(Mathf.Min(1f, f + 0.05f)) * 2.6f;
            shark.position = pos;
            if ((ahead - pos).sqrMagnitude > 1e-4f) shark.rotation = Quaternion.LookRotation(ahead - pos);
            // The bite fires once, on the first frame past halfway, guarded by bit.
            if (!bit && f > 0.5f)
            {
                bit = true;
                victim.Hit(Vector3.up, 1.3f);
                DamagePopups.Spawn(victim.Center + Vector3.up, "CHOMP!", NightFishermanKit.Teal, 1.1f);
                Play(SfxId.Gulp, 0.4f, 1.5f);
            }
            yield return null;
        }
        Destroy(shark.gameObject);
    }

    // --- CROSSING GUARD -------------------------------------------------------
    // STOP gathers the crowd with a stop sign over each dummy, GO knocks them
    // back as a ghost car passes, then he crosses a painted crosswalk.

    private IEnumerator CrossingGuard()
    {
        Transform signRoot = rig.Point("Sign");
        // The sign is optional; without the Sign point or its TrafficSign component, the face
        // changes are skipped.
        TrafficSign sign = signRoot != null ? signRoot.GetComponent<TrafficSign>() : null;

        while (true)
        {
            yield return Wait(0.6f);

            // Face the crowd and call STOP.
            yield return TurnTo(Middle() + Vector3.up);
            // Each dummy is sent 30% of the way toward the actor's feet. After 0.7 s it is
            // re-targeted to where it then stands, with 0.01.
            foreach (MenuMob mob in mobs) mob.Shuffle(Vector3.Lerp(mob.Feet, Feet, 0.3f), 1.1f);
            yield return Wait(0.7f);
            foreach (MenuMob mob in mobs) mob.Shuffle(mob.Feet, 0.01f);
            if (sign != null) sign.Show(TrafficSign.Face.Stop);
            anim.Throw(true, -175f, 1.3f);
            anim.Throw(false, -95f, 1.1f);
            Play(SfxId.Whistle, 0.7f);
            Say("STOP!", CrossingGuardKit.StopRed, 1.4f);
            Fx.Ring(Feet + Vector3.up * 0.1f, CrossingGuardKit.StopRed, 3f, 28, 0.35f);

            // A stop sign over every dummy, facing away from the camera.
            var icons = new List<Transform>();
            foreach (MenuMob mob in mobs)
            {
                Transform icon = Holder("Preview Stop");
                ModelKit.MeshPart(icon, ModelKit.Octagon, Color.white,
                    Vector3.zero, new Vector3(0.36f, 0.36f, 0.02f), default, false, "Border");
                ModelKit.MeshPart(icon, ModelKit.Octagon, CrossingGuardKit.StopRed,
                    Vector3.zero, new Vector3(0.3f, 0.3f, 0.04f), default, true, "Plate");
                // Each sign hangs 0.9 above its dummy's centre. LookRotation from the camera to
                // the icon points its +Z away from the main camera, and with no main camera the
                // rotation is left as built.
                icon.position = mob.Center + Vector3.up * 0.9f;
                Camera cam = Camera.main;
                if (cam != null) icon.rotation = Quaternion.LookRotation(icon.position - cam.transform.position);
                icons.Add(icon);
            }
            yield return Wait(1.3f);
            foreach (Transform icon in icons) Destroy(icon.gameObject);

            // GO knocks everyone back.
            if (sign != null) sign.Show(TrafficSign.Face.Go);
            Fx.Ring(Feet + Vector3.up * 0.15f, CrossingGuardKit.GoGreen, 4f, 36, 0.55f);
            Say("GO!", CrossingGuardKit.GoGreen, 1.5f);
            Play(SfxId.Bonk, 0.8f, 0.6f);
            foreach (MenuMob mob in mobs)
            {
                // Knocked outward along the floor direction from the actor, 5 units per unit of
                // the 0.35 knock vector.
                mob.Knock(Flat(mob.Feet - Feet) * 5f, 0.35f, 900f);
                DamagePopups.SpawnDamage(mob.Center + Vector3.up * 0.5f, 39f, true);
            }
            // The car crosses 14 units along x in 0.7 s, 20 units per second, 1 below Home and 3.5
            // back on z.
            StartCoroutine(CarPass(Home + new Vector3(-7f, -1f, -3.5f), Home + new Vector3(7f, -1f, -3.5f), 0.7f));
            Play(SfxId.Honk, 0.6f, 0.55f);
            yield return Wait(1.6f);

            // THE ESCORT.
            if (sign != null) sign.Show(TrafficSign.Face.Stop);
            Vector3 across = Home + Vector3.right * 2.8f;
            Transform walk = Holder("Preview Crosswalk");
            // The crosswalk faces +X, so the stripes at local z 0.4, 1.2, 2.0 and 2.8 lie along
            // the path to across, 2.8 units to the right of Home.
            walk.SetPositionAndRotation(Feet + Vector3.up * 0.04f, Quaternion.LookRotation(Vector3.right));
            for (float s = 0.4f; s < 3.2f; s += 0.8f)
            {
                ModelKit.Part(walk, PrimitiveType.Cube, new Color(0.95f, 0.95f, 0.92f),
                    new Vector3(0f, 0f, s), new Vector3(2.4f, 0.02f, 0.42f), default, true, "Stripe");
            }
            Play(SfxId.Whistle, 0.6f, 1.05f);
            Say("CROSSING!", CrossingGuardKit.Orange, 1.1f);
            yield return TurnTo(across, 0.15f);
            anim.Throw(false, -90f, 0.5f);
            yield return Zip(across, 0.55f, 0f);
            // The crosswalk is squashed and destroyed 0.6 s after the crossing ends.
            StartCoroutine(FadeOut(walk, 0.6f));

            yield return Wait(0.6f);
            yield return WalkTo(Home, 2.4f);
            yield return FaceCamera();
            yield return Wait(1.2f);
        }
    }

    private IEnumerator CarPass(Vector3 from, Vector3 to, float duration)
    {
        Transform car = Holder("Preview Ghost Car");
        GhostCar.Build(car);
        car.SetPositionAndRotation(from, Quaternion.LookRotation(Flat(to - from)));
        for (float t = 0f; t < duration; t += Time.deltaTime)
        {
            car.position = Vector3.Lerp(from, to, t / duration);
            // A puff every other frame, 1.3 behind the car, then the car is destroyed at the end.
            if (Time.frameCount % 2 == 0)
                Fx.Burst(FxKind.Puff, car.position + Vector3.up * 0.3f - car.forward * 1.3f,
                    new Color(1f, 0.7f, 0.4f, 0.5f), 1, 0.5f, 0.5f, 0.4f, 0.4f);
            yield return null;
        }
        Destroy(car.gameObject);
    }

    // --- BEEKEEPER ------------------------------------------------------------
    // Resident bees sting the dummies one at a time, he gets honey glazed, the
    // queen's royal swarm joins in, then he dashes off through a cloud of smoke.

    private IEnumerator Beekeeper()
    {
        // Six bees come and go from the hive the whole time.
        const int resident = 6;
        // Six BeeLoop coroutines are started once, 0.4 s apart, and run for the actor's lifetime
        // alongside the round loop.
        for (int b = 0; b < resident; b++) StartCoroutine(BeeLoop(b * 0.4f));

        while (true)
        {
            yield return Wait(1.5f);
            yield return TurnTo(mobs[0].Center);

            // Let the resident bees work for a while.
            yield return Wait(3f);

            // Honey glaze.
            Say("HONEY GLAZED", BeekeeperKit.Honey);
            Fx.Burst(FxKind.Debris, transform.position + Vector3.up * 0.5f,
                BeekeeperKit.Honey, 16, 3f, 0.08f, 0.8f, 0.5f);
            Play(SfxId.Ding, 0.4f, 0.7f);
            yield return Wait(1.5f);

            // The queen calls out a royal swarm of fourteen.
            Say("ALL HAIL THE QUEEN!", BeekeeperKit.Bee, 1.3f);
            Play(SfxId.Buzz, 0.9f, 0.8f);
            Fx.Burst(FxKind.Spark, PointOr("Hive"), BeekeeperKit.Bee, 20, 5f, 0.12f, 0.5f, 0.1f);
            // Fourteen royal bees shared out by b modulo the dummy count, so with two dummies each
            // gets seven.
            for (int b = 0; b < 14; b++)
                StartCoroutine(SwarmBee(mobs[b % mobs.Count]));
            yield return Wait(2.4f);

            // Smoke 'em: he dashes off through a cloud of smoke.
            Vector3 dash = Home + new Vector3(1.8f, 0f, -1.4f);
            yield return TurnTo(dash, 0.15f);
            anim.Throw(false, -100f, 0.4f);
            Say("SMOKE 'EM!", BeekeeperKit.Honey);
            Play(SfxId.Spray, 0.5f, 0.5f);
            Coroutine zip = StartCoroutine(Zip(dash, 0.45f, 0f));
            for (float t = 0f; t < 0.5f; t += 0.05f)
            {
                Fx.Burst(FxKind.Puff, transform.position + Random.insideUnitSphere * 1.2f,
                    new Color(0.7f, 0.7f, 0.68f, 0.7f), 3, 1.5f, 0.9f, 1.4f, 0.4f);
                yield return Wait(0.05f);
            }
            yield return zip;
            yield return Wait(0.6f);
            yield return WalkTo(Home, 2.5f);
            yield return FaceCamera();
            yield return Wait(1f);
        }
    }

    private IEnumerator BeeLoop(float delay)
    {
        Transform bee = Holder("Preview Bee");
        HiveBee.Build(bee, 1f, out Transform wL, out Transform wR);
        StartCoroutine(Flap(wL, wR, bee));
        // seed offsets this bee's hover and wobble so the six bees do not move in step.
        float seed = Random.value * 10f;
        yield return Wait(delay);
        while (true)
        {
            float intermission = Random.Range(0.8f, 1.8f);
            for (float t = 0f; t < intermission; t += Time.deltaTime)
            {
                float phase = Time.time * 2f + seed;
                // Hovers in a small ellipse around the Hive point, 0.12, 0.08 and 0.06 on x, y and
                // z. The point is read every frame so the bee follows the hive.
                bee.position = PointOr("Hive") + new Vector3(Mathf.Cos(phase) * 0.12f, Mathf.Sin(phase * 1.3f) * 0.08f, Mathf.Sin(phase) * 0.06f);
                yield return null;
            }
            // Each trip picks a random dummy, circles it for three stings 0.35 s apart, then flies
            // back to the hive.
            MenuMob d = mobs[Random.Range(0, mobs.Count)];
            yield return Fly(bee, bee.position, d.Center + Vector3.up * 0.3f, 0.5f, 0.6f, 0f);
            for (int sting = 0; sting < 3; sting++)
            {
                for (float s = 0f; s < 0.35f; s += Time.deltaTime)
                {
                    float wobble = Time.time * 9f + seed;
                    bee.position = d.Center + new Vector3(Mathf.Cos(wobble), Mathf.Sin(wobble * 1.4f) * 0.5f, Mathf.Sin(wobble)) * 0.55f;
                    yield return null;
                }
                // A light hit whose direction is measured from the actor, not from the bee.
                d.Hit(d.Center - transform.position, 0.25f);
                if (Random.value < 0.4f) Play(SfxId.Buzz, 0.12f, Random.Range(1.2f, 1.6f));
            }
            yield return Fly(bee, bee.position, PointOr("Hive"), 0.5f, 0.6f, 0f);
        }
    }

    /// <summary>A royal bee circles a dummy, stings it once and is gone.</summary>
    private IEnumerator SwarmBee(MenuMob d)
    {
        Transform bee = Holder("Preview Swarm Bee");
        HiveBee.Build(bee, 1.3f, out Transform wL, out Transform wR);
        HiveBee.Dress(bee, BeeVoxels.Look.Royal);
        StartCoroutine(Flap(wL, wR, bee));
        bee.position = PointOr("Hive");
        // Flies in over 0.4 s, circles the dummy at radius 0.7 for 1.6 s, stings once, and is
        // destroyed.
        yield return Fly(bee, bee.position, d.Center, 0.4f, 0.8f);
        float seed = Random.value * 10f;
        for (float t = 0f; t < 1.6f; t += Time.deltaTime)
        {
            float phase = Time.time * 10f + seed;
            bee.position = d.Center + new Vector3(Mathf.Cos(phase), Mathf.Sin(phase * 1.3f) * 0.6f, Mathf.Sin(phase)) * 0.7f;
            yield return null;
        }
        d.Hit(d.Center - transform.position, 0.5f);
        Fx.Burst(FxKind.Spark, bee.position, BeekeeperKit.Bee, 2, 1f, 0.08f, 0.3f, 0.1f);
        Destroy(bee.gameObject);
    }

    // --- PHOTOGRAPHER ---------------------------------------------------------
    // Flashes the crowd and keeps a ghost snapshot of each dummy; the snapshots
    // orbit behind him, then charge back into the dummies, and he backs off
    // flashing as he goes.

    private IEnumerator Photographer()
    {
        // The light is optional: without a Flash point, flash stays null and Snap skips the light
        // fade. It starts at zero intensity and only Snap raises it.
        Light flash = null;
        Transform flashRoot = rig.Point("Flash");
        if (flashRoot != null)
        {
            flash = flashRoot.gameObject.AddComponent<Light>();
            flash.type = LightType.Point;
            flash.color = PhotographerKit.Flash;
            flash.range = 12f;
            flash.intensity = 0f;
            flash.shadows = LightShadows.None;
        }

        var gallery = new List<Transform>();
        // Gallery runs for the actor's lifetime over this shared list, moving whatever snapshots
        // it holds.
        StartCoroutine(Gallery(gallery));

        while (true)
        {
            yield return Wait(0.6f);
            yield return TurnTo(Middle() + Vector3.up);

            // FLASH at the middle of the crowd.
            yield return Snap(flash, 1f);
            // Each dummy takes a hit and leaves a snapshot, which joins the gallery.
            foreach (MenuMob mob in mobs)
            {
                mob.Hit(mob.Feet - Feet, 0.8f);
                DamagePopups.SpawnDamage(mob.Center + Vector3.up * 0.5f, 14f, false);
                gallery.Add(Cutout(mob));
            }
            Say("SAY CHEESE!", PhotographerKit.Flash);
            yield return Wait(1.8f);

            // Every snapshot charges back into a dummy.
            var back = new List<Transform>(gallery);
            // back is a copy taken before Clear, so Gallery stops moving those snapshots while
            // ChargeOut animates them. Snapshot i goes to mobs[i % count].
            gallery.Clear();
            for (int i = 0; i < back.Count; i++)
                StartCoroutine(ChargeOut(back[i], mobs[i % mobs.Count], flash));
            yield return Snap(flash, 1f);
            yield return Wait(1f);

            // He backs off, flashing as he goes.
            Vector3 dash = Home + new Vector3(-2f, 0f, -1f);
            yield return TurnTo(dash, 0.15f);
            Say("NO PHOTOS!", PhotographerKit.Flash);
            Coroutine zip = StartCoroutine(Zip(dash, 0.36f, 0f));
            // Three flashes are started 0.12 s apart during the 0.36 s backward dash.
            for (int i = 0; i < 3; i++)
            {
                StartCoroutine(Snap(flash, 0.7f));
                Fx.Ring(Feet + Vector3.up * 0.2f, PhotographerKit.Flash, 2.5f, 20, 0.3f);
                yield return Wait(0.12f);
            }
            yield return zip;
            yield return Wait(0.5f);
            yield return WalkTo(Home, 2.6f);
            yield return FaceCamera();
            yield return Wait(1.2f);
        }
    }

    private IEnumerator Snap(Light flash, float strength)
    {
        // Sparks, glow puffs and the shutter sound play whether or not there is a light. The light
        // peaks at strength × 9 and falls linearly to zero over 0.25 s, so strength 0.7 starts at
        // 6.3.
        Vector3 at = PointOr("Flash");
        Fx.Burst(FxKind.Spark, at, PhotographerKit.Flash, 10, 6f, 0.25f, 0.15f, 0.1f);
        // A short trail of glow in front of the flash.
        Vector3 heading = transform.forward;
        for (int i = 1; i <= 4; i++)
            Fx.Burst(FxKind.Puff, at + heading * i * 1.4f + Vector3.down * 0.4f,
                new Color(1f, 1f, 1f, 0.35f), 2, 0.4f, 0.4f + 0.2f * i, 0.18f, 0.3f);
        Play(SfxId.Shutter, 0.7f);
        if (flash == null) yield break;
        // Overlapping Snaps write the same light, so within a frame the last write wins.
        for (float t = 0f; t < 0.25f; t += Time.deltaTime)
        {
            flash.intensity = strength * 9f * (1f - t / 0.25f);
            yield return null;
        }
        flash.intensity = 0f;
    }

    /// <summary>A ghosted copy of the dummy, or a plain capsule if it gives none.</summary>
    private Transform Cutout(MenuMob d)
    {
        // Snapshot may return null. In that case a plain glowing capsule stands in, placed at the
        // dummy's feet with its rotation.
        Transform sheet = d.Snapshot(transform.parent, PhotographerKit.Ghost);
        if (sheet == null)
        {
            sheet = Holder("Preview Silhouette");
            ModelKit.Part(sheet, PrimitiveType.Capsule, PhotographerKit.Ghost,
                new Vector3(0f, 0.72f, 0f), new Vector3(0.75f, 0.62f, 0.75f), default, true, "Body");
            sheet.SetPositionAndRotation(d.Feet, d.transform.rotation);
        }
        Fx.Burst(FxKind.Spark, d.Center, PhotographerKit.Flash, 6, 3f, 0.2f, 0.3f, 0.1f);
        return sheet;
    }

    /// <summary>
    /// The snapshots shrink down and slowly orbit behind him at knee height.
    /// </summary>
    private IEnumerator Gallery(List<Transform> shots)
    {
        // Advances 40° per second and spreads snapshots evenly on an ellipse 1.1 wide and 0.5
        // deep, 0.9 behind the actor. Position and scale ease toward their targets by 1 −
        // e^(−4·dt), and the scale eases toward (0.35, 0.35, 0.07). Destroyed entries are skipped
        // but still count toward the spacing.
        float angle = 0f;
        while (true)
        {
            angle += Time.deltaTime * 40f;
            for (int i = 0; i < shots.Count; i++)
            {
                Transform shot = shots[i];
                if (shot == null) continue;
                float a = (angle + i * 360f / shots.Count) * Mathf.Deg2Rad;
                Vector3 want = transform.position - transform.forward * 0.9f +
                    new Vector3(Mathf.Cos(a) * 1.1f, -0.1f + Mathf.Sin(a * 2f) * 0.15f, Mathf.Sin(a) * 0.5f);
                shot.position = Vector3.Lerp(shot.position, want, 1f - Mathf.Exp(-4f * Time.deltaTime));
                shot.localScale = Vector3.Lerp(shot.localScale, new Vector3(0.35f, 0.35f, 0.07f), 1f - Mathf.Exp(-4f * Time.deltaTime));
                // Face the camera so the orbit never turns a snapshot edge-on.
                Camera cam = Camera.main;
                if (cam != null)
                {
                    Vector3 toCam = shot.position - cam.transform.position;
                    toCam.y = 0f;
                    if (toCam.sqrMagnitude > 0.01f)
                        shot.rotation = Quaternion.LookRotation(-toCam);
                }
            }
            yield return null;
        }
    }

    private IEnumerator ChargeOut(Transform s, MenuMob d, Light flash)
    {
        // Starts at the floor point under the Lens and grows from the gallery size back to full
        // scale over 0.35 s on the way to the dummy's feet.
        Vector3 from = Ground(PointOr("Lens"));
        s.rotation = Quaternion.LookRotation(Flat(d.Feet - from));
        for (float t = 0f; t < 0.35f; t += Time.deltaTime)
        {
            float f = t / 0.35f;
            s.position = Vector3.Lerp(from, d.Feet, f);
            s.localScale = Vector3.Lerp(new Vector3(0.35f, 0.35f, 0.07f), Vector3.one, f);
            yield return null;
        }
        d.Hit(d.Feet - from, 1.3f);
        DamagePopups.SpawnDamage(d.Center + Vector3.up * 0.5f, 22f, true);
        Fx.Burst(FxKind.Spark, d.Center, PhotographerKit.Ghost, 10, 4f, 0.25f, 0.3f, 0.1f);
        Fx.Ring(d.Feet + Vector3.up * 0.1f, PhotographerKit.Flash, 1.6f, 16, 0.3f);
        Play(SfxId.Shutter, 0.35f, 1.3f);
        Poof(s.position + Vector3.up * 0.6f, PhotographerKit.Ghost, 8);
        // Each snapshot is destroyed on impact, so new ones are cut every round.
        Destroy(s.gameObject);
    }

    // --- GRAVE DIGGER ---------------------------------------------------------
    // Two shovelfuls at the first dummy, an open grave that the second dummy
    // trips into, the first dummy's soul drifting into it, arms rising out to
    // hit, then he burrows away and pops back up.

    private IEnumerator GraveDigger()
    {
        MenuMob first = mobs[0];
        MenuMob second = mobs.Count > 1 ? mobs[1] : first;
        while (true)
        {
            yield return Wait(0.5f);
            yield return TurnTo(first.Center);

            // Two thrown shovels.
            for (int shovel = 0; shovel < 2; shovel++)
            {
                // Two throws 0.63 s apart. The dirt bursts 60% of the way to the first dummy, and
                // the hit follows 0.18 s after the arm moves.
                anim.Throw(true, -175f, 0.05f);
                yield return Wait(0.18f);
                Fx.Burst(FxKind.Debris, Vector3.Lerp(Feet, first.Feet, 0.6f) + Vector3.up * 0.2f,
                    GraveDiggerKit.Dirt, 10, 4f, 0.1f, 0.6f, 0.3f);
                first.Hit(first.Feet - Feet, 1f);
                DamagePopups.SpawnDamage(first.Center + Vector3.up * 0.5f, 16f, false);
                Play(SfxId.Thwack, 0.5f, 0.65f);
                yield return Wait(0.45f);
            }

            // An open grave between him and the second dummy.
            Vector3 spot = Vector3.Lerp(Feet, second.Feet, 0.55f);
            // The grave sits 55% of the way from the actor to the second dummy and is built fresh
            // each round.
            Transform grave = Holder("Preview Grave");
            grave.SetPositionAndRotation(spot, Quaternion.LookRotation(Vector3.right));
            // The wisp renderer and the arms come back from Build. The arms stay hidden until they
            // rise.
            Renderer wisp = OpenGrave.Build(grave, out Transform arms);
            arms.gameObject.SetActive(false);
            Fx.Burst(FxKind.Debris, spot + Vector3.up * 0.3f, GraveDiggerKit.Dirt, 14, 4f, 0.12f, 0.6f, 0.5f);
            Play(SfxId.Dig, 0.6f);
            yield return Wait(0.5f);

            // The second dummy shuffles onto it and trips; the first dummy's
            // soul floats into the grave.
            second.Shuffle(spot, 0.8f);
            // Waits 0.85 s after sending the second dummy onto the grave, then the trip hit pushes
            // it down and away from the actor.
            yield return Wait(0.85f);
            second.Hit(Vector3.down + Flat(spot - Feet), 1.3f);
            DamagePopups.Spawn(second.Center + Vector3.up, "TRIP!", GraveDiggerKit.Wisp, 1.1f);
            Fx.Burst(FxKind.Debris, spot + Vector3.up * 0.2f, GraveDiggerKit.Dirt, 6, 3f, 0.08f, 0.4f, 0.1f);
            Play(SfxId.Dig, 0.4f, 1.3f);
            yield return Wait(0.5f);
            first.Knock(Vector3.zero, 0.05f, 900f);
            // A new soul prop each round. It flies from the first dummy's centre into the wisp and
            // is then destroyed.
            Transform soul = Prop(PrimitiveType.Sphere, GraveDiggerKit.Wisp, Vector3.one * 0.2f, true);
            yield return Fly(soul, first.Center, wisp.transform.position, 0.6f, 0.8f);
            soul.gameObject.SetActive(false);
            Destroy(soul.gameObject);
            // Grows the wisp to 0.32 once the soul arrives.
            wisp.transform.localScale = Vector3.one * 0.32f;
            Fx.Burst(FxKind.Spark, wisp.transform.position, GraveDiggerKit.Wisp, 8, 2f, 0.15f, 0.4f, 0.1f);
            yield return Wait(0.5f);

            // Arms rise out of the grave and hit the second dummy.
            arms.gameObject.SetActive(true);
            for (float t = 0f; t < 0.2f; t += Time.deltaTime)
            {
                // The arms grow in height over 0.2 s and later shrink over 0.3 s. Max with 0.01
                // keeps the y scale above zero.
                arms.localScale = new Vector3(1f, Mathf.Max(0.01f, t / 0.2f), 1f);
                yield return null;
            }
            arms.localScale = Vector3.one;
            second.Hit(Vector3.down, 1.5f);
            DamagePopups.SpawnDamage(second.Center + Vector3.up * 0.5f, 30f, true);
            Say("OVERCROWDED!", GraveDiggerKit.Wisp, 1.2f);
            Play(SfxId.Shriek, 0.3f, 1.4f);
            yield return Wait(1.2f);
            for (float t = 0f; t < 0.3f; t += Time.deltaTime)
            {
                arms.localScale = new Vector3(1f, Mathf.Max(0.01f, 1f - t / 0.3f), 1f);
                yield return null;
            }
            arms.gameObject.SetActive(false);
            second.ReturnHome(0.6f);

            // He burrows away.
            Vector3 exit = Home + new Vector3(2f, 0f, -1.4f);
            yield return TurnTo(exit, 0.15f);
            Play(SfxId.Dig, 0.7f, 0.7f);
            Fx.Burst(FxKind.Debris, Feet + Vector3.up * 0.2f, GraveDiggerKit.Dirt, 20, 5f, 0.12f, 0.7f, 0.4f);
            // He is already half-underground as he runs away.
            for (float t = 0f; t < 0.15f; t += Time.deltaTime) { anim.sink = t / 0.15f; yield return null; }
            // The sink ramp above runs to 1 over 0.15 s, and this sets it exactly at the end
            // before the dash.
            anim.sink = 1f;
            Coroutine zip = StartCoroutine(Zip(exit, 0.5f, 0f));
            // Dirt every 0.04 s during the 0.5 s burrow, about 13 bursts.
            for (float t = 0f; t < 0.5f; t += 0.04f)
            {
                Fx.Burst(FxKind.Debris, Feet + Vector3.up * 0.1f, GraveDiggerKit.Dirt, 3, 3f, 0.14f, 0.6f, 0.3f);
                yield return Wait(0.04f);
            }
            yield return zip;

            // And pops back up where he stops.
            Fx.Burst(FxKind.Debris, Feet + Vector3.up * 0.3f, GraveDiggerKit.Dirt, 30, 7f, 0.14f, 0.8f, 0.6f);
            Play(SfxId.Thud, 0.7f, 0.9f);
            for (float t = 0f; t < 0.15f; t += Time.deltaTime) { anim.sink = 1f - t / 0.15f; yield return null; }
            // The sink ramps back to 0 over 0.15 s and is set exactly at the end.
            anim.sink = 0f;
            Say("SURPRISE!", GraveDiggerKit.Wisp);
            anim.Throw(true, -170f, 0.1f);
            yield return Wait(0.6f);
            // The grave is removed 0.6 s after he pops back up.
            Fx.Burst(FxKind.Debris, spot + Vector3.up * 0.2f, GraveDiggerKit.Dirt, 10, 3f, 0.1f, 0.5f, 0.5f);
            Destroy(grave.gameObject);

            yield return WalkTo(Home, 2.2f);
            yield return FaceCamera();
            yield return Wait(1.2f);
        }
    }

    // --- MASCOT ---------------------------------------------------------------
    // Bounces the crowd in costume while the costume tears stage by stage,
    // the creature bursts out with cheering costume pieces and rats, then the
    // costume goes back on and gets patched up.

    private IEnumerator Mascot()
    {
        // Any of these points may be missing. Every use below checks for null, so a rig without
        // them skips that part of the routine.
        Transform head = rig.Point("CostumeHead");
        Transform creature = rig.Point("Creature");
        Transform clawsR = rig.Point("Claws");
        Transform clawsL = rig.Point("ClawsL");
        // Without CostumeWear, the tearing stages and the patching at the end are skipped, but the
        // rest of the routine still plays.
        CostumeWear wear = rig.GetComponent<CostumeWear>();

        while (true)
        {
            yield return Wait(0.5f);
            yield return TurnTo(Middle() + Vector3.up);

            // Two big cheers that bounce every dummy.
            for (int throws = 0; throws < 2; throws++)
            {
                anim.Throw(true, -170f, 0.1f);
                anim.Throw(false, -170f, 0.1f);
                Fx.Ring(Feet + Vector3.up * 0.15f, MascotKit.Fur, 2.4f, 20, 0.4f);
                Fx.Burst(FxKind.Debris, transform.position + Vector3.up * 0.8f,
                    new Color(1f, 0.85f, 0.2f), 6, 4f, 0.06f, 0.9f, 0.1f);
                Fx.Burst(FxKind.Debris, transform.position + Vector3.up * 0.8f,
                    new Color(1f, 0.3f, 0.3f), 6, 4f, 0.06f, 0.9f, 0.1f);
                foreach (MenuMob mob in mobs) mob.Hit(mob.Feet - Feet, 0.6f);
                Play(SfxId.Bonk, 0.5f, 0.9f);
                yield return Wait(0.7f);
            }

            // The costume tears in stages; the ear flies off at the last one.
            for (int tear = 1; wear != null && tear <= 3; tear++)
            {
                // Stages 1 to 3 are shown in order. FocusOf takes a zero-based index, so stage 1
                // asks for 0. The ear launches only at stage 3, and only if the costume has one.
                if (tear == 3 && wear.Ear != null) CostumeHeadPop.Launch(wear.Ear, transform.right);
                wear.Show(tear);
                Fx.Burst(FxKind.Debris, wear.FocusOf(tear - 1, transform.position + Vector3.up * 0.5f),
                    MascotKit.Stuffing, 10, 3.5f, 0.09f, 0.7f, 0.3f);
                Play(SfxId.Rip, 0.3f + 0.1f * tear, 1.5f - 0.1f * tear);
                yield return Wait(0.45f);
            }
            Say("Seams straining...", MascotKit.Fur);
            Fx.Burst(FxKind.Debris, transform.position + Vector3.up * 0.4f,
                MascotKit.Stuffing, 8, 3f, 0.08f, 0.6f, 0.1f);
            yield return Wait(0.7f);

            // The head pops off and the creature comes out.
            if (head != null)
            {
                // The head is hidden and handed to CostumeHeadPop with the forward direction, as
                // the ear was with the right.
                head.gameObject.SetActive(false);
                CostumeHeadPop.Launch(head, transform.forward);
            }
            if (creature != null) creature.gameObject.SetActive(true);
            if (clawsR != null) clawsR.gameObject.SetActive(true);
            if (clawsL != null) clawsL.gameObject.SetActive(true);
            Fx.Burst(FxKind.Debris, transform.position + Vector3.up * 0.5f,
                MascotKit.Stuffing, 26, 6f, 0.1f, 0.9f, 0.4f);
            Play(SfxId.Rip, 0.9f);
            Play(SfxId.Roar, 0.35f, 1.6f);
            Say("IT'S OUT!", MascotKit.Eye, 1.4f);

            // Three costume pieces land around him and cheer.
            var pieces = new List<Transform>();
            for (int p = 0; p < 3; p++)
            {
                Transform piece = Holder("Preview Costume Piece");
                SeamDecoy.BuildPiece(piece, (SeamDecoy.Piece)p);
                // Three pieces at 60°, 180° and 300°, 1.6 units from the actor's feet. Each gets a
                // Cheerlead that runs until it is destroyed.
                float a = (p * 120f + 60f) * Mathf.Deg2Rad;
                piece.position = Feet + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 1.6f;
                pieces.Add(piece);
                StartCoroutine(Cheerlead(piece));
            }
            // Four rats run at the dummies.
            for (int r = 0; r < 4; r++)
                StartCoroutine(RatRun(mobs[r % mobs.Count]));

            // Five punches spread across the dummies, the last one critical.
            for (int r = 0; r < 5; r++)
            {
                // Five punches shared out by r modulo the dummy count, alternating arms with the
                // right on even r. Only the fifth, r = 4, gets the true flag on its popup.
                MenuMob victim = mobs[r % mobs.Count];
                anim.Throw(r % 2 == 0, -120f, 0.1f);
                Fx.Burst(FxKind.Spark, Vector3.Lerp(transform.position, victim.Center, 0.6f),
                    MascotKit.Eye, 8, 6f, 0.15f, 0.2f, 0.3f);
                victim.Hit(victim.Center - transform.position, 1f);
                DamagePopups.SpawnDamage(victim.Center + Vector3.up * 0.5f, 18f, r == 4);
                Play(SfxId.Thwack, 0.4f, 0.6f);
                yield return Wait(0.3f);
            }

            yield return Wait(0.6f);
            foreach (Transform piece in pieces)
            {
                Fx.Burst(FxKind.Debris, piece.position + Vector3.up * 0.4f,
                    MascotKit.Stuffing, 14, 5f, 0.1f, 0.8f, 0.1f);
                Destroy(piece.gameObject);
            }
            Play(SfxId.Rip, 0.5f, 1.2f);
            yield return Wait(0.4f);
            if (creature != null) creature.gameObject.SetActive(false);
            if (clawsR != null) clawsR.gameObject.SetActive(false);
            if (clawsL != null) clawsL.gameObject.SetActive(false);

            // Back into the costume, still partly torn.
            if (head != null)
            {
                head.gameObject.SetActive(true);
            }
            // Back in costume at stage 2, so the torn look carries into the cartwheel.
            if (wear != null) wear.Show(2);
            Poof(transform.position + Vector3.up * 0.5f, MascotKit.Fur, 14);
            Play(SfxId.Squeak, 0.6f, 0.8f);
            Say("BACK IN COSTUME", MascotKit.Fur, 1.1f);
            yield return Wait(0.7f);

            // A cartwheel off to the side.
            Vector3 wheel = Home + new Vector3(2.4f, 0f, 0.6f);
            yield return TurnTo(wheel, 0.15f);
            anim.Tumble(0.45f, true, wheel - transform.position);
            Play(SfxId.Whoosh, 0.6f, 1.1f);
            yield return Zip(wheel, 0.45f, 0.2f);
            Say("GO TEAM!", MascotKit.Fur, 1.1f);
            yield return Wait(0.5f);

            // Back home, patching the costume one stage at a time.
            yield return WalkTo(Home, 2.4f);
            yield return FaceCamera();
            // The stage is read back from wear, 2 after the Show(2) above. Inside the loop wear
            // cannot be null, because stage is 0 whenever wear is null. Each step poofs at that
            // stage's focus and steps down one, with the squeak pitch 1.3 + 0.1·(4 − stage): 1.5
            // at stage 2 and 1.6 at stage 1.
            int stage = wear != null ? wear.Stage : 0;
            while (stage > 0)
            {
                yield return Wait(0.4f);
                Poof(wear.FocusOf(stage - 1, transform.position + Vector3.up * 0.5f),
                    Color.white, 6);
                wear.Show(stage - 1);
                Play(SfxId.Squeak, 0.3f, 1.3f + 0.1f * (3 - stage + 1));
                stage--;
            }
            if (wear != null) Say("GOOD AS NEW!", MascotKit.Fur);
            yield return Wait(1.2f);
        }
    }

    /// <summary>A happy decoy: hops on the spot and rocks around for as long as it lives.</summary>
    private IEnumerator Cheerlead(Transform piece)
    {
        // A random starting phase so the three pieces move out of step. Each hops |sin|·0.2 on its
        // spot, turns ±20° and rocks ±10° until it is destroyed.
        float phase = Random.value * 10f;
        Vector3 home = piece.position;
        while (piece != null)
        {
            phase += Time.deltaTime * 6f;
            piece.position = home + Vector3.up * Mathf.Abs(Mathf.Sin(phase)) * 0.2f;
            piece.rotation = Quaternion.Euler(0f, Mathf.Sin(phase * 0.5f) * 20f,
                Mathf.Sin(phase) * 10f);
            yield return null;
        }
    }

    /// <summary>One of the extra rats: appears, runs at a dummy and bites it three times.</summary>
    private IEnumerator RatRun(MenuMob d)
    {
        Transform rat = Holder("Preview Rat");
        CostumeRat.Build(rat);
        // Starts within 0.3 of the actor's feet and is then flattened to the floor.
        rat.position = Feet + Random.insideUnitSphere * 0.3f;
        rat.position = Ground(rat.position);
        // Flat is a unit vector, so the rat stops 0.4 units from the dummy, on the side it came
        // from.
        Vector3 to = d.Feet + Flat(rat.position - d.Feet) * 0.4f;
        rat.rotation = Quaternion.LookRotation(Flat(to - rat.position));
        Vector3 from = rat.position;
        for (float t = 0f; t < 0.5f; t += Time.deltaTime)
        {
            rat.position = Vector3.Lerp(from, to, t / 0.5f);
            yield return null;
        }
        // Three light bites 0.35 s apart, then a small puff and the rat is destroyed.
        for (int bite = 0; bite < 3; bite++)
        {
            d.Hit(d.Feet - rat.position, 0.25f);
            yield return Wait(0.35f);
        }
        Fx.Burst(FxKind.Puff, rat.position, new Color(0.5f, 0.5f, 0.5f), 3, 1f, 0.2f, 0.3f, 0.1f);
        Destroy(rat.gameObject);
    }
}
