/*
 * Builds a table of per-character dash forms and keeps four global multipliers that those forms
 * can set. Each Doctrine groups three DoctrineForm entries for one character: A, B and Hybrid. A
 * form carries up to two stat multipliers and, optionally, an End callback or a Trail callback
 * that receives a DoctrineHost to act through. Of(string) finds a character's Doctrine in All, and
 * Of(int) picks one of its forms. Apply writes one clamped multiplier into the matching static
 * field, and ResetPack, which Unity also calls on load, sets all four fields back to 1.
 */
using System;
using UnityEngine;

namespace BrateNo
{
    // A character's second dash form: what it does differently from the plain dash.
    public class DoctrineForm
    {
        public string Id;              // "ropeboy.a" | "ropeboy.b" | "ropeboy.h"
        public string Name;            // in-game name
        public string Flag;            // plain text description
        /// <summary>
        /// Every StatA or StatB value that F receives in the table lies between 0.8 and 1.25, which
        /// is inside the range Apply clamps to.
        /// </summary>
        public FormStat StatA;         // the first stat the form scales ...
        public float A = 1f;           // ... and by how much
        /// <summary>
        /// Non-hybrid forms in the table always name a real second stat here. H passes
        /// FormStat.None for both StatA and StatB, with multipliers of 1.
        /// </summary>
        public FormStat StatB = FormStat.None;   // the second stat, where it has one
        public float B = 1f;

        /// <summary>
        /// This may be null. The table's lambdas read the second argument as where the dash started
        /// and the third as where it ended. For example, major.h lays its mine at s and major.b
        /// lays its mine at e.
        /// </summary>
        public Action<DoctrineHost, Vector3, Vector3> End;      // the landing beat
        /// <summary>
        /// This is set only on janitor.a, janitor.b, exterminator.h, beekeeper.h and
        /// photographer.a, and none of those also sets End. Some forms, such as ropeboy.b and
        /// drunkunc.h, leave both callbacks null, so callers must check for null before invoking
        /// either one.
        /// </summary>
        public Action<DoctrineHost, Vector3> Trail;             // every trail spot
    }

    /// <summary>
    /// Bundles the three alternative forms for a single character, keyed by the Character string
    /// that Doctrines.Of matches on.
    /// </summary>
    public class Doctrine
    {
        public string Character;       // "ropeboy"
        public DoctrineForm A;
        public DoctrineForm B;
        public DoctrineForm Hybrid;
        /// <summary>
        /// Only 0 and 1 select A and B. Any other value falls through to Hybrid: a pick of 2, 7 or
        /// -1 all return Hybrid.
        /// </summary>
        public DoctrineForm Of(int pick)   // 0 = A, 1 = B, 2 = Hybrid
        { return pick == 0 ? A : pick == 1 ? B : Hybrid; }
    }

    public static class Doctrines
    {
        public const int Threshold = 2;        // level-ups in one form before the other locks
        public const string SignaturePath = "Signature Build";
        public const float TrailSpacing = 1.4f;
        public const float EndWait = 0.9f;
        public const float BurstPush = 9f;
        /// <summary>
        /// drunkunc.b, repoman.a and crossingguard.b pass this as the buff duration. gravedigger.h
        /// passes its own 2 seconds instead.
        /// </summary>
        public const float BuffSeconds = 3f;

        const FormStat Dmg = FormStat.SigDamage, Cd = FormStat.SigCooldown,
                       Area = FormStat.SigArea, Abl = FormStat.AbilityCooldown;

        /// <summary>
        /// Each field holds the last value Apply stored for its stat. It is a plain assignment, not
        /// a running product, so a second Apply to the same stat replaces the first. For example,
        /// Apply(SigDamage, 1.1) followed by Apply(SigDamage, 0.9) leaves SignatureDamage at 0.9.
        /// </summary>
        public static float SignatureDamage = 1f, SignatureCooldown = 1f, SignatureArea = 1f, AbilityCooldown = 1f;

        /// <summary>
        /// Unity runs this at SubsystemRegistration, before the first scene loads. Static fields
        /// survive between editor play sessions when domain reload is off, so without this reset,
        /// multipliers from a previous run would carry over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => ResetPack();

        public static void ResetPack()
        {
            const float Baseline = 1f;
            // The chained assignment sets all four multipliers to the same baseline in one
            // statement.
            AbilityCooldown = SignatureArea = SignatureCooldown = SignatureDamage = Baseline;
        }
        public static void Apply(FormStat stat, float k)
        {
            // Out-of-range factors are pinned to the nearest limit rather than rejected. For
            // example, 1.4 is stored as 1.25, and 0.5 is stored as 0.75.
            k = Mathf.Clamp(k, 0.75f, 1.25f);
            // FormStat.None, and any other value without a case, matches nothing, so the clamped k
            // is discarded and no field changes. This is why a Hybrid's stats have no effect when
            // passed here.
            switch (stat)
            {
                case FormStat.SigDamage:   SignatureDamage = k; break;
                case FormStat.SigCooldown: SignatureCooldown = k; break;
                case FormStat.SigArea:     SignatureArea = k; break;
                case FormStat.AbilityCooldown: AbilityCooldown = k; break;
            }
        }

        /// <summary>
        /// Scans All in order and returns the first entry whose Character equals the argument
        /// exactly, compared as an ordinal, case-sensitive string. An unknown name or a null
        /// argument returns null, so callers must handle a missing Doctrine.
        /// </summary>
        public static Doctrine Of(string character)
        {
            foreach (var c in All) if (c.Character == character) return c;
            return null;
        }
        /// <summary>
        /// Helper that fills every field of a form in one expression. The end and trail parameters
        /// default to null, so entries that omit them get no callback.
        /// </summary>
        static DoctrineForm F(string id, string name, string flag,
                              FormStat sa, float a, FormStat sb, float b,
                              Action<DoctrineHost, Vector3, Vector3> end = null, Action<DoctrineHost, Vector3> trail = null)
            => new DoctrineForm { Id = id, Name = name, Flag = flag, StatA = sa, A = a, StatB = sb, B = b, End = end, Trail = trail };
        // A Hybrid scales no stat.
        static DoctrineForm H(string id, string name, string flag,
                              Action<DoctrineHost, Vector3, Vector3> end = null, Action<DoctrineHost, Vector3> trail = null)
            => F(id, name, flag, FormStat.None, 1f, FormStat.None, 1f, end, trail);

        /// <summary>
        /// The four trail actions are shared instances: each form that names one reuses the same
        /// delegate for every trail spot it fires. SlowTrail spawns a Steam zone with
        /// StatusKind.Burning and 0 as its final argument.
        /// </summary>
        static readonly Action<DoctrineHost, Vector3> SlowTrail =
            (h, p) => StatusZone.Spawn(StatusZone.Kind.Steam, p, 1.4f, 2.5f, StatusKind.Burning, 0f);
        /// <summary>
        /// Of the four trails, only this one passes a value derived from the host, h.Power(8f, 2f),
        /// as the zone's final argument. The other zone trails pass 0.
        /// </summary>
        static readonly Action<DoctrineHost, Vector3> LiveTrail =
            (h, p) => StatusZone.Spawn(StatusZone.Kind.Bloom, p, 1.4f, 3f, StatusKind.Charged, h.Power(8f, 2f));
        static readonly Action<DoctrineHost, Vector3> SlimeTrail =
            (h, p) => StatusZone.Spawn(StatusZone.Kind.Bloom, p, 1.4f, 4f, StatusKind.Slimed, 0f);
        /// <summary>
        /// Both janitor.a and photographer.a use this trail. Unlike the table's End lambdas, it
        /// passes a sixth argument, -1f, to Burst.
        /// </summary>
        static readonly Action<DoctrineHost, Vector3> HitTrail =
            (h, p) => h.Burst(p, 1.5f, 0.5f, Element.None, 2f, -1f);

        /// <summary>
        /// Entries are looked up by Character, and each form's Id begins with that name. The
        /// trashwizard, lunchlady, clown and mascot lambdas test h.Kit with a type pattern, so on a
        /// host with a different kit they do nothing. Drops are offset by Vector3.down * 0.9. Lunch
        /// lady's second dish lands at Lerp(s, e, 0.5), halfway along the dash. The clown's three
        /// mines sit 1.2 units from e at 0°, 120° and 240° about Y; for example, i = 1 gives
        /// roughly (1.04, 0, -0.6) from e. The photographer's forms aim along e - s, or s - e for
        /// the behind-you shot.
        /// </summary>
        public static readonly Doctrine[] All = new[]
        {
            new Doctrine { Character = "ropeboy",
                A = F("ropeboy.a", "Wrecking Chain", "Pendulum: the grapple ends in a slam",
                    FormStat.SigArea,  1.25f, FormStat.SigCooldown, 1.2f,
                    (h, s, e) => h.Burst(e, 3.2f, 1.2f, Element.None, 12f)),
                B = F("ropeboy.b", "Web", "Tripwire Run: your path leaves a line that trips enemies",
                    FormStat.SigDamage, 0.85f, FormStat.SigCooldown, 0.85f),
                Hybrid = H("ropeboy.h", "Lasso", "Reel & Release: the grapple drags the crowd with you",
                    (h, s, e) => h.Pull(e, 4.5f))},
            new Doctrine { Character = "drunkunc",
                A = F("drunkunc.a", "Cooler Barrage", "Stumble Bomb: a booze puddle at the start and end of the roll",
                    FormStat.SigArea,  1.25f, FormStat.SigCooldown, 1.15f),
                B = F("drunkunc.b", "Wild Card", "Double or Nothing: a roll makes the next few seconds crit",
                    FormStat.SigDamage, 1.15f, FormStat.SigCooldown, 1.1f,
                    (h, s, e) => h.Buff(StatType.CritChance, 0.5f, BuffSeconds)),
                Hybrid = H("drunkunc.h", "Bar Tab", "Last Call Roll: bottles drop out of the cooler as you roll")},
            new Doctrine { Character = "major",
                A = F("major.a", "Rotary Cannon", "Heat-Sink Dash: dumps heat into a cooling cloud that slows",
                    FormStat.SigDamage, 0.9f, FormStat.AbilityCooldown, 0.85f,
                    (h, s, e) => StatusZone.Spawn(StatusZone.Kind.Steam, e, 3.5f, 3f, StatusKind.Burning, 0f)),
                B = F("major.b", "Grenade Launchers", "Shoulder Charge: ends with a delayed detonation",
                    FormStat.SigDamage, 1.1f, FormStat.AbilityCooldown, 1.1f,
                    (h, s, e) => h.Mine(e, 3.5f, 1.4f, 0.8f)),
                Hybrid = H("major.h", "Burst Marksman", "Calling Card: the charge leaves a delayed mine where it started",
                    (h, s, e) => h.Mine(s, 3f, 1.2f, 1.2f))},
            new Doctrine { Character = "trashwizard",
                A = F("trashwizard.a", "Conjure Heap", "Bag Swap: the teleport leaves scrap where you were",
                    FormStat.SigDamage, 0.85f, FormStat.SigCooldown, 0.9f,
                    (h, s, e) => { if (h.Kit is TrashWizardKit tw) { tw.DropScrap(s + Vector3.down * 0.9f); tw.DropScrap(s + new Vector3(0.8f,-0.9f,0f)); } }),
                B = F("trashwizard.b", "Poltergeist", "Disposal Blast: the teleport leaves a detonation",
                    FormStat.SigCooldown, 0.85f, FormStat.SigDamage, 0.9f,
                    (h, s, e) => h.Burst(s, 3.5f, 1f, Element.None, 10f)),
                Hybrid = H("trashwizard.h", "Junk Familiar", "Pocket Dimension: the teleport vacuums scrap",
                    (h, s, e) => h.VacuumScrap(e, 8f))},
            new Doctrine { Character = "lunchlady",
                A = F("lunchlady.a", "Boiling Cauldron", "Steam Train: the tray vents a steam cone at the end",
                    FormStat.SigArea,  1.25f, FormStat.SigCooldown, 1.2f,
                    (h, s, e) => StatusZone.Spawn(StatusZone.Kind.Steam, e, 3.5f, 3f, StatusKind.Burning, 0f)),
                B = F("lunchlady.b", "Meatball Volley", "Buffet Line: the tray leaves meatballs behind",
                    FormStat.SigDamage, 0.9f, FormStat.SigCooldown, 0.85f,
                    (h, s, e) => { if (h.Kit is LunchLadyKit ll) { ll.DropFood(e + Vector3.down * 0.9f); ll.DropFood(Vector3.Lerp(s, e, 0.5f) + Vector3.down * 0.9f); } }),
                Hybrid = H("lunchlady.h", "Stew Surge", "Dish Up: the tray skims a plate ahead that shatters on the first enemy",
                    (h, s, e) => { var plate = h.Skim(e, e - s, 6f); h.Burst(plate, 2.5f, 1f, Element.None, 10f); Sfx.Play(SfxId.Clang, 0.3f, 1.6f, 0.06f); })},
            new Doctrine { Character = "janitor",
                A = F("janitor.a", "Floor Stripper", "Acid Slide: the slide trail eats enemies",
                    FormStat.SigDamage, 1.15f, FormStat.SigCooldown, 1.1f,
                    null, HitTrail),
                B = F("janitor.b", "Floor Buffer", "Zamboni Rush: the slide lays a live trail that charges whatever crosses it",
                    FormStat.SigDamage, 0.9f, FormStat.SigCooldown, 0.9f,
                    null, LiveTrail),
                Hybrid = H("janitor.h", "Wet Cleaner", "Hose Down: the slide throws a water wave",
                    (h, s, e) => { h.Burst(e, 4f, 0.5f, Element.None, 12f); h.Zone(e, StatusKind.Wet, 4f, 3f); })},
            new Doctrine { Character = "repoman",
                A = F("repoman.a", "Armory Hook", "Overdrive Tow: a short all-out burst after the tow",
                    FormStat.SigDamage, 1.15f, FormStat.SigCooldown, 1.1f,
                    (h, s, e) => { h.Buff(StatType.Damage, 0.2f, BuffSeconds); h.Buff(StatType.MoveSpeed, 0.2f, BuffSeconds); }),
                B = F("repoman.b", "Spectral Collector", "Chain Gang: the tow marks everyone around where it ends",
                    FormStat.SigCooldown, 0.9f, FormStat.AbilityCooldown, 1.1f,
                    (h, s, e) => h.Mark(e, 3.5f, 4f)),
                Hybrid = H("repoman.h", "Closing Costs", "Pawn Run: the tow collects loose XP",
                    (h, s, e) => h.CollectXp(e, 12f))},
            new Doctrine { Character = "insomniac",
                A = F("insomniac.a", "Dream Parade", "Sleepwalker's Swap: a follower lashes out where you were",
                    FormStat.SigDamage, 0.9f, FormStat.SigCooldown, 0.9f,
                    (h, s, e) => h.Burst(s, 3f, 1f, Element.None, 8f)),
                B = F("insomniac.b", "Colossus", "Night Pounce: the nightmare leaps on where you were",
                    FormStat.SigArea,  1.25f, FormStat.SigCooldown, 1.15f,
                    (h, s, e) => h.Burst(s, 4f, 1.5f, Element.None, 12f)),
                Hybrid = H("insomniac.h", "Lucid Dreaming", "Wake Up Call: the rewind leaves a bomb",
                    (h, s, e) => h.Mine(s, 3f, 1.2f, 1f))},
            new Doctrine { Character = "exterminator",
                A = F("exterminator.a", "Flamethrower", "Backdraft Hop: landing lights the gas around you",
                    FormStat.SigDamage, 1.1f, FormStat.SigCooldown, 1.1f,
                    (h, s, e) => h.LightGas(e, 6f)),
                B = F("exterminator.b", "Hive Sprayer", "Brood Drop: bugs leap off you as you land and half-infest the three nearest enemies",
                    FormStat.SigCooldown, 0.9f, FormStat.SigDamage, 0.9f,
                    (h, s, e) => h.Brood(e, 3, 6f, 0.5f)),
                Hybrid = H("exterminator.h", "Fogger", "Hazmat Leap: the leap trails a fog that slows and blinds",
                    null, SlowTrail)},
            new Doctrine { Character = "clown",
                A = F("clown.a", "Balloon Bunker", "Parade Float: the float ends dropping a cluster",
                    FormStat.SigCooldown, 1.1f, FormStat.AbilityCooldown, 0.9f,
                    (h, s, e) => { if (h.Kit is BirthdayClownKit c) for (int i = 0; i < 3; i++) c.DropMine(e + Quaternion.Euler(0f, i * 120f, 0f) * Vector3.forward * 1.2f); }),
                B = F("clown.b", "Balloon Zoo", "Circus Train: a balloon animal follows you down",
                    FormStat.SigDamage, 0.9f, FormStat.AbilityCooldown, 0.9f,
                    (h, s, e) => { if (h.Kit is BirthdayClownKit c) BalloonAnimal.Spawn(c, e + Vector3.down * 0.9f, BirthdayClownKit.Magenta); }),
                Hybrid = H("clown.h", "Piñata", "Party Starter: timed pops where the float starts and ends",
                    (h, s, e) => { h.Mine(s, 2.5f, 0.8f, 1f); h.Mine(e, 2.5f, 0.8f, 1.5f); })},
            new Doctrine { Character = "fisherman",
                A = F("fisherman.a", "Eel Line", "Storm Flop: the splash electrifies the area",
                    FormStat.SigDamage, 1.1f, FormStat.SigArea,  0.9f,
                    (h, s, e) => h.Burst(e, 4f, 0.8f, Element.Shock, 6f)),
                B = F("fisherman.b", "Chum Line", "Whale Drop: a giant splash",
                    FormStat.SigArea,  1.2f, FormStat.SigDamage, 0.9f,
                    (h, s, e) => { h.Burst(e, 5f, 0.9f, Element.None, 14f); h.Zone(e, StatusKind.Wet, 4f, 3f); }),
                Hybrid = H("fisherman.h", "Trawl Net", "Cannonball: the landing throws a net that slows everything around you",
                    (h, s, e) => { h.Slow(e, 4f, 0.4f, 2f); h.Zone(e, StatusKind.Wet, 3f, 3f); })},
            new Doctrine { Character = "crossingguard",
                A = F("crossingguard.a", "Time Stop", "Frozen Lane: everyone near the far end of the crosswalk stops",
                    FormStat.SigArea,  1.2f, FormStat.SigDamage, 0.9f,
                    (h, s, e) => h.Halt(e, 4f, 1.5f)),
                B = F("crossingguard.b", "Fast Lane", "Highway: the crossing speeds you up",
                    FormStat.SigDamage, 0.9f, FormStat.AbilityCooldown, 0.9f,
                    (h, s, e) => h.Buff(StatType.MoveSpeed, 0.25f, BuffSeconds)),
                Hybrid = H("crossingguard.h", "Four-Way Stop", "Zebra Crossing: the stripes pulse at both ends",
                    (h, s, e) => { h.Burst(s, 3f, 0.6f, Element.None, 6f); h.Burst(e, 3f, 0.6f, Element.None, 6f); })},
            new Doctrine { Character = "beekeeper",
                A = F("beekeeper.a", "Guardian Swarm", "Guard Bees: for 4 s after the dash, a bee takes the next hit for you",
                    FormStat.SigArea,  0.85f, FormStat.SigDamage, 1.1f,
                    (h, s, e) => h.Guard(4f)),
                B = F("beekeeper.b", "Hornet Cloud", "Hornet's Mark: the toughest enemy near where the dash ends takes +30% damage for 5 s",
                    FormStat.SigDamage, 1.1f, FormStat.AbilityCooldown, 1.15f,
                    (h, s, e) => h.ExposeToughest(e, 6f, 0.3f, 5f)),
                Hybrid = H("beekeeper.h", "Hive Mind", "Honey Dash: the dash drips sticky honey",
                    null, SlimeTrail)},
            new Doctrine { Character = "photographer",
                A = F("photographer.a", "Paparazzi Barrage", "Burst Mode: the dash flashes all the way",
                    FormStat.SigCooldown, 0.8f, FormStat.SigDamage, 0.85f,
                    null, HitTrail),
                B = F("photographer.b", "Portrait Studio", "Photo Op: the dash ends with a photo",
                    FormStat.SigDamage, 1.15f, FormStat.SigCooldown, 1.1f,
                    (h, s, e) => h.Photo(e, e - s)),
                Hybrid = H("photographer.h", "Panorama", "Candid: the dash flashes behind you",
                    (h, s, e) => h.Photo(s, s - e))},
            new Doctrine { Character = "gravedigger",
                A = F("gravedigger.a", "Sinkhole", "Quake: the tunnel ends in a sinkhole",
                    FormStat.SigArea,  1.25f, FormStat.SigCooldown, 1.15f,
                    (h, s, e) => { h.Pull(e, 5f); h.Halt(e, 3f, 0.5f); }),
                B = F("gravedigger.b", "Necropolis", "Bone Salute: surfacing, every grave nearby lobs a bone at its nearest enemy",
                    FormStat.SigDamage, 0.9f, FormStat.AbilityCooldown, 0.85f,
                    (h, s, e) => h.BoneSalute(e, 8f)),
                Hybrid = H("gravedigger.h", "Mass Grave", "Gravedigger's Sprint: you come out running",
                    (h, s, e) => h.Buff(StatType.MoveSpeed, 0.2f, 2f))},
            new Doctrine { Character = "mascot",
                A = F("mascot.a", "Float Mode", "Parade Roll: no cartwheel cooldown while the creature is out",
                    FormStat.SigArea,  1.25f, FormStat.SigCooldown, 1.15f,
                    (h, s, e) => { if (h.Kit is MascotKit m && m.Feral) m.RefundAbility(); }),
                B = F("mascot.b", "Swarm Form", "Rat Run: the cartwheel drops rats",
                    FormStat.SigDamage, 0.9f, FormStat.SigCooldown, 0.9f,
                    (h, s, e) => { if (h.Kit is MascotKit m) { CostumeRat.Spawn(m, e + Vector3.down * 0.9f); CostumeRat.Spawn(m, s + Vector3.down * 0.9f); } }),
                Hybrid = H("mascot.h", "Half-Time Show", "Mascot Mash: the cartwheel ends in a slam",
                    (h, s, e) => h.Burst(e, 3f, 0.8f, Element.None, 10f))},
        };
    }
}
