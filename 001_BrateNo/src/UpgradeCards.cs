/*
 * Builds and paints upgrade-choice cards with Unity's immediate-mode GUI. Each UpgradeOption is
 * resolved once, through Build and WeaponCard, into a cached CardLook that fixes the card's kind,
 * title, subtitle, chip, body text, tint, level and evolve stage from the option's key and the
 * current player's kit and weapons. FrameColor, Label, RevealWord, Measure and Draw all read that
 * cached look. Layout takes two passes: Measure grows shared title and body heights across cards
 * and Height sums them, so Draw lays out ribbon, title, subtitle, art, chip, body and key at the
 * same offsets on every card. When ComicCards.On is set, Measure, Height and Draw hand the whole
 * job to ComicCards.
 */
using System.Runtime.CompilerServices;
using VelraLia.Net;
using UnityEngine;

namespace BrateNo
{
    /// <summary>The upgrade drawer: every card nameable at a glance. Each
    /// card resolves to a design: a title that always fits, one badge that
    /// says what the card IS, art for its kind and a tint of its own.
    /// Rarity stays as the frame's colour.</summary>
    public static class UpgradeCards
    {
        // ---------- layout ----------
        public const float TitleY = 46f;
        /// <summary>
        /// Height of the subtitle row under the title; FusionArt also uses it as the base size of
        /// each orbiting weapon, so changing it resizes those too.
        /// </summary>
        public const float SubH = 26f;
        /// <summary>
        /// Height of the art panel; Height() adds it to every card, and the art painters scale
        /// their shapes from the panel rect it produces.
        /// </summary>
        public const float ArtH = 124f;
        /// <summary>
        /// Gap between the art and the body text. It also serves as a 10-pixel inset for the title
        /// and subtitle, the ray speed in HeroArt and the flame apex offset in FusionArt, so
        /// changing it moves all of those.
        /// </summary>
        public const float ArtGap = 10f;
        /// <summary>
        /// Bottom space below the body; the "[n]" key is drawn 40 pixels above the card's bottom
        /// edge and 30 high, which fits inside these 46.
        /// </summary>
        public const float Footer = 46f;

        // Minimum title and body heights; comic cards size to their content.
        public static float MinTitle => ComicCards.On ? 0f : 60f;
        /// <summary>
        /// Outside comic mode a title is at least 60 high and a body at least 80, so short cards
        /// still line up with their neighbours.
        /// </summary>
        public static float MinBody => ComicCards.On ? 0f : 80f;

        /// <summary>True when comic cards draw their own key.</summary>
        public static bool DrawsKey => ComicCards.On;

        /// <summary>
        /// Shared GUI styles, created together by EnsureStyles. Several painters change
        /// big.fontSize (and Draw changes sub.fontSize) before each use, so any new user of these
        /// styles must set its own size first rather than rely on what the last caller left.
        /// </summary>
        private static GUIStyle body, sub, chip, big, tiny;

        /// <summary>
        /// Runs before the first scene loads, so a fresh play session with domain reload disabled
        /// does not keep styles from the last run. Clearing body alone is enough, because
        /// EnsureStyles tests only body before rebuilding all five styles.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { body = null; }

        /// <summary>
        /// Builds every style on first need; GUIStyle copies of UIKit styles can only be made once
        /// GUI skins are available, which is why this is deferred rather than done in a static
        /// initializer.
        /// </summary>
        private static void EnsureStyles()
        {
            // body acts as the flag for the whole set: once it exists the other four were built in
            // the same call.
            if (body != null) return;
            body = new GUIStyle(UIKit.Center) { fontSize = 19, richText = true, wordWrap = true };
            sub = new GUIStyle(UIKit.Center) { fontSize = 15, fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Overflow };
            chip = new GUIStyle(UIKit.Center) { fontSize = 13, fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Overflow };
            big = new GUIStyle(UIKit.Huge) { fontSize = 64, wordWrap = false, clipping = TextClipping.Overflow };
            tiny = new GUIStyle(UIKit.Center) { fontSize = 16, fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Overflow };
        }

        /// <summary>The body text style, built on first use — the same object
        /// Draw() uses.</summary>
        public static GUIStyle Body { get { EnsureStyles(); return body; } }

        /// <summary>
        /// One CardLook per UpgradeOption object, created on the first Look call and released when
        /// the option is garbage-collected. Because a look is computed from the player's kit and
        /// weapons at that first call, it is not refreshed if those change while the same option
        /// object is still shown.
        /// </summary>
        private static readonly ConditionalWeakTable<UpgradeOption, CardLook> looks = new ConditionalWeakTable<UpgradeOption, CardLook>();

        public static CardLook Look(UpgradeOption o)
        {
            // GetValue calls Build only when the option has no entry yet; later calls return the
            // same CardLook instance.
            return looks.GetValue(o, Build);
        }

        /// <summary>Border + ribbon colour: a hand-written LabelColor wins
        /// (Transformations, milestones), else the rarity colour by tier.
        /// A type that evolved a HEAVIER fusion escalates the whole card the
        /// same way Label() names it.</summary>
        public static Color FrameColor(UpgradeOption o)
        {
            // An explicit LabelColor bypasses both the rarity table and any evolve escalation.
            if (o.LabelColor.HasValue) return o.LabelColor.Value;
            // The card takes whichever is higher, its rarity or the fusion stage it evolves to,
            // clamped to the four entries 0..3 of RarityColors. Example: a rarity of 1 with Evolve
            // 2 gives tier 2; Evolve 3 on a rarity-0 card gives tier 3.
            int tier = Mathf.Clamp(Mathf.Max((int)o.Rarity, Look(o).Evolve), 0, 3);
            return UpgradeSystem.RarityColors[tier];
        }

        public static string Label(UpgradeOption o)
        {
            // A hand-written label always wins, matching FrameColor's LabelColor rule.
            if (o.Label != null) return o.Label;
            // Reading the cached look here keeps the ribbon text consistent with FrameColor, which
            // escalates on the same Evolve value.
            CardLook look = Look(o);
            // An evolution that outranks the card's own rarity isn't "RARE" —
            // the ribbon says what the card just became.
            if (look.Evolve > 0 && look.Evolve > (int)o.Rarity) return "EVOLUTION";
            // Otherwise the enum name of the rarity is shown upper-cased as the ribbon text.
            return o.Rarity.ToString().ToUpperInvariant();
        }

        /// <summary>The pick's payoff beat: which word pops over a card that
        /// makes this a MOMENT. Evolutions, breakpoints and completions earn
        /// the word; a plain upgrade returns null and just gets its colour.</summary>
        public static string RevealWord(UpgradeOption o, int flair)
        {
            // Below flair 2 no card gets a word, whatever it does. At flair 2 or more every path
            // below returns a word, so null means only "flair too low".
            if (flair < 2) return null;
            CardLook look = Look(o);
            // An evolution counts once its stage reaches the flair level. Example: flair 2 with
            // Evolve 2 gives "EVOLVES!", with Evolve 3 gives "FUSION III!"; flair 3 with Evolve 2
            // falls through to the checks below.
            if (look.Evolve >= flair) return look.Evolve < 3 ? "EVOLVES!" : "FUSION III!";
            // Ability breakpoints take priority over rarity words: breakpoint 2 reads "MASTERED!",
            // breakpoint 1 "AWAKENED!".
            if (look.Kind == CardKind.Ability && o.Breakpoint > 0) return o.Breakpoint == 2 ? "MASTERED!" : "AWAKENED!";
            // At flair 3 and above the checks go build completion, then transformation, then
            // breakpoint, in that order.
            if (flair >= 3)
            {
                if (o.Completes != null) return "COMPLETES A BUILD!";
                if (o.Transformation) return "TRANSFORMATION!";
                return o.Breakpoint == 2 ? "ASCENDED!" : "LEGENDARY!";
            }
            // Flair exactly 2 with no evolution and no ability breakpoint: breakpoint 1 still
            // earns "AWAKENED!", anything else "EPIC!".
            return o.Breakpoint == 1 ? "AWAKENED!" : "EPIC!";
        }

        /// <summary>Warms the sigil emblems with their stat colours.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void WarmSigils() { SigilEmblems.Warm(StatColor); }

        // ---------- design resolution ----------
        private static CardLook Build(UpgradeOption o)
        {
            // Defaults used when no key prefix matches or a branch throws: kind Other, the
            // option's own title and description, and the unescalated frame colour as tint.
            CardLook look = new CardLook { Kind = CardKind.Other, Title = o.Title, Body = o.Description, Tint = FrameColorRaw(o), Element = Element.None };
            // The look depends on the player at build time; with no player or no kit, def stays
            // null and every branch below falls back to generic wording.
            Player player = Player.Instance;
            CharacterDefinition def = player != null && player.Kit != null ? player.Kit.Definition : null;
            look.Hero = def;
            // A null key becomes empty so the prefix tests below run without null checks and
            // simply match nothing.
            string key = o.Key != null ? o.Key : "";
            // Any exception while resolving the design is logged and the partly filled look is
            // still returned, so a bad key or missing catalogue entry degrades to a plainer card
            // instead of breaking the drawer.
            try
            {
                // Both "new:" and "level:" keys name a weapon type; WeaponCard works out whether
                // it is a signature, a new fusion or a fusion level-up.
                if (key.StartsWith("new:") || key.StartsWith("level:")) WeaponCard(o, look, key, player, def);
                else if (key.StartsWith("sigil:"))
                {
                    look.Kind = CardKind.Sigil;
                    // The chip reflects the sigil's breakpoint: 2 reads ASCENDS, 1 AWAKENS,
                    // anything else plain SIGIL.
                    look.Chip = o.Breakpoint == 2 ? "SIGIL  ·  ASCENDS" : o.Breakpoint == 1 ? "SIGIL  ·  AWAKENS" : "SIGIL";
                    // "sigil:" is six characters, so the rest of the key is parsed as a StatType
                    // name, e.g. "sigil:Armor" gives StatType.Armor. When parsing fails the stat
                    // stays at its default value and the card still builds.
                    System.Enum.TryParse(key.Substring(6), out look.Stat);
                    look.Sub = "BRANDED INTO " + (def != null ? def.Name.ToUpperInvariant() : "YOU");
                    // Sigils take their tint from the stat group colour rather than the rarity, so
                    // the same stat always reads in the same colour.
                    look.Tint = StatColor(look.Stat);
                    // Strong sigils get extra rays in SigilArt and a starburst in ComicSigil.
                    look.Strong = o.Breakpoint > 0;
                }
                else if (key.StartsWith("perk:"))
                {
                    look.Kind = CardKind.Perk;
                    // Transformation perks get their own chip and count as Strong, which adds the
                    // gold glow in HeroArt.
                    look.Chip = o.Transformation ? "TRANSFORMATION" : "PERK";
                    // Without a character definition the subtitle is empty, and Draw skips an
                    // empty subtitle; the mechanic name is appended only when the definition has
                    // one.
                    look.Sub = def != null ? def.Name.ToUpperInvariant() + (def.MechanicName != null ? "  ·  " + def.MechanicName.ToUpperInvariant() : "") : "";
                    look.Tint = def != null ? def.Accent : look.Tint;
                    look.Strong = o.Transformation;
                }
                else if (key.StartsWith("ability:"))
                {
                    // The kit's current ability level plus one is the level this card would reach;
                    // with no kit the card assumes level 2.
                    CharacterKit kit = player != null ? player.Kit : null;
                    look.Kind = CardKind.Ability;
                    look.Level = kit != null ? kit.AbilityLevel + 1 : 2;
                    // Breakpoint cards name their milestone instead of showing the level; others
                    // show it, e.g. ability level 3 gives "ABILITY  ·  LV 4".
                    look.Chip = o.Breakpoint == 2 ? "ABILITY  ·  MASTERED" : o.Breakpoint == 1 ? "ABILITY  ·  AWAKENS" : "ABILITY  ·  LV " + look.Level;
                    look.Sub = def != null ? def.Name.ToUpperInvariant() + "'S MOVE" : "MOVEMENT ABILITY";
                    look.Tint = def != null ? def.Accent : look.Tint;
                    look.Strong = o.Breakpoint > 0;
                }
                else if (key.StartsWith("bonus:"))
                {
                    // Bonus cards carry the rest of the key as BonusKey, which both Picture and
                    // BonusArt switch on.
                    look.Kind = CardKind.Bonus;
                    look.Chip = "BONUS";
                    // "bonus:" is six characters, so "bonus:heal" yields "heal".
                    look.BonusKey = key.Substring(6);
                    look.Sub = "EVERY PICK IS TAKEN: A LITTLE EXTRA";
                    // cash and chest share a gold tint, heal a red one; any other bonus keeps the
                    // option's raw frame colour.
                    look.Tint = look.BonusKey == "cash" || look.BonusKey == "chest" ? new Color(1f, 0.82f, 0.3f)
                        : look.BonusKey == "heal" ? new Color(1f, 0.4f, 0.45f) : FrameColorRaw(o);
                }
                else if (o.Label != null && o.Label.Contains("TORCH"))
                {
                    // Torch boons are recognised by their label text rather than by key, so this
                    // branch is reached only when no key prefix above matched.
                    look.Kind = CardKind.Boon;
                    look.Chip = "TORCH BOON";
                    look.Sub = "BURNS FOR THE REST OF THE RUN";
                    // Only a boon with a stat gets a stat and a TorchBoonArt tint; without one the
                    // card keeps the frame tint and BoonArt paints the simple flame.
                    if (o.Boon.HasValue) { StatType s = o.Boon.Value; look.Stat = s; look.Tint = TorchBoonArt.Tint(s); }
                }
            }
            catch (System.Exception e) { Debug.LogException(e); }
            // Every path that left the chip unset, including an unknown key or an exception, ends
            // with the generic chip.
            if (look.Chip == null) look.Chip = "UPGRADE";
            return look;
        }

        /// <summary>
        /// Rarity colour without evolve escalation. Build must use this instead of FrameColor,
        /// because FrameColor calls Look(o), which would ask the table to build the same option
        /// again from inside its own factory.
        /// </summary>
        private static Color FrameColorRaw(UpgradeOption o)
        {
            // The raw rarity value indexes RarityColors directly, without the clamp FrameColor
            // applies.
            return o.LabelColor.HasValue ? o.LabelColor.Value : UpgradeSystem.RarityColors[(int)o.Rarity];
        }

        private static void WeaponCard(UpgradeOption o, CardLook look, string key, Player player, CharacterDefinition def)
        {
            // "new:" keys are four characters and "level:" keys six, so the substring below leaves
            // the weapon type's name, e.g. "level:Orb" gives "Orb".
            bool fresh = key.StartsWith("new:");
            string name = key.Substring(fresh ? 4 : 6);
            WeaponCatalog.Entry entry = null;
            // Scans the whole catalogue without breaking, so if two entries share a type name the
            // last one wins.
            foreach (WeaponCatalog.Entry e in WeaponCatalog.All) if (e.Type.Name == name) entry = e;
            // An unknown weapon name leaves the look as Build's defaults, which become a plain
            // "UPGRADE" card.
            if (entry == null) return;
            System.Type type = entry.Type;
            WeaponInventory inv = player != null ? player.Weapons : null;
            Weapon owned = inv != null ? inv.Get(type) : null;
            // cur is the held level, or 0 when the weapon is not owned; a fresh card always
            // targets level 1, a level-up card cur + 1.
            int cur = owned != null ? owned.Level : 0;
            int level = fresh ? 1 : cur + 1;
            // The signature weapon's level gates each fusion stage.
            Weapon signature = def != null && inv != null && def.WeaponType != null ? inv.Get(def.WeaponType) : null;
            // With no signature weapon, or no character definition, fusion stages are computed as
            // if the signature were at level 1.
            int sigLevel = signature != null ? signature.Level : 1;

            look.Level = level;
            // before is the text the option's description is expected to start with: the catalogue
            // description for a new weapon, the owned weapon's next-level text otherwise.
            string before = fresh ? entry.Description : (owned != null ? owned.NextLevelDescription : "");
            // effect is whatever the option adds after that prefix. Example: description "Spins
            // faster. +10% size" with before "Spins faster." leaves " +10% size"; if the
            // description does not start with before, effect is empty.
            string effect = o.Description != null && o.Description.StartsWith(before) ? o.Description.Substring(before.Length) : "";

            // A weapon is the signature either by its catalogue flag or by being the type the
            // character definition names as its weapon.
            if (entry.Signature || (def != null && type == def.WeaponType))
            {
                look.Kind = CardKind.Signature;
                look.Chip = "SIGNATURE  ·  LV " + level;
                look.Sub = def != null ? def.Name.ToUpperInvariant() + "'S OWN" : "SIGNATURE WEAPON";
                look.Tint = def != null ? def.Accent : look.Tint;
                // Signature cards carry no element, so Picture adds no element overlay to them.
                look.Element = Element.None;
                // Which fusion stage this level puts each owned weapon IN —
                // evolutions print their name on the card the level UP lands on.
                System.Text.StringBuilder sigBody = new System.Text.StringBuilder(o.Description);
                // Raising the signature can push other fusions to a new stage; each such fusion
                // gets a coloured line naming its new stage.
                if (def != null && inv != null)
                {
                    foreach (Weapon w in inv.Weapons)
                    {
                        // Null slots and other signature weapons cannot evolve through the
                        // signature, so they are skipped.
                        if (w == null || w.Signature) continue;
                        Fusion wf = FusionCards.For(def.Id, w.GetType());
                        if (wf == null) continue;
                        // Stage is computed twice with the weapon's own level unchanged, once at
                        // the current signature level and once at the new one; only a rise
                        // produces a line.
                        int was = FusionCards.Stage(w.Level, sigLevel, wf.MaxStage);
                        int now = FusionCards.Stage(w.Level, level, wf.MaxStage);
                        if (now <= was) continue;
                        // Evolve keeps the highest stage reached by any fusion, which FrameColor,
                        // Label, RevealWord and the art flourish all read.
                        look.Evolve = Mathf.Max(look.Evolve, now);
                        sigBody.Append("\n<color=#" + Hex(EvolveColor(now)) + "><b>EVOLVES " + wf.Name.ToUpperInvariant() + " TO " + FusionCards.Roman(now) + ":</b> " + FusionCards.StageText(FusionCards.Get(wf.Id), now) + "</color>");
                    }
                }
                // The signature body starts from the full option description, not from before plus
                // effect as the fusion cards do.
                look.Body = sigBody.ToString();
                return;
            }
            // own is this character's fusion for the weapon type; without a definition or a
            // fusion, idea stays null and the card uses catalogue text and the element's default
            // tint.
            Fusion own = def != null ? FusionCards.For(def.Id, type) : null;
            FusionCards.Entry idea = own != null ? FusionCards.Get(own.Id) : null;
            look.Element = TagTable.ElementOf(type);
            look.Tint = idea != null ? idea.Tint : FusionCards.Default(look.Element);
            // The skin follows the hero id, so FusionArt's orbit draws this hero's weapon shape.
            look.Skin = SkinOf(def != null ? def.Id : null);
            string fName = own != null ? own.Name : entry.Name;
            string bare = entry.Name.ToUpperInvariant();
            // The subtitle pairs the weapon's catalogue name with the hero's weapon name, or shows
            // the catalogue name alone without a definition.
            look.Sub = def != null ? bare + "  ×  " + def.WeaponName.ToUpperInvariant() : bare;
            // The fusion's own stage cap; without a fusion, three stages.
            int maxStage = own != null ? own.MaxStage : 3;
            if (fresh)
            {
                look.Kind = CardKind.Fusion;
                look.Chip = "NEW FUSION";
                look.Title = fName;
                // Show the stage the fusion arrives as, and trim the repeated
                // "Name: " lead-in.
                int arrives = FusionCards.Stage(1, sigLevel, maxStage);
                string blurb = idea != null ? idea.Blurb : entry.Description;
                // Drops a leading "Name: " and capitalises what follows. Example: fName "Noxious
                // Orb" with blurb "Noxious Orb: leaves a cloud" becomes "Leaves a cloud".
                if (blurb.StartsWith(fName + ": ")) blurb = char.ToUpperInvariant(blurb[fName.Length + 2]) + blurb.Substring(fName.Length + 3);
                // Stages II/III name the level they come at, so the
                // announcements read "at Lv 4 …".
                System.Text.StringBuilder nb = new System.Text.StringBuilder(blurb);
                // Stage lines and the cost line need the fusion entry; without one the body is the
                // blurb plus the option's effect.
                if (idea != null)
                {
                    // A fusion that arrives already AT stage II announces its
                    // stage-two line instead.
                    if (arrives >= 2)
                        nb.Append("\n<size=16><color=#" + Hex(EvolveColor(2)) + "><b>Starts at II:</b> " + idea.Two + "</color></size>");
                    else
                        nb.Append("\n<size=16><color=#b9b0cf><b>II</b> at Lv 4: " + idea.Two + "</color></size>");
                    // The stage III line is shown only when the fusion can reach a third stage and
                    // defines text for it.
                    if (maxStage >= 3 && idea.Three != null)
                        nb.Append("\n<size=16><color=#b9b0cf><b>III</b> at Lv 8: " + idea.Three + "</color></size>");
                    // A fusion with a non-empty cost shows it last, in red, before the effect
                    // text.
                    if (!string.IsNullOrEmpty(idea.Cost)) nb.Append("\n<color=#ff9a8a>Catch: " + idea.Cost + "</color>");
                }
                // The option's extra effect text always ends the body.
                look.Body = nb.Append(effect).ToString();
                return;
            }
            look.Kind = CardKind.FusionLevel;
            // Both stages use the same signature level, so only the weapon's own level step from
            // cur to level can cause an evolution on this card.
            int before2 = FusionCards.Stage(cur, sigLevel, maxStage);
            int after2 = FusionCards.Stage(level, sigLevel, maxStage);
            // Example: a fusion at stage II going to level 5 reads "FUSION II  ·  LV 5".
            look.Chip = "FUSION " + FusionCards.Roman(after2) + "  ·  LV " + level;
            look.Title = fName + "  Lv " + level;
            // The level-up body opens with the owned weapon's next-level text, not the option's
            // full description.
            System.Text.StringBuilder b = new System.Text.StringBuilder(before);
            // A stage rise records Evolve for the frame and flourish and names the new stage; when
            // the fusion has no text for it the line says "stronger".
            if (after2 > before2)
            {
                look.Evolve = after2;
                b.Append("\n<color=#" + Hex(EvolveColor(after2)) + "><b>EVOLVES TO " + FusionCards.Roman(after2) + ":</b> " + (FusionCards.StageText(idea, after2) ?? "stronger") + "</color>");
            }
            else if (idea != null && after2 < maxStage)
            {
                // Otherwise name the next stage and what it takes.
                int at = after2 == 1 ? 4 : 8;
                // The stage III hint adds the signature requirement only while the signature is
                // still below level 4.
                string sig = after2 == 2 && sigLevel < 4 ? " and signature Lv 4" : "";
                // Example: after2 = 1 with the fusion entry present reads "II at Lv 4: " followed
                // by the stage II text.
                b.Append("\n<size=16><color=#b9b0cf>" + FusionCards.Roman(after2 + 1) + " at Lv " + at + sig + ": " + FusionCards.StageText(idea, after2 + 1) + "</color></size>");
            }
            // The option's effect text is appended after the level-up and stage lines, as on new
            // fusion cards.
            look.Body = b.Append(effect).ToString();
        }

        /// <summary>The fusion name a held weapon earns NOW — "Noxious Orb II",
        /// "Salted Blade III" — or its plain name before the first stage.
        /// Signatures and plain rows pass through untouched.</summary>
        public static string WeaponName(Player player, Weapon w)
        {
            // A missing weapon gives an empty string rather than null, so callers can print it
            // directly.
            if (w == null) return "";
            CharacterDefinition def = player != null && player.Kit != null ? player.Kit.Definition : null;
            // Signature weapons, and any weapon when the player has no definition, keep their
            // display name.
            if (w.Signature || def == null) return w.DisplayName;
            Fusion f = FusionCards.For(def.Id, w.GetType());
            if (f == null) return w.DisplayName;
            // The stage comes from FusionHost's live state, not from the weapon level, so this
            // reflects what the fusion currently is in play.
            int stage = FusionHost.StageOf(f.Id);
            // At stage 0 or below the fusion's bare name is returned; from stage 1 the Roman
            // numeral is appended.
            if (stage <= 0) return f.Name;
            return f.Name + " " + FusionCards.Roman(stage);
        }

        private static Color EvolveColor(int stage)
        {
            // Stages below 3 glow lilac and stage 3 or more gold; the same colour marks body text,
            // the art rim and the sheen.
            return stage < 3 ? new Color(0.84f, 0.66f, 1f) : new Color(1f, 0.84f, 0.35f);
        }

        /// <summary>
        /// Returns six hex digits without '#' or alpha, which is why every rich-text use prefixes
        /// "&lt;color=#".
        /// </summary>
        private static string Hex(Color c) { return ColorUtility.ToHtmlStringRGB(c); }

        // ---------- skins ----------
        public static BladeSkin SkinOf(string hero)
        {
            // Maps a hero id to the weapon shape drawn in the fusion orbit. A null or unlisted id
            // falls to the default, as a C# string switch sends null there.
            switch (hero)
            {
                case "beekeeper": return BladeSkin.Stinger;
                case "clown": return BladeSkin.Pin;
                case "crossingguard": return BladeSkin.Sign;
                case "drunkunc": return BladeSkin.Glass;
                case "exterminator": return BladeSkin.Mandible;
                case "fisherman": return BladeSkin.Hook;
                case "gravedigger": return BladeSkin.Bone;
                case "insomniac": return BladeSkin.Ghost;
                case "janitor": return BladeSkin.Squeegee;
                case "lunchlady": return BladeSkin.Cleaver;
                case "major": return BladeSkin.Grenade;
                case "mascot": return BladeSkin.PomPom;
                case "photographer": return BladeSkin.Reel;
                case "repoman": return BladeSkin.SpectralHook;
                case "ropeboy": return BladeSkin.Chainsaw;
                case "trashwizard": return BladeSkin.Scrap;
                // Blade is also the shape the Skin painter's default case draws.
                default: return BladeSkin.Blade;
            }
        }

        private static Color StatColor(StatType s)
        {
            // Stats are coloured in groups of three; any stat not listed gets violet. WarmSigils
            // passes this same function to SigilEmblems.Warm, so emblems and sigil tints share
            // these colours.
            switch (s)
            {
                case StatType.Damage: case StatType.AttackSpeed: case StatType.CritChance: return new Color(1f, 0.4f, 0.35f);
                case StatType.MaxHealth: case StatType.HealthRegen: case StatType.Armor: return new Color(0.4f, 0.85f, 0.55f);
                case StatType.MoveSpeed: case StatType.ProjectileSpeed: case StatType.ExtraJumps: return new Color(0.45f, 0.85f, 1f);
                case StatType.PickupRange: case StatType.XpGain: case StatType.Luck: return new Color(1f, 0.82f, 0.35f);
                default: return new Color(0.8f, 0.55f, 1f);
            }
        }

        /// <summary>Grows the shared title and body heights to fit this card
        /// at column width cw.</summary>
        public static void Measure(UpgradeOption o, float cw, ref float titleH, ref float descH)
        {
            // Comic mode does its own measuring with the same ref parameters, so callers need not
            // know which mode is active.
            if (ComicCards.On) { ComicCards.Measure(o, cw, ref titleH, ref descH); return; }
            EnsureStyles();
            CardLook look = Look(o);
            // Each call can only raise the heights, so starting from zero and measuring every card
            // leaves the largest. The widths cw - 20 and cw - 40 match the rects Draw uses for the
            // title and body, so measured text fits what is drawn.
            titleH = Mathf.Max(titleH, TextHeight(look.Title, UIKit.Big, cw - 20f));
            descH = Mathf.Max(descH, TextHeight(look.Body, body, cw - 40f));
        }

        public static float Height(float titleH, float descH)
        {
            if (ComicCards.On) return ComicCards.Height(titleH, descH);
            // Stacks every row Draw lays out. Example: titleH 60 and descH 80 give 46 + 60 + 26 +
            // 124 + 10 + 80 + 46 = 392.
            return TitleY + titleH + SubH + ArtH + ArtGap + descH + Footer;
        }

        /// <summary>
        /// One reusable GUIContent for all text measurement, avoiding an allocation per call; its
        /// text is overwritten before every use.
        /// </summary>
        private static readonly GUIContent measure = new GUIContent();

        private static float TextHeight(string text, GUIStyle style, float width)
        {
            // Empty or null text takes no height at all, so it adds nothing to the shared maximum.
            if (string.IsNullOrEmpty(text)) return 0f;
            measure.text = text;
            // Six pixels of padding on top of the style's wrapped height keeps descenders clear of
            // the next row.
            return style.CalcHeight(measure, width) + 6f;
        }

        /// <param name="titleH">The ONE title height for this drawer — every
        /// card sizes to the largest name, so rows line up.</param>
        public static void Draw(Rect r, UpgradeOption o, int index, float titleH, float descH, float t, float hover = 0f, bool focused = false)
        {
            // Comic mode draws the entire card, focus and hover included, so nothing below runs
            // for it.
            if (ComicCards.On) { ComicCards.Draw(r, o, index, titleH, descH, t, hover, focused); return; }
            if (focused)
            {
                // A shade WIDER than a normal hover — the halo has to read from
                // across the room, not just under the cursor.
                hover = 1f;
                // The halo sits 7 pixels outside the card on every side, so it is not covered by
                // the card's own fill.
                UIKit.Frame(new Rect(r.x - 7f, r.y - 7f, r.width + 14f, r.height + 14f), new Color(1f, 0.84f, 0.24f), 4f);
            }
            // Styles must exist before Look, because the subtitle and chip below measure with
            // them.
            EnsureStyles();
            CardLook look = Look(o);
            Color frame = FrameColor(o);
            UIKit.Fill(r, new Color(0.075f, 0.07f, 0.1f, 0.97f));
            // The top fade brightens with hover, from alpha 0.1 at rest to 0.16 when fully hovered
            // or focused.
            UIKit.Fade(new Rect(r.x, r.y, r.width, r.height * 0.45f), UIKit.Side.Top, new Color(frame.r, frame.g, frame.b, 0.1f + 0.06f * hover));
            UIKit.Fade(new Rect(r.x, r.yMax - r.height * 0.3f, r.width, r.height * 0.3f), UIKit.Side.Bottom, new Color(0f, 0f, 0f, 0.35f));
            // The border goes from 35% opacity at rest to 75% at full hover.
            UIKit.Frame(r, new Color(frame.r, frame.g, frame.b, 0.35f + 0.4f * hover), 2f);
            UIKit.Fill(new Rect(r.x, r.y, r.width, 6f), frame);

            // ONE badge, top: what this card IS.
            UIKit.Shadow(new Rect(r.x, r.y + 14f, r.width, 30f), Label(o), UIKit.Center, frame);

            // Title: sits under the ribbon above (which ends at y+44).
            float y = r.y + TitleY;
            // The title rect is inset by ArtGap on the left and 20 in width, the same width
            // Measure used.
            UIKit.Shadow(new Rect(r.x + ArtGap, y, r.width - 20f, titleH), look.Title, UIKit.Big, Color.white);
            // The subtitle starts 4 pixels inside the title block, tucking it under the name.
            y += titleH - 4f;
            if (!string.IsNullOrEmpty(look.Sub))
            {
                // Wide names shrink to fit rather than clipping.
                measure.text = look.Sub;
                // The shared sub style's size is reset each time because the shrink below may have
                // reduced it for an earlier card.
                sub.fontSize = 15;
                float need = sub.CalcSize(measure).x;
                // Long subtitles scale the font down in proportion, but never below 10. Example:
                // card width 300 and text needing 340 gives floor(15 × 270 / 340) = 11.
                if (need > r.width - 30f) sub.fontSize = Mathf.Max(10, Mathf.FloorToInt(15f * (r.width - 30f) / need));
                UIKit.Shadow(new Rect(r.x + ArtGap, y, r.width - 20f, SubH), look.Sub, sub, Color.Lerp(look.Tint, Color.white, 0.25f));
            }
            // The subtitle row is always reserved, even when empty, so art and body line up across
            // cards.
            y += SubH;

            Rect a = new Rect(r.x + 20f, y, r.width - 40f, ArtH);
            DrawArt(a, look, o, t);

            measure.text = look.Chip;
            // The chip box is 18 pixels wider than its text, giving 9 pixels of padding on each
            // side.
            float chipW = chip.CalcSize(measure).x + 18f;
            Rect bx = new Rect(a.x + 6f, a.y + 6f, chipW, 20f);
            UIKit.Fill(bx, new Color(0.04f, 0.035f, 0.05f, 0.95f));
            UIKit.Frame(bx, new Color(look.Tint.r, look.Tint.g, look.Tint.b, 0.9f), 1f);
            UIKit.Shadow(bx, look.Chip, chip, Color.Lerp(look.Tint, Color.white, 0.35f));

            // The body starts ArtGap below the art panel, matching the rows Height adds up.
            y += ArtH + ArtGap;
            GUI.Label(new Rect(r.x + 20f, y, r.width - 40f, descH), look.Body, body);
            // index is zero-based while the shown key is one-based; a negative index hides the
            // key.
            if (index >= 0) GUI.Label(new Rect(r.x, r.yMax - 40f, r.width, 30f), "[" + (index + 1) + "]", UIKit.Center);
            // The hover wash is drawn last so it lightens everything on the card, art included.
            if (hover > 0f) UIKit.Fill(r, new Color(1f, 1f, 1f, 0.05f * hover));
        }

        private static void DrawArt(Rect a, CardLook look, UpgradeOption o, float t)
        {
            Color tint = look.Tint;
            UIKit.Fill(a, new Color(0.025f, 0.022f, 0.04f, 1f));
            // The backdrop and fades are drawn in every GUI event; only the detailed art below
            // waits for Repaint.
            UIKit.Fade(new Rect(a.x, a.y, a.width, a.height * 0.7f), UIKit.Side.Top, new Color(tint.r * 0.5f, tint.g * 0.5f, tint.b * 0.5f, 0.55f));
            UIKit.Fade(new Rect(a.x, a.yMax - a.height * 0.35f, a.width, a.height * 0.35f), UIKit.Side.Bottom, new Color(tint.r, tint.g, tint.b, 0.12f));
            UIKit.Glow(new Rect(a.x + a.width * 0.15f, a.y + a.height * 0.05f, a.width * 0.7f, a.height * 0.9f), new Color(tint.r, tint.g, tint.b, 0.3f));

            // The art itself paints only in the Repaint pass.
            if (Event.current.type == EventType.Repaint)
            {
                // levelTag is true here, so signature and ability cards get their level tag in the
                // drawer.
                ArtContent(a, look, o, t, true);

                // An upgrade that EVOLVED a weapon earns a standing flourish:
                // a pulsing rim rides the frame and a sheen sweeps the art,
                // both tinted by the stage.
                if (look.Evolve > 0)
                {
                    // The rim and sheen use the same colour as the card's evolve text.
                    Color glow = EvolveColor(look.Evolve);
                    // pulse swings between 0 and 1 about 0.8 times a second, moving the rim alpha
                    // between 0.5 and 0.9.
                    float pulse = 0.5f + 0.5f * Mathf.Sin(t * 5f);
                    UIKit.Frame(CollectorCards.Inset(a, -3f), new Color(glow.r, glow.g, glow.b, 0.5f + 0.4f * pulse), 3f);
                    // The texture coordinates scroll left over time, and the height a.height /
                    // a.width keeps the sheen's aspect matched to the panel.
                    CollectorCards.Tex(a, CardArt.Sheen, new Rect(-t * 0.5f, 0f, 1f, a.height / a.width), new Color(glow.r, glow.g, glow.b, 0.4f));
                }
            }
            // The panel border is drawn last so it sits over both the fallback art and any
            // picture.
            UIKit.Frame(a, new Color(tint.r, tint.g, tint.b, 0.6f), 1.5f);
        }

        /// <summary>The card's PICTURE: an uploaded upgrade picture when one
        /// exists for the card, else the built-in art for its kind.</summary>
        internal static void ArtContent(Rect a, CardLook look, UpgradeOption o, float t, bool levelTag)
        {
            // An uploaded picture replaces the painted art entirely; the painters below run only
            // when Picture draws nothing.
            if (Picture(a, look, o, t))
            {
                // Only signature and ability cards carry a level tag over a picture.
                if (levelTag && (look.Kind == CardKind.Signature || look.Kind == CardKind.Ability)) LevelTag(a, look);
                return;
            }
            switch (look.Kind)
            {
                case CardKind.Fusion:
                case CardKind.FusionLevel: FusionArt(a, look, t); break;
                // Signature cards pass levelTag through, so callers that pass false get the same
                // framing without a tag.
                case CardKind.Signature: HeroArt(a, look, t, levelTag); break;
                // Same framing as a signature, without the level tag.
                case CardKind.Perk: HeroArt(a, look, t, false); break;
                case CardKind.Ability: AbilityArt(a, look, t, levelTag); break;
                case CardKind.Sigil: SigilArt(a, look, o, t); break;
                case CardKind.Bonus: BonusArt(a, look, t); break;
                case CardKind.Boon: BoonArt(a, look, o, t); break;
                // Kind Other, including unknown keys, gets only ten sparkles.
                default: Sparkles(a, look.Tint, t, 10); break;
            }
        }

        /// <summary>True when an uploaded picture exists for this card — the
        /// same lookup as <see cref="Picture"/>.</summary>
        internal static bool HasPicture(CardLook look, UpgradeOption o)
        {
            // Looks up only UpgradeArt by the look's hero and key; Picture, by contrast, consults
            // BonusPictures for bonus cards.
            return UpgradeArt.Get(look.Hero, UpgradeArt.KeyOf(look, o)) != null;
        }

        /// <returns>Whether a picture was drawn (instead of the fallback).</returns>
        private static bool Picture(Rect a, CardLook look, UpgradeOption o, float t)
        {
            // Bonus cards look up their picture by bonus key alone; every other kind by hero and
            // card key.
            Texture2D art = look.Kind == CardKind.Bonus ? BonusPictures.Get(look.BonusKey) : UpgradeArt.Get(look.Hero, UpgradeArt.KeyOf(look, o));
            if (art == null) return false;
            // With reduced motion the picture is drawn fixed in place and no overlay follows.
            bool still = GameSettings.ReducedMotion;

            // "Contain" the artist's aspect inside the card's art area.
            float fit = Mathf.Min(a.width / art.width, a.height / art.height);
            // The picture breathes by ±1.5% of its size; the vertical bob below adds ±1.5 pixels.
            float breathe = still ? 1f : (1f + 0.015f * Mathf.Sin(t * 1.4f));
            float w = art.width * fit * breathe;
            float h = art.height * fit * breathe;
            GUI.DrawTexture(new Rect(a.center.x - w * 0.5f, a.center.y - h * 0.5f + (still ? 0f : Mathf.Sin(t * 1.1f) * 1.5f), w, h), art);

            // A still card keeps its picture and drops every overlay.
            if (still) return true;

            // Fusion cards get their element's overlay; other cards a few sparkles.
            Element el = look.Kind == CardKind.Fusion || look.Kind == CardKind.FusionLevel ? look.Element : Element.None;
            switch (el)
            {
                case Element.Fire: Motes(a, look.Tint, t, 8, -1f); break;
                case Element.Holy: Motes(a, look.Tint, t, 8, -1f); break;
                case Element.Shock:
                    // Shock flashes on a 1.25-second cycle: during the first 12% of each cycle the
                    // panel is washed with the tint, fading linearly from alpha 0.12 to 0.
                    float ph = Mathf.Repeat(t * 0.8f, 1f);
                    if (ph < 0.12f) UIKit.Fill(a, new Color(look.Tint.r, look.Tint.g, look.Tint.b, 0.12f * (1f - ph / 0.12f)));
                    break;
                default:
                    // Fusion cards of other elements get no overlay; all non-fusion cards get four
                    // sparkles.
                    if (look.Kind != CardKind.Fusion && look.Kind != CardKind.FusionLevel) Sparkles(a, look.Tint, t, 4);
                    break;
            }
            return true;
        }

        /// <summary>The level tag in the art's top-right corner, shared by the
        /// hero painters and a picture.</summary>
        private static void LevelTag(Rect a, CardLook look)
        {
            // A level of 0 or below, as on kinds that never set Level, draws no tag.
            if (look.Level <= 0) return;
            EnsureStyles();
            // big is shared, so its size is set here before every use.
            big.fontSize = 46;
            UIKit.Outlined(new Rect(a.xMax - 120f, a.y + 18f, 110f, 56f), "LV " + look.Level, big, Color.Lerp(look.Tint, Color.white, 0.4f), new Color(0.05f, 0.02f, 0.03f, 0.9f), 2.5f);
        }

        /// <summary>The hero's portrait: the card art of the first Collectible
        /// that names the def, or null; every painter then does without it.</summary>
        internal static Texture Portrait(CharacterDefinition def)
        {
            // Portraits come from the collectibles list; the first collectible whose hero is this
            // definition supplies the art, and a hero with none gets null.
            if (def == null) return null;
            foreach (Collectible c in Collectibles.All) if (c.Hero == def) return CardArt.Get(c);
            return null;
        }

        private static void DrawPortrait(Rect a, CharacterDefinition def, float scale = 1f, float dy = 0f)
        {
            // Every portrait painter calls through here, so a hero without a portrait just loses
            // the figure while the effects around it still draw.
            Texture t = Portrait(def);
            if (t == null) return;
            float h = a.height * scale;
            // Width keeps the texture's aspect; the Max guards against a zero-height texture.
            float w = h * t.width / Mathf.Max(1f, t.height);
            // The portrait is anchored to the panel's bottom edge and centred horizontally; dy
            // shifts it up (negative) or down.
            Rect p = new Rect(a.center.x - w * 0.5f, a.yMax - h + dy, w, h);
            // Ink outline: the portrait stamped in ink all around itself first.
            if (InkOutline > 0f)
            {
                // GUI.color tints every DrawTexture, so the eight ink copies use the ink colour
                // and the old colour is put back before the real portrait.
                Color keep = GUI.color;
                GUI.color = ComicTheme.Ink;
                for (int i = 0; i < 8; i++)
                {
                    float ang = i * Mathf.PI * 0.25f;
                    // Eight copies offset by InkOutline pixels at 45° steps form a solid outline
                    // behind the portrait.
                    GUI.DrawTexture(new Rect(p.x + Mathf.Cos(ang) * InkOutline, p.y + Mathf.Sin(ang) * InkOutline, p.width, p.height), t, ScaleMode.ScaleToFit);
                }
                GUI.color = keep;
            }
            GUI.DrawTexture(p, t, ScaleMode.ScaleToFit);
        }

        /// <summary>
        /// Zero draws no outline and the arcane sigil; any positive value both outlines portraits
        /// by that many pixels and switches SigilArt to ComicSigil.
        /// </summary>
        internal static float InkOutline;

        // ---------- art primitives ----------

        // A fusion card shows the hero inside the element's flourish: holy
        // rays and a ring, shock lightning, fire tongues; any other element
        // gets a ring of the hero's skinned weapons.
        private static void FusionArt(Rect a, CardLook look, float t)
        {
            // The fusion's tint drives every element effect, so fusions of the same element still
            // differ in colour.
            Color tint = look.Tint;
            // The flourish centre sits slightly below the panel's middle, at 56% of its height.
            Vector2 c = new Vector2(a.center.x, a.y + a.height * 0.56f);
            switch (look.Element)
            {
                case Element.Holy:
                {
                    // Back half of the ring, the portrait INSIDE it, then the
                    // front half crossing over his shoulders.
                    Vector2 hc = new Vector2(c.x, a.yMax - 20f);
                    // The halo is a wide flat ellipse (38% of the panel width by 14 pixels)
                    // centred 20 pixels above the bottom, around the portrait's shoulders.
                    float arx = a.width * 0.38f;
                    float ary = 14f;
                    // Seven rays fan 70° either side of straight up from the panel's bottom edge.
                    Rays(new Vector2(c.x, a.yMax - 2f), tint, t, 7, a.height * 0.95f, 0.08f, 8f, a, 70f);
                    RingDots(hc, arx, ary, tint, t, false);
                    // Drawing order gives the depth: back dots, then the portrait slightly smaller
                    // and raised 4 pixels, then the front dots over it.
                    DrawPortrait(a, look.Hero, 0.95f, -4f);
                    RingDots(hc, arx, ary, tint, t, true);
                    Motes(a, tint, t, 10, -1f);
                    break;
                }
                case Element.Shock:
                {
                    DrawPortrait(a, look.Hero, 0.98f, 0f);
                    // seed changes seven times a second, so the same bolts hold for a seventh of a
                    // second and then jump; age runs 0..1 within each interval.
                    int seed = Mathf.FloorToInt(t * 7f);
                    float age = t * 7f - seed; // strikes crack in near-simultaneously
                    // Adding the title length makes cards that share the same time draw different
                    // bolts.
                    System.Random rng = new System.Random(seed * 7919 + look.Title.Length);
                    // Next(2) returns 0 or 1, so each strike has two or three forks.
                    int forks = 2 + rng.Next(2);
                    for (int i = 0; i < forks; i++)
                    {
                        // Sky in, a strike point in the lower half out.
                        Vector2 from = new Vector2(a.x + 12f + (float)rng.NextDouble() * (a.width - 24f), a.y + 2f);
                        // Bolts start along the top edge and land between 55% and 95% of the
                        // panel's height, kept 30 pixels from the sides.
                        Vector2 to = new Vector2(a.x + 30f + (float)rng.NextDouble() * (a.width - 60f), a.y + a.height * (0.55f + 0.4f * (float)rng.NextDouble()));
                        // Bolts stay at full strength until age is about 0.14, then fade to
                        // nothing by about 0.86, before the next seed.
                        float strengthNow = Mathf.Clamp01(1.2f - age * 1.4f);
                        Lightning(from, to, tint, strengthNow, rng);
                        UIKit.Glow(new Rect(to.x - 22f, to.y - 14f, 44f, 28f), new Color(1f, 1f, 1f, 0.5f * strengthNow));
                    }
                    // A tinted flash covers the whole panel over the first third of each interval.
                    UIKit.Fill(a, new Color(tint.r, tint.g, tint.b, 0.08f * Mathf.Clamp01(1f - age * 3f)));
                    break;
                }
                case Element.Fire:
                {
                    // Four flame tongues lick outward from a point above the
                    // centre, over the portrait, each on its own cycle.
                    Motes(a, tint, t, 12, -1f);
                    DrawPortrait(a, look.Hero, 0.98f, 0f);
                    for (int tongue = 0; tongue < 4; tongue++)
                    {
                        // Each tongue is offset by a quarter cycle, so there is always one at
                        // every stage of its life.
                        float phase = Mathf.Repeat(t * 0.75f + tongue * 0.25f, 1f);
                        // Base angles are -150°, -110°, -70° and -30°, nudged by up to 12°; with
                        // the GUI's y axis pointing down these all point upward, and the 0.6
                        // factor flattens them sideways.
                        float angle = (-150f + tongue * 40f + 12f * Mathf.Sin(tongue * 3.1f)) * Mathf.Deg2Rad;
                        Vector2 dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle) * 0.6f).normalized;
                        Vector2 apex = c - new Vector2(0f, ArtGap);
                        // A tongue reaches at most 48% of the panel width and never beyond a rect
                        // inset 16 pixels from the edges.
                        float len = Mathf.Min(a.width * 0.48f, Reach(apex, dir, CollectorCards.Inset(a, 16f)));
                        // life rises over the first sixth of the cycle and falls over the last
                        // quarter, so a tongue fades in and out rather than popping.
                        float life = Mathf.Clamp01(phase * 6f) * Mathf.Clamp01((1f - phase) * 4f);
                        // Five glows from the tail (trail 4) to the head (trail 0), each behind
                        // the last by 0.045 of the cycle, shrinking and paling toward the tail.
                        for (int trail = 4; trail >= 0; trail--)
                        {
                            float pos = Mathf.Max(0f, phase - trail * 0.045f);
                            Vector2 p = apex + dir * len * pos;
                            float s = (14f - trail * 2.2f) * (0.6f + 0.6f * phase);
                            Color core = Color.Lerp(Color.white, tint, 0.3f + trail * 0.15f);
                            UIKit.Glow(new Rect(p.x - s, p.y - s, s * 2f, s * 2f), new Color(core.r, core.g, core.b, (0.9f - trail * 0.16f) * life));
                        }
                    }
                    break;
                }
                default:
                {
                    // The hero's weapons orbit: the back half behind the
                    // portrait, the front half over it.
                    Vector2 rc = new Vector2(c.x, a.y + a.height * 0.6f);
                    float rr = a.width * 0.4f;
                    float rry = 22f;
                    // Five weapons orbit at 2.2 radians a second on an ellipse 40% of the panel
                    // wide and 22 pixels tall.
                    float rt = t * 2.2f;
                    // Pass 0 draws the weapons on the upper half of the ellipse (sine not
                    // positive) behind the figure; pass 1 draws the portrait, then the lower half
                    // in front of it.
                    for (int half = 0; half < 2; half++)
                    {
                        if (half == 1) DrawPortrait(a, look.Hero, 0.98f, 0f);
                        for (int i = 0; i < 5; i++)
                        {
                            float angle = rt + i * Mathf.PI * 2f / 5f;
                            if (Mathf.Sin(angle) > 0f == (half == 1))
                            {
                                Vector2 p = rc + new Vector2(Mathf.Cos(angle) * rr, Mathf.Sin(angle) * rry);
                                // depth runs from 0.5 at the back to 1 at the front and scales
                                // both size and shading.
                                float depth = 0.75f + 0.25f * Mathf.Sin(angle);
                                // Hook and chainsaw skins get a tether line from just above the
                                // ring centre, as if each were on a cord.
                                if (look.Skin == BladeSkin.Chainsaw || look.Skin == BladeSkin.Hook || look.Skin == BladeSkin.SpectralHook)
                                    Line(new Vector2(rc.x, rc.y - 8f), p, new Color(0.75f, 0.65f, 0.45f, 0.5f * depth), 1.5f);
                                // Adding 90° turns each weapon to point along the orbit rather
                                // than toward its centre.
                                Skin(p, SubH * depth, angle * Mathf.Rad2Deg + 90f, look.Skin, tint, depth, i, t);
                            }
                        }
                    }
                    break;
                }
            }
        }

        private static void HeroArt(Rect a, CardLook look, float t, bool signature)
        {
            Color tint = look.Tint;
            // Strong cards get 14 brighter rays instead of 10, turning at ArtGap degrees a second.
            Rays(new Vector2(a.center.x, a.y + a.height * 0.55f), tint, t, look.Strong ? 14 : 10, a.width * 0.6f, look.Strong ? 0.14f : 0.09f, ArtGap, a);
            // The strong glow pulses between alpha 0.15 and 0.35 about 0.64 times a second.
            if (look.Strong) UIKit.Glow(new Rect(a.x, a.y, a.width, a.height), new Color(1f, 0.85f, 0.4f, 0.25f + 0.1f * Mathf.Sin(t * 4f)));
            DrawPortrait(a, look.Hero);
            Motes(a, tint, t, 8, -1f);
            // Signature cards add the level tag; perks reach here with false.
            if (signature) LevelTag(a, look);
        }

        private static void AbilityArt(Rect a, CardLook look, float t, bool levelTag)
        {
            Color tint = look.Tint;
            // A wind of dashes across the art, behind the portrait.
            for (int i = 0; i < 9; i++)
            {
                // Each streak's phase comes from its index times a fixed fraction, wrapped to
                // 0..1, and sets its speed, length, height and brightness.
                float phase = Mathf.Repeat(i * 0.618f, 1f);
                float speed = 1.4f + 0.8f * phase;
                float reach = a.width * (0.25f + 0.25f * phase);
                // Streaks travel right to left and wrap, starting off the right edge and ending
                // past the left.
                float x = a.xMax - Mathf.Repeat(t * speed + phase, 1f) * (a.width + reach);
                float y = a.y + 12f + phase * (a.height - 24f);
                // Each streak is clipped to the panel, and pieces shorter than 4 pixels are
                // skipped.
                float x0 = Mathf.Max(a.x, x), x1 = Mathf.Min(a.xMax, x + reach);
                if (x1 - x0 < 4f) continue;
                UIKit.Fill(new Rect(x0, y, x1 - x0, 2f + 2f * phase), new Color(tint.r, tint.g, tint.b, 0.35f + 0.3f * phase));
                UIKit.Fill(new Rect(x0, y, Mathf.Min(14f, x1 - x0), 2f + 2f * phase), new Color(1f, 1f, 1f, 0.5f));
            }
            // The portrait and rays are drawn after the streaks, so the wind passes behind the
            // hero.
            HeroArt(a, look, t, levelTag);
        }

        private static void SigilArt(Rect a, CardLook look, UpgradeOption o, float t)
        {
            // Comic mode draws a stamped emblem instead of the arcane rings.
            if (InkOutline > 0f) { ComicSigil(a, look, o, t); return; }
            Color tint = look.Tint;
            Vector2 c = a.center;
            float r = a.height * 0.42f;
            Matrix4x4 restore = GUI.matrix;
            if (look.Strong) Rays(c, tint, t, 12, a.width * 0.55f, 0.12f, 14f, a);
            UIKit.Glow(new Rect(c.x - r * 1.6f, c.y - r * 1.15f, r * 3.2f, r * 2.3f), new Color(tint.r, tint.g, tint.b, 0.35f + 0.1f * Mathf.Sin(t * 3f)));
            // Two dot rings turn in opposite directions at different speeds.
            Circle(c, r, tint, 48, t * 0.4f, 2.5f, 0.85f);
            Circle(c, r * 0.8f, tint, 36, -t * 0.6f, 2f, 0.6f);
            // Rotating spokes in the stat's colour.
            for (int i = 0; i < 8; i++)
            {
                float ang = t * 22f + i * 45f;
                // Each spoke is drawn straight up and then turned about the centre, spaced 45°
                // apart and rotating at 22° a second.
                GUI.matrix = restore * CollectorCards.Turn(ang, c);
                UIKit.Fill(new Rect(c.x - 2f, c.y - r * 0.98f, 4f, r * 0.16f), new Color(tint.r, tint.g, tint.b, 0.9f));
                UIKit.Fill(new Rect(c.x - 6f, c.y - r * 0.9f, 12f, 2f), new Color(1f, 1f, 1f, 0.5f));
            }
            // The matrix must be restored before the triangles and emblem, or they would inherit
            // the last spoke's turn.
            GUI.matrix = restore;
            for (int star = 0; star < 2; star++)
                for (int i = 0; i < 3; i++)
                {
                    // Two triangles turning in opposite directions, the second offset by 60°; each
                    // side joins two points 120° apart on a circle at 0.78 r.
                    float ang = (t * (star == 0 ? 15f : -15f) + star * 60f + i * 120f) * Mathf.Deg2Rad;
                    float ang2 = ang + Mathf.PI * 2f / 3f;
                    Line(c + new Vector2(Mathf.Sin(ang), -Mathf.Cos(ang)) * r * 0.78f, c + new Vector2(Mathf.Sin(ang2), -Mathf.Cos(ang2)) * r * 0.78f, new Color(tint.r, tint.g, tint.b, 0.55f), 1.5f);
                }
            float sway = 0.85f + 0.15f * Mathf.Sin(t * 4f);
            // The stat's emblem, breathing; without one, the title's initial.
            Texture2D emblem = SigilEmblems.Get(look.Stat);
            if (emblem != null)
            {
                // Strong sigils show a slightly larger emblem, 1.7 r against 1.62 r.
                float esz = r * (look.Strong ? 1.7f : 1.62f);
                UIKit.Glow(new Rect(c.x - esz * 0.5f, c.y - esz * 0.45f, esz, esz * 0.9f), new Color(1f, 1f, 1f, 0.22f * sway));
                GUI.DrawTexture(new Rect(c.x - esz * 0.5f, c.y - esz * 0.5f, esz, esz), emblem, ScaleMode.ScaleToFit);
            }
            else
            {
                // The fallback letter is the title's first letter after the sigil wording is
                // removed. Example: "Sigil of the Fox" leaves "Fox" and shows "F"; a null title
                // shows "?".
                string word = o.Title != null ? o.Title.Replace("Sigil of the ", "").Replace("Sigil of ", "") : "?";
                EnsureStyles();
                // big is shared, so its size is set here for the large letter.
                big.fontSize = 54;
                UIKit.Glow(new Rect(c.x - 40f, c.y - 36f, 80f, 72f), new Color(1f, 1f, 1f, 0.3f * sway));
                UIKit.Outlined(new Rect(c.x - 60f, c.y - 36f, 120f, 70f), word.Substring(0, 1).ToUpperInvariant(), big, Color.Lerp(tint, Color.white, 0.55f * sway), new Color(0.05f, 0.02f, 0.05f, 0.9f), 2.5f);
            }
            Motes(a, tint, t, 6, -1f);
        }

        /// <summary>The sigil in comic mode: a stamped emblem — a shadowed ink
        /// disc, a ring of ticks, a paper face and the stat's glyph on top; a
        /// strong sigil adds a starburst behind. Reduced motion freezes it.</summary>
        private static void ComicSigil(Rect a, CardLook look, UpgradeOption o, float t)
        {
            Color tint = look.Tint;
            Color ink = ComicTheme.Ink;
            Vector2 c = new Vector2(a.center.x, a.center.y + 2f);
            float r = a.height * 0.42f;
            bool still = GameSettings.ReducedMotion;
            // With reduced motion the spin phase is held at 0, freezing the starburst and ticks.
            float w = still ? 0f : t; // spin phase: frozen rings for those who asked for still
            Matrix4x4 restore = GUI.matrix;
            if (look.Strong)
            {
                // The starburst is 2.75 r across, pulses by 4% unless still, and turns at 12° a
                // second.
                float burst = r * 2.75f * (still ? 1f : 1f + 0.04f * Mathf.Sin(t * 4f));
                GUI.matrix = restore * CollectorCards.Turn(w * 12f, c);
                ComicTheme.Starburst(new Rect(c.x - burst * 0.5f, c.y - burst * 0.5f, burst, burst), Color.Lerp(tint, Color.white, 0.45f), 4f);
                GUI.matrix = restore;
            }
            // The seat: a drop-shadow circle, then the badge.
            ComicTheme.Disc(c + new Vector2(5f, 7f), r, new Color(ink.r, ink.g, ink.b, 0.45f));
            ComicTheme.InkDisc(c, r, Color.Lerp(tint, ink, 0.28f), 4f);
            // Ticks: diamonds alternating with small ink dots, ringing the seat.
            Color tickFill = Color.Lerp(tint, Color.white, 0.6f);
            for (int i = 0; i < 16; i++)
            {
                // Sixteen ticks 22.5° apart turn at 10° a second; even ones are diamonds, odd ones
                // small ink dots.
                float ang = (i * 22.5f + w * 10f) * Mathf.Deg2Rad;
                Vector2 p = c + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * r * 0.86f;
                if (i % 2 == 0) { CollectorCards.Diamond(p, r * 0.15f, ink); CollectorCards.Diamond(p, r * 0.1f, tickFill); }
                else ComicTheme.InkDisc(p, r * 0.045f, tickFill, 1.5f);
            }
            // A ringed paper face, an ink disc and a slightly smaller paper disc leave a 2-pixel
            // ink rim around the glyph.
            ComicTheme.InkDisc(c, r * 0.74f, Color.Lerp(ComicTheme.Paper, tint, 0.16f), 3.5f);
            ComicTheme.Disc(c, r * 0.66f, ink);
            ComicTheme.Disc(c, r * 0.66f - 2f, Color.Lerp(ComicTheme.Paper, tint, 0.16f));
            // The stat's glyph in its own ink — the PNGs carry their own
            // silhouette, so no tinting.
            Texture2D emblem = SigilEmblems.Get(look.Stat);
            if (emblem != null)
            {
                // The glyph breathes by 2% unless motion is reduced.
                float es = r * 1.42f * (still ? 1f : 1f + 0.02f * Mathf.Sin(t * 3f));
                GUI.DrawTexture(new Rect(c.x - es * 0.5f, c.y - es * 0.5f, es, es), emblem, ScaleMode.ScaleToFit);
            }
            else
            {
                string word = o.Title != null ? o.Title.Replace("Sigil of the ", "").Replace("Sigil of ", "") : "?";
                ComicTheme.EnsureStyles();
                GUIStyle letter = ComicTheme.Badge;
                // ComicTheme.Badge is shared and resized here to 80% of the radius.
                letter.fontSize = Mathf.RoundToInt(r * 0.8f);
                ComicTheme.Label(new Rect(c.x - r, c.y - r * 0.55f, r * 2f, r * 1.1f), word.Substring(0, 1).ToUpperInvariant(), letter, ink);
            }
            // Reduced motion also drops the sparkles, leaving the emblem fully still.
            if (!still) Sparkles(a, tint, t, 4);
        }

        private static void BonusArt(Rect a, CardLook look, float t)
        {
            Vector2 c = a.center;
            Color tint = look.Tint;
            // Every bonus card gets the same nine slow rays behind its icon, turning at 8° a
            // second.
            Rays(c, tint, t, 9, a.width * 0.5f, 0.07f, 8f, a);
            switch (look.BonusKey)
            {
                case "cash":
                    for (int i = 0; i < 7; i++)
                    {
                        float phase = Mathf.Repeat(t * 0.6f + i * 0.143f, 1f);
                        // Coins are spread by (i × 47) mod (width − 60). Example: a 260-wide panel
                        // gives 235 mod 200 = 35 for i = 5, so that coin falls at a.x + 65. Each
                        // fades in over the first sixth of its fall and out over the last fifth.
                        Coin(new Vector2(a.x + 30f + i * 47f % (a.width - 60f), a.y + phase * a.height), 20f, Mathf.Abs(Mathf.Cos(t * 4f + i)), Mathf.Clamp01((1f - phase) * 5f) * Mathf.Clamp01(phase * 6f));
                    }
                    // The large centre coin spins by its face width and is big enough to show the
                    // "$".
                    Coin(c, 44f, Mathf.Abs(Mathf.Cos(t * 2f)), 1f);
                    break;
                case "chest":
                {
                    UIKit.Glow(new Rect(c.x - 90f, c.y - 60f, 180f, 120f), new Color(1f, 0.85f, 0.4f, 0.5f + 0.2f * Mathf.Sin(t * 5f)));
                    Rect body = new Rect(c.x - 46f, c.y - 6f, 92f, 46f);
                    UIKit.Fill(body, new Color(0.45f, 0.26f, 0.12f));
                    // The lid bobs up to 4 pixels above the chest body.
                    UIKit.Fill(new Rect(body.x, body.y - 22f - 4f * Mathf.Abs(Mathf.Sin(t * 3f)), body.width, 22f), new Color(0.55f, 0.32f, 0.15f));
                    UIKit.Frame(body, new Color(1f, 0.8f, 0.35f), 3f);
                    UIKit.Fill(new Rect(c.x - 7f, body.y - 4f, 14f, 16f), new Color(1f, 0.85f, 0.35f));
                    Sparkles(a, new Color(1f, 0.85f, 0.4f), t, 10);
                    break;
                }
                case "heal":
                {
                    // Raising the positive half of a sine to the sixth power gives a sharp beat
                    // with a long rest, enlarging the heart by up to 12%.
                    float pulse = 1f + 0.12f * Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * 6f)), 6f);
                    float s = 30f * pulse;
                    Color red = new Color(1f, 0.32f, 0.38f);
                    UIKit.Glow(new Rect(c.x - s * 2.4f, c.y - s * 1.7f, s * 4.8f, s * 3.4f), new Color(1f, 0.3f, 0.35f, 0.45f));
                    // The heart is a large diamond for the point, two glows and two smaller
                    // diamonds for the lobes, then a white cross on top.
                    CollectorCards.Diamond(new Vector2(c.x, c.y + s * 0.15f), s * 1.9f, red);
                    UIKit.Glow(new Rect(c.x - s * 1.05f, c.y - s * 0.95f, s * 1.2f, s * 1.2f), red);
                    UIKit.Glow(new Rect(c.x - s * 0.15f, c.y - s * 0.95f, s * 1.2f, s * 1.2f), red);
                    CollectorCards.Diamond(new Vector2(c.x - s * 0.45f, c.y - s * 0.38f), s * 0.95f, red);
                    CollectorCards.Diamond(new Vector2(c.x + s * 0.45f, c.y - s * 0.38f), s * 0.95f, red);
                    UIKit.Fill(new Rect(c.x - 4f, c.y - 12f, 8f, 26f), Color.white);
                    UIKit.Fill(new Rect(c.x - 13f, c.y - 3f, 26f, 8f), Color.white);
                    Motes(a, red, t, 8, -1f);
                    break;
                }
                case "reroll":
                    // Face values step three times a second through 1..6; the second die is two
                    // faces ahead.
                    Die(new Vector2(c.x - 40f, c.y), 50f, t * 90f, 1 + Mathf.FloorToInt(t * 3f) % 6);
                    Die(new Vector2(c.x + 40f, c.y + 6f), 50f, -t * 70f + 30f, 1 + Mathf.FloorToInt(t * 3f + 2f) % 6);
                    break;
                default: // skip
                    // Any other bonus key gets the skip picture: a tilted, rocking card under a
                    // red cross.
                    Rect card = new Rect(c.x - 30f, c.y - 42f, 60f, 84f);
                    Matrix4x4 restore = GUI.matrix;
                    // The card's tilt swings between -12° and -4°; the matrix is restored before
                    // the cross, so the cross stays upright.
                    GUI.matrix = restore * CollectorCards.Turn(-8f + 4f * Mathf.Sin(t * 2f), c);
                    UIKit.Fill(card, new Color(0.12f, 0.12f, 0.16f));
                    UIKit.Frame(card, new Color(0.8f, 0.8f, 0.85f), 2f);
                    GUI.matrix = restore;
                    Color x = new Color(1f, 0.25f, 0.25f);
                    Line(new Vector2(c.x - 40f, c.y - 40f), new Vector2(c.x + 40f, c.y + 40f), x, 7f);
                    Line(new Vector2(c.x + 40f, c.y - 40f), new Vector2(c.x - 40f, c.y + 40f), x, 7f);
                    break;
            }
        }

        private static void BoonArt(Rect a, CardLook look, UpgradeOption o, float t)
        {
            // A boon with a stat draws the shared torch art; otherwise a
            // simple flame on a pole.
            if (o?.Boon is StatType stat)
            {
                TorchBoonArt.Draw(a, stat, t);
                return;
            }
            Color tint = look.Tint;
            Vector2 c = new Vector2(a.center.x, a.y + a.height * 0.62f);
            // The pole runs from the flame centre to the panel's bottom edge.
            UIKit.Fill(new Rect(c.x - 6f, c.y, 12f, a.yMax - c.y), new Color(0.3f, 0.18f, 0.1f));
            UIKit.Fill(new Rect(c.x - 12f, c.y - 4f, 24f, 10f), new Color(0.45f, 0.3f, 0.15f));
            for (int i = 0; i < 6; i++)
            {
                // Each of the six flame layers flickers at its own rate, and higher layers are
                // smaller, whiter and sit higher.
                float flick = 1f + 0.18f * Mathf.Sin(t * (9f + i) + i * 1.3f);
                float s = (44f - i * 6f) * flick;
                Color core = Color.Lerp(tint, Color.white, i * 0.14f);
                UIKit.Glow(new Rect(c.x - s * 0.5f + Mathf.Sin(t * 7f + i) * 3f, c.y - s * 1.1f - i * 6f, s, s * 1.3f), new Color(core.r, core.g, core.b, 0.75f));
            }
            Motes(a, tint, t, 12, -1f);
        }

        // ---------- skin painter ----------
        /// <summary>One orbiting weapon in the hero's skin, shaded by its
        /// depth in the ring.</summary>
        internal static void Skin(Vector2 p, float size, float angle, BladeSkin skin, Color tint, float depth, int i, float t)
        {
            // Multiplies the colour by depth and keeps its alpha, so back weapons are darker but
            // not more transparent.
            Color shade(Color x) { return new Color(x.r * depth, x.g * depth, x.b * depth, x.a); }
            // fly is the caller's matrix; cases that rotate compose onto it, and it is restored at
            // the end whatever case ran.
            Matrix4x4 fly = GUI.matrix;

            switch (skin)
            {
                case BladeSkin.Chainsaw:
                {
                    Color orange = shade(new Color(1f, 0.47f, 0.08f));
                    Color dark = shade(new Color(0.09f, 0.09f, 0.1f));
                    Color steel = shade(new Color(0.75f, 0.77f, 0.8f));
                    Color rivet = shade(new Color(0.25f, 0.26f, 0.28f));
                    Color grit = shade(new Color(0.92f, 0.94f, 0.97f));
                    UIKit.Glow(new Rect(p.x - size * 0.7f, p.y - size * 0.7f, size * 1.4f, size * 1.4f), new Color(0f, 0f, 0f, 0.4f));
                    // The chainsaw is drawn pointing up and turned by the orbit angle, so every
                    // offset below is in that upright frame.
                    GUI.matrix = fly * CollectorCards.Turn(angle, p);
                    float cx = p.x, cy = p.y;
                    // BAR — a rounded steel bar over a dark rim.
                    UIKit.Fill(new Rect(cx - size * 0.13f, cy - size * 0.62f, size * 0.26f, size * 0.62f), rivet);
                    Octagon(new Vector2(cx, cy - size * 0.62f), size * 0.26f, rivet);
                    UIKit.Fill(new Rect(cx - size * 0.095f, cy - size * 0.62f, size * 0.19f, size * 0.62f), steel);
                    Octagon(new Vector2(cx, cy - size * 0.62f), size * 0.19f, steel);
                    // GROOVE + running teeth.
                    UIKit.Fill(new Rect(cx - size * 0.03f, cy - size * 0.42f, size * 0.06f, size * 0.24f), orange);
                    for (int j = 0; j < 5; j++)
                    {
                        // Teeth run up one side of the bar and down the other, all at 0.9 cycles a
                        // second.
                        float along = Mathf.Repeat(j / 5f + t * 0.9f, 1f);
                        UIKit.Fill(new Rect(cx - size * 0.16f, cy - size * (0.11f + 0.54f * along), size * 0.06f, size * 0.06f), grit);
                        UIKit.Fill(new Rect(cx + size * 0.1f, cy - size * (0.65f - 0.54f * along), size * 0.06f, size * 0.06f), grit);
                    }
                    // BODY — dark-shadowed on one side.
                    UIKit.Fill(new Rect(cx - size * 0.21f, cy - size * 0.04f, size * 0.42f, size * 0.38f), orange);
                    UIKit.Fill(new Rect(cx + size * 0.14f, cy - size * 0.04f, size * 0.07f, size * 0.38f), dark);
                    UIKit.Fill(new Rect(cx - size * 0.15f, cy + size * 0.13f, size * 0.09f, size * 0.17f), shade(new Color(0.95f, 0.93f, 0.86f)));
                    UIKit.Fill(new Rect(cx - size * 0.04f, cy - size * 0.04f, size * 0.17f, size * 0.15f), shade(new Color(0.2f, 0.21f, 0.23f)));
                    // GRIP — top spine plus the twin side arms.
                    UIKit.Fill(new Rect(cx - size * 0.32f, cy + size * 0.02f, size * 0.53f, size * 0.05f), dark);
                    UIKit.Fill(new Rect(cx - size * 0.32f, cy - size * 0.07f, size * 0.1f, size * 0.07f), dark);
                    UIKit.Fill(new Rect(cx - size * 0.13f, cy + size * 0.34f, size * 0.05f, size * 0.2f), dark);
                    UIKit.Fill(new Rect(cx + size * 0.08f, cy + size * 0.34f, size * 0.05f, size * 0.2f), dark);
                    UIKit.Fill(new Rect(cx - size * 0.13f, cy + size * 0.49f, size * 0.26f, size * 0.05f), dark);
                    break;
                }
                // A green bottle with a highlight.
                case BladeSkin.Glass:
                    // The bottle is turned an extra 20° off the orbit direction.
                    GUI.matrix = fly * CollectorCards.Turn(angle + 20f, p);
                    CollectorCards.Diamond(p, size * 0.9f, shade(new Color(0.45f, 0.8f, 0.45f, 0.85f)));
                    UIKit.Fill(new Rect(p.x - 1f, p.y - size * 0.45f, 2f, size * 0.5f), new Color(1f, 1f, 1f, 0.7f));
                    break;
                case BladeSkin.Stinger:
                    UIKit.Glow(new Rect(p.x - size * 0.6f, p.y - size * 0.75f, size * 0.6f, size * 0.5f), new Color(1f, 1f, 1f, 0.5f));
                    UIKit.Glow(new Rect(p.x, p.y - size * 0.75f, size * 0.6f, size * 0.5f), new Color(1f, 1f, 1f, 0.5f));
                    Octagon(p, size * 0.5f, shade(new Color(1f, 0.75f, 0.15f)));
                    UIKit.Fill(new Rect(p.x - size * 0.25f, p.y - size * 0.06f, size * 0.5f, size * 0.12f), new Color(0.05f, 0.04f, 0.02f));
                    UIKit.Fill(new Rect(p.x - size * 0.2f, p.y + size * 0.12f, size * 0.4f, size * 0.08f), new Color(0.05f, 0.04f, 0.02f));
                    break;
                case BladeSkin.Pin:
                    GUI.matrix = fly * CollectorCards.Turn(angle, p);
                    UIKit.Fill(new Rect(p.x - 1.5f, p.y - size * 0.6f, 3f, size * 1.1f), shade(new Color(0.85f, 0.87f, 0.92f)));
                    GUI.matrix = fly;
                    // The pin head is placed with Rot in the unturned frame, so it lands at the
                    // shaft's end; its colour steps through hues by index.
                    Octagon(p + Rot(new Vector2(0f, size * 0.55f), angle), size * 0.3f, shade(Color.HSVToRGB(Mathf.Repeat(i * 0.21f, 1f), 0.55f, 1f)));
                    break;
                case BladeSkin.Sign:
                    Octagon(p, size * 0.6f, shade(new Color(0.95f, 0.15f, 0.15f)));
                    Octagon(p, size * 0.48f, new Color(1f, 1f, 1f, 0.9f * depth));
                    Octagon(p, size * 0.42f, shade(new Color(0.95f, 0.15f, 0.15f)));
                    break;
                case BladeSkin.Mandible:
                    for (int j = -1; j <= 1; j += 2)
                    {
                        // Two pincers open and close at ±(18° ± 10°), each weapon out of step by
                        // its index.
                        GUI.matrix = fly * CollectorCards.Turn(angle + j * (18f + 10f * Mathf.Sin(t * 12f + i)), p);
                        UIKit.Fill(new Rect(p.x - 2.5f, p.y - size * 0.55f, 5f, size * 0.55f), shade(new Color(0.55f, 0.33f, 0.16f)));
                    }
                    break;
                case BladeSkin.Hook:
                case BladeSkin.SpectralHook:
                {
                    Color steel = skin == BladeSkin.Hook ? new Color(0.85f, 0.88f, 0.95f) : new Color(0.35f, 1f, 0.85f);
                    if (skin == BladeSkin.SpectralHook) UIKit.Glow(new Rect(p.x - size * 0.6f, p.y - size * 0.6f, size * 1.2f, size * 1.2f), new Color(steel.r, steel.g, steel.b, 0.5f));
                    UIKit.Fill(new Rect(p.x - 1.5f, p.y - size * 0.5f, 3f, size * 0.7f), shade(steel));
                    Line(new Vector2(p.x, p.y + size * 0.2f), new Vector2(p.x + size * 0.28f, p.y + size * 0.02f), shade(steel), 3f);
                    Line(new Vector2(p.x + size * 0.28f, p.y + size * 0.02f), new Vector2(p.x + size * 0.26f, p.y - size * 0.12f), shade(steel), 2.5f);
                    break;
                }
                case BladeSkin.Bone:
                    // Eight bone diamonds spin around the centre at 200° a second.
                    for (int j = 0; j < 8; j++) CollectorCards.Diamond(p + Rot(new Vector2(0f, size * 0.42f), j * 45f + t * 200f), size * 0.18f, shade(new Color(0.95f, 0.92f, 0.82f)));
                    Octagon(p, size * 0.45f, shade(new Color(0.92f, 0.88f, 0.78f)));
                    Octagon(p, size * 0.14f, new Color(0.3f, 0.25f, 0.2f, depth));
                    break;
                case BladeSkin.Ghost:
                    UIKit.Glow(new Rect(p.x - size * 0.8f, p.y - size * 0.5f, size * 1.6f, size), new Color(0.75f, 0.55f, 1f, 0.45f));
                    GUI.matrix = fly * CollectorCards.Turn(angle, p);
                    UIKit.Fill(new Rect(p.x - size * 0.12f, p.y - size * 0.5f, size * 0.24f, size), new Color(0.85f, 0.75f, 1f, 0.55f * depth));
                    break;
                case BladeSkin.Squeegee:
                    GUI.matrix = fly * CollectorCards.Turn(angle, p);
                    UIKit.Fill(new Rect(p.x - size * 0.5f, p.y - size * 0.08f, size, size * 0.16f), shade(new Color(0.1f, 0.1f, 0.1f)));
                    UIKit.Fill(new Rect(p.x - 2f, p.y, 4f, size * 0.5f), shade(new Color(1f, 0.85f, 0.15f)));
                    break;
                case BladeSkin.Cleaver:
                    GUI.matrix = fly * CollectorCards.Turn(angle, p);
                    UIKit.Fill(new Rect(p.x - size * 0.25f, p.y - size * 0.45f, size * 0.5f, size * 0.55f), shade(new Color(0.82f, 0.84f, 0.88f)));
                    UIKit.Fill(new Rect(p.x - size * 0.08f, p.y + size * 0.1f, size * 0.16f, size * 0.4f), shade(new Color(0.4f, 0.25f, 0.12f)));
                    break;
                case BladeSkin.Grenade:
                    Octagon(p, size * 0.5f, shade(new Color(0.35f, 0.5f, 0.22f)));
                    UIKit.Fill(new Rect(p.x - size * 0.1f, p.y - size * 0.42f, size * 0.2f, size * 0.12f), shade(new Color(0.6f, 0.6f, 0.62f)));
                    // The fuse spark is on for half of each third of a second, offset per weapon.
                    if (Mathf.Repeat(t * 3f + i * 0.3f, 1f) < 0.5f) UIKit.Glow(new Rect(p.x - 5f, p.y - size * 0.55f, 10f, 10f), new Color(1f, 0.4f, 0.2f, 0.9f));
                    break;
                case BladeSkin.PomPom:
                // Claw shares the pom-pom drawing.
                case BladeSkin.Claw:
                    for (int j = 0; j < 6; j++)
                    {
                        Vector2 q = p + Rot(new Vector2(0f, size * 0.2f), j * 60f + t * 90f);
                        Color col = j % 2 == 0 ? new Color(0.3f, 0.5f, 1f) : new Color(1f, 0.82f, 0.25f);
                        UIKit.Glow(new Rect(q.x - size * 0.32f, q.y - size * 0.32f, size * 0.64f, size * 0.64f), shade(col));
                    }
                    break;
                case BladeSkin.Reel:
                    Octagon(p, size * 0.55f, shade(new Color(0.08f, 0.08f, 0.1f)));
                    for (int j = 0; j < 3; j++) Octagon(p + Rot(new Vector2(0f, size * 0.2f), j * 120f + t * 150f), size * 0.12f, new Color(0.7f, 0.7f, 0.75f, depth));
                    break;
                case BladeSkin.Scrap:
                {
                    // The scrap panel's colour cycles through four choices by index, and the panel
                    // spins an extra 120° a second.
                    Color panel = (i % 4) switch { 0 => new Color(0.65f, 0.38f, 0.2f), 1 => new Color(0.6f, 0.62f, 0.66f), 2 => new Color(0.3f, 0.45f, 0.3f), _ => new Color(0.7f, 0.6f, 0.35f) };
                    GUI.matrix = fly * CollectorCards.Turn(angle + t * 120f, p);
                    UIKit.Fill(new Rect(p.x - size * 0.35f, p.y - size * 0.25f, size * 0.7f, size * 0.5f), shade(panel));
                    UIKit.Fill(new Rect(p.x - size * 0.35f, p.y - size * 0.25f, size * 0.7f, 2f), new Color(1f, 1f, 1f, 0.4f));
                    break;
                }
                default: // Blade and any other skin
                    GUI.matrix = fly * CollectorCards.Turn(angle, p);
                    CollectorCards.Diamond(p, size * 0.5f, shade(new Color(0.85f, 0.88f, 0.95f)));
                    UIKit.Fill(new Rect(p.x - size * 0.09f, p.y - size * 0.6f, size * 0.18f, size * 1.2f), shade(new Color(0.85f, 0.88f, 0.95f)));
                    break;
            }
            GUI.matrix = fly;
        }

        private static Vector2 Rot(Vector2 v, float degrees)
        {
            float rad = degrees * Mathf.Deg2Rad;
            float cos = Mathf.Cos(rad);
            float sin = Mathf.Sin(rad);
            // Turns v by the given degrees. Example: Rot((0, 10), 90) gives (-10, 0); with the
            // GUI's y axis down that is a clockwise turn on screen.
            return new Vector2(v.x * cos - v.y * sin, v.x * sin + v.y * cos);
        }

        private static void Octagon(Vector2 c, float size, Color col)
        {
            // A square at 83% of size laid over a diamond of size fills in the corners between
            // them, giving an eight-sided shape.
            float cut = size * 0.83f;
            UIKit.Fill(new Rect(c.x - cut * 0.5f, c.y - cut * 0.5f, cut, cut), col);
            CollectorCards.Diamond(c, size, col);
        }

        // ---------- line primitives ----------
        private static void Line(Vector2 a, Vector2 b, Color col, float thick)
        {
            Vector2 d = b - a;
            float mag = d.magnitude;
            // Segments shorter than half a pixel are skipped, which also avoids an undefined angle
            // for a zero-length segment.
            if (mag < 0.5f) return;
            Matrix4x4 restore = GUI.matrix;
            // Turns about the start point by the segment's angle, then fills a horizontal bar of
            // full length centred on the line.
            GUI.matrix = restore * CollectorCards.Turn(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, a);
            UIKit.Fill(new Rect(a.x, a.y - thick * 0.5f, mag, thick), col);
            GUI.matrix = restore;
        }

        /// <summary>A quick lightning bolt: a jagged core in the type's colour
        /// over a white wick, faded by alpha.</summary>
        private static void Lightning(Vector2 from, Vector2 to, Color tint, float alpha, System.Random rng)
        {
            Vector2 prev = from;
            // step is the unit perpendicular to the bolt, the direction each point is jittered in.
            Vector2 step = new Vector2(-(to - from).y, (to - from).x).normalized;
            const int segments = 7;
            for (int i = 1; i <= segments; i++)
            {
                float f = i / (float)segments;
                // Inner points move up to 12 pixels either side; the last point is left exact, so
                // the bolt always ends on its target.
                Vector2 p = Vector2.Lerp(from, to, f) + (i < segments ? step * ((float)rng.NextDouble() * 2f - 1f) * 12f : Vector2.zero);
                // A wide tinted stroke under a thin white one, both scaled by alpha.
                Line(prev, p, new Color(tint.r, tint.g, tint.b, 0.55f * alpha), 6f);
                Line(prev, p, new Color(1f, 1f, 1f, 0.95f * alpha), 2f);
                prev = p;
            }
        }

        // ---------- art primitives ----------
        /// <summary>Orbiting dots split around the mid-line by depth — drawn
        /// before the portrait for the back half, after for the front — so
        /// they circle BEHIND his shoulders and cross IN FRONT of them,
        /// instead of floating over a collar.</summary>
        private static void RingDots(Vector2 c, float rx, float ry, Color tint, float t, bool front)
        {
            for (int i = 0; i < 44; i++)
            {
                float ang = i * Mathf.PI * 2f / 44f + t * 0.8f;
                // Sine positive means the lower half of the ellipse on screen, which counts as the
                // front.
                if ((Mathf.Sin(ang) > 0f) == front)
                {
                    Vector2 p = c + new Vector2(Mathf.Cos(ang) * rx, Mathf.Sin(ang) * ry);
                    // Every fourth dot is brighter, and back dots are dimmed to 55%.
                    float a = (i % 4 == 0 ? 1f : 0.55f) * (front ? 1f : 0.55f);
                    UIKit.Glow(new Rect(p.x - 6f, p.y - 4f, 12f, 8f), new Color(tint.r, tint.g, tint.b, a));
                    UIKit.Fill(new Rect(p.x - 1.5f, p.y - 1.5f, 3f, 3f), new Color(1f, 1f, 1f, a * 0.8f));
                }
            }
        }

        private static void Circle(Vector2 c, float r, Color tint, int n, float turn, float dot, float alpha)
        {
            for (int i = 0; i < n; i++)
            {
                float ang = i * Mathf.PI * 2f / n + turn;
                Vector2 p = c + new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * r;
                // Every third dot is drawn at full alpha, the others at 60%.
                UIKit.Fill(new Rect(p.x - dot * 0.5f, p.y - dot * 0.5f, dot, dot), new Color(tint.r, tint.g, tint.b, alpha * (i % 3 == 0 ? 1f : 0.6f)));
            }
        }

        // Fan: a positive fan spreads the rays over an arc centred on
        // straight up, swaying gently; otherwise the rays make a full circle
        // turning at speed.
        private static void Rays(Vector2 c, Color tint, float t, int count, float len, float alpha, float speed, Rect clip, float fan = 0f)
        {
            Matrix4x4 restore = GUI.matrix;
            for (int i = 0; i < count; i++)
            {
                // With a fan, rays are spread evenly from -fan to +fan degrees, each swaying up to
                // 6°; the Max keeps a single ray from dividing by zero. Without one, count rays
                // are spaced round a full circle turning at speed degrees a second.
                float ang = fan > 0f ? -fan + 2f * fan * i / Mathf.Max(1, count - 1) + Mathf.Sin(t * 0.8f + i) * 6f : i * 360f / count + t * speed;
                // The ray points OUTWARD at angle ang (0° = up), so clamp its
                // reach by what's left between the origin and the clip edge
                // along its OWN direction.
                float rad = ang * Mathf.Deg2Rad;
                // Direction (sin, −cos) points up at 0° and turns clockwise, matching how the bar
                // below is turned.
                float cap = Mathf.Min(len, Reach(c, new Vector2(Mathf.Sin(rad), -Mathf.Cos(rad)), clip));
                float L = cap - 3f;
                // Three pixels are kept back from the clip edge, and rays with 4 or fewer pixels
                // left are skipped.
                if (L <= 4f) continue;
                GUI.matrix = restore * CollectorCards.Turn(ang, c);
                // The bar is drawn upward from the origin and turned about it, so it points along
                // the ray.
                UIKit.Fill(new Rect(c.x - 5f, c.y - L, 10f, L), new Color(tint.r, tint.g, tint.b, alpha));
            }
            GUI.matrix = restore;
        }

        /// <summary>How far a ray from c travels along dir before leaving r.</summary>
        private static float Reach(Vector2 c, Vector2 dir, Rect r)
        {
            // Takes the nearest wall the ray meets along each axis; components smaller than 1e-4
            // are ignored so a flat direction cannot divide by near zero.
            float k = float.MaxValue;
            if (dir.x > 1e-4f) k = Mathf.Min(k, (r.xMax - c.x) / dir.x);
            else if (dir.x < -1e-4f) k = Mathf.Min(k, (r.x - c.x) / dir.x);
            // Example: c = (100, 100), dir = (0, −1) and a rect whose top is at y = 20 give k =
            // (20 − 100) / −1 = 80.
            if (dir.y > 1e-4f) k = Mathf.Min(k, (r.yMax - c.y) / dir.y);
            else if (dir.y < -1e-4f) k = Mathf.Min(k, (r.y - c.y) / dir.y);
            // A start outside the rect can give a negative distance, which is clamped to 0.
            return Mathf.Max(0f, k);
        }

        private static void Motes(Rect a, Color tint, float t, int n, float dir)
        {
            for (int i = 0; i < n; i++)
            {
                // Each mote's column and speed come from its index times a fixed fraction, wrapped
                // to 0..1, so motes stay spread across the panel.
                float seed = Mathf.Repeat(i * 0.618f, 1f);
                float phase = Mathf.Repeat(t * (0.25f + 0.2f * seed) + seed, 1f);
                float x = a.x + 10f + seed * (a.width - 20f) + Mathf.Sin(t * 2f + i) * 6f;
                // A negative dir makes motes rise from the bottom; every caller here passes −1.
                float y = dir < 0f ? a.yMax - 6f - phase * (a.height - 12f) : a.y + 6f + phase * (a.height - 12f);
                // Brightness follows a half sine over the phase, so each mote fades in and out
                // instead of appearing at the edge.
                float alpha = Mathf.Sin(phase * Mathf.PI);
                UIKit.Glow(new Rect(x - 5f, y - 5f, 10f, 10f), new Color(tint.r, tint.g, tint.b, 0.8f * alpha));
                UIKit.Fill(new Rect(x - 1f, y - 1f, 2f, 2f), new Color(1f, 1f, 1f, alpha));
            }
        }

        private static void Sparkles(Rect a, Color tint, float t, int n)
        {
            for (int i = 0; i < n; i++)
            {
                // Positions are fixed per index from two fixed fractions wrapped to 0..1; only the
                // twinkle changes over time.
                float sx = Mathf.Repeat(i * 0.7548776f, 1f);
                float sy = Mathf.Repeat(i * 0.5698403f, 1f);
                // Only the positive half of the sine shows, so each sparkle is dark for about half
                // its cycle.
                float twinkle = Mathf.Max(0f, Mathf.Sin(t * (2f + sx * 2f) + i * 1.7f));
                Vector2 p = new Vector2(a.x + 10f + sx * (a.width - 20f), a.y + 8f + sy * (a.height - 16f));
                float s = 4f + 6f * twinkle;
                UIKit.Fill(new Rect(p.x - s, p.y - 0.75f, s * 2f, 1.5f), new Color(1f, 1f, 1f, twinkle));
                UIKit.Fill(new Rect(p.x - 0.75f, p.y - s, 1.5f, s * 2f), new Color(1f, 1f, 1f, twinkle));
                UIKit.Glow(new Rect(p.x - s, p.y - s, s * 2f, s * 2f), new Color(tint.r, tint.g, tint.b, 0.5f * twinkle));
            }
        }

        private static void Coin(Vector2 c, float size, float face, float alpha)
        {
            Color gold = new Color(1f, 0.8f, 0.25f, alpha);
            // face is the coin's edge-on factor from 0 to 1; the 3-pixel minimum keeps an edge-on
            // coin visible.
            float w = Mathf.Max(3f, size * face);
            UIKit.Glow(new Rect(c.x - size, c.y - size, size * 2f, size * 2f), new Color(1f, 0.8f, 0.3f, 0.35f * alpha));
            UIKit.Fill(new Rect(c.x - w * 0.5f, c.y - size * 0.5f, w, size), gold);
            UIKit.Fill(new Rect(c.x - w * 0.5f, c.y - size * 0.5f, w, 2f), new Color(1f, 1f, 0.8f, alpha));
            // The "$" appears only on large coins turned more than halfway toward the viewer.
            if (face > 0.5f && size > 30f)
            {
                EnsureStyles();
                // big is shared, so its size is set from the coin each time.
                big.fontSize = Mathf.RoundToInt(size * 0.7f);
                UIKit.Outlined(new Rect(c.x - size, c.y - size * 0.5f, size * 2f, size), "$", big, new Color(1f, 0.95f, 0.7f, alpha), new Color(0.45f, 0.28f, 0.05f, alpha), 1.5f);
            }
        }

        private static void Die(Vector2 c, float size, float angle, int pips)
        {
            Matrix4x4 restore = GUI.matrix;
            GUI.matrix = restore * CollectorCards.Turn(angle, c);
            // The shadow is drawn in the same turned frame, offset 3 right and 4 down.
            UIKit.Fill(new Rect(c.x - size * 0.5f + 3f, c.y - size * 0.5f + 4f, size, size), new Color(0f, 0f, 0f, 0.4f));
            UIKit.Fill(new Rect(c.x - size * 0.5f, c.y - size * 0.5f, size, size), new Color(0.95f, 0.95f, 0.92f));
            UIKit.Frame(new Rect(c.x - size * 0.5f, c.y - size * 0.5f, size, size), new Color(0.6f, 0.6f, 0.65f), 2f);
            float o = size * 0.27f, ps = size * 0.16f;
            Color pip = new Color(0.15f, 0.12f, 0.2f);
            void Pip(float x, float y) { UIKit.Fill(new Rect(c.x + x - ps * 0.5f, c.y + y - ps * 0.5f, ps, ps), pip); }
            // Odd counts get the centre pip, two or more a diagonal, four or more the other
            // diagonal, six the middle pair. Example: 5 gives the centre plus four corners.
            if (pips % 2 == 1) Pip(0f, 0f);
            if (pips >= 2) { Pip(-o, -o); Pip(o, o); }
            if (pips >= 4) { Pip(o, -o); Pip(-o, o); }
            if (pips == 6) { Pip(-o, 0f); Pip(o, 0f); }
            // The matrix is restored so the next die or shape is not drawn in this die's turned
            // frame.
            GUI.matrix = restore;
        }
    }
}
