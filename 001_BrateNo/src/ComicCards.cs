/*
 * Turns each level-up UpgradeOption into a comic-book card face and draws it with IMGUI. Build
 * reads the option's CardLook and dispatches on its CardKind to Weapon, Sigil, Perk or Ability,
 * falling back to Plain's description split. Each result is cached per option as a CardFace.
 * Layout measures a face's title and body for a card width, and Measure folds those maxima across
 * a hand so that Height and Draw can give every card the same layout. Draw works only during
 * repaint: it paints the art, masthead, paper panel, frame, crest and ingredient plate in that
 * order. Static dictionaries cache loaded art and track missing art, and ResetStatics empties them
 * when the subsystems register.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Color = UnityEngine.Color;

namespace BrateNo
{
    // The comic-book card face. One flat tree: a full-bleed illustration under an ink
    // frame, a rarity-colored masthead, and a torn paper panel below the art. A taller
    // card grows the ART between ArtMin and ArtPref; the paper keeps its measured height.
    public static class ComicCards
    {
        /// <summary>
        /// True only for CardStyle 0; any other setting leaves this face off.
        /// </summary>
        public static bool On => GameSettings.CardStyle == 0;  // Settings persists the choice

        /// <summary>
        /// Runs at SubsystemRegistration, so the art caches, the missing-art bookkeeping and the
        /// one-time overflow flag start empty on each play session, even with domain reload
        /// disabled. The per-option faces table is not cleared here.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { bespoke.Clear(); missingSince.Clear(); reported.Clear(); overflowReported = false; }

        static Color Ink => ComicTheme.Ink;
        /// <summary>
        /// Shorthand for ComicTheme.A; every call below pairs a colour with an alpha.
        /// </summary>
        static Color A(Color c, float a) => ComicTheme.A(c, a);

        // Per-option cache, so a face is built once per option.
        static readonly ConditionalWeakTable<UpgradeOption, CardFace> faces = new ConditionalWeakTable<UpgradeOption, CardFace>();

        /// <summary>
        /// The frame nests inward as a 4 px ink outline, a 7 px rarity band and a 2 px ink rule.
        /// </summary>
        const float Outer = 4f, Band = 7f, Rule = 2f;                 // the frame's bands
        /// <summary>
        /// Must stay Outer + Band + Rule (4 + 7 + 2 = 13) so the paper starts exactly inside the
        /// ink rule. It is also reused as a small x offset in the masthead chip and the special
        /// box.
        /// </summary>
        const float Edge = 13f;                                       // band plus rule: the panel's inset
        const float Mast = 40f;                                       // arc header height
        /// <summary>
        /// Draw clamps the art's height into this range, so the art is never shorter than 160 px or
        /// taller than 250 px.
        /// </summary>
        const float ArtPref = 250f, ArtMin = 160f;                    // the art's share of the gap
        const float PaperTop = 24f, PadX = 16f, TitleGap = 12f;
        /// <summary>
        /// Reused as the level badge's disc size and as the crest's inset from the card's right
        /// edge.
        /// </summary>
        const float Bottom = 30f;                                     // badges, crest, corner pegs, CATCH start
        /// <summary>
        /// Height never returns less than MinHeight. MaxHeight is the size the art shrinks toward,
        /// but a hand with long text can still exceed it.
        /// </summary>
        public const float MinHeight = 600f, MaxHeight = 640f;
        const float IconW = 28f, IconGap = 8f, BadgeW = 70f, RowGap = 6f;

        /// <summary>
        /// GetValue calls Build once per option instance and keeps the face only while the option
        /// lives. The face is therefore a snapshot: player state read during Build, such as weapon
        /// levels and perk ranks, is not refreshed for the same option object.
        /// </summary>
        public static CardFace Face(UpgradeOption o) => faces.GetValue(o, Build);

        // The colour an event wears: the rarity ladder's EPIC band at an evolve's II, its
        // LEGENDARY band at an evolve's III and on ascent, yellow for a hero's transformation.
        public static Color EventColor(CardMilestone m)
        {
            // Every milestone not named below falls to Rarity[2], including EvolveII, Awakens and
            // None.
            switch (m)
            {
                case CardMilestone.EvolveIII: case CardMilestone.Ascends: return ComicTheme.Rarity[3];
                case CardMilestone.Transformation:                        return ComicTheme.Yellow;
                default:                                                  return ComicTheme.Rarity[2];
            }
        }

        // Warns once per session about a card taller than MaxHeight allows.
        static bool overflowReported;

        // ---------------------------------------------------------------
        // Content: every UpgradeOption kind.
        // ---------------------------------------------------------------

        static CardFace Build(UpgradeOption o)
        {
            // The look supplies the kind, tint, chip and hero. Its title wins over the option's.
            CardLook look = UpgradeCards.Look(o);
            // The title loses a trailing " Lv n" before cleaning, so "Flame Whip Lv 3" becomes
            // "Flame Whip". The ribbon starts as the upper-cased rarity name, and a milestone can
            // replace it after the content is built.
            var f = new CardFace
            {
                Look = look, Kind = look.Kind, Rarity = o.Rarity,
                Category = look.Tint,
                Title = Clean(LevelSuffix.Replace(look.Title ?? o.Title ?? "", "")),
                Chip = look.Chip, Ribbon = o.Rarity.ToString().ToUpperInvariant()
            };
            // "any" is the hero token in art keys when the look has no hero, e.g.
            // "hero_any_ability_art".
            string hero = look.Hero != null ? look.Hero.Id : "any";

            // Content readers touch live player state and catalogues, so each one runs guarded.
            try
            {
                // A kind not listed here leaves the face empty, and the fallback after the try
                // fills it from the description.
                switch (look.Kind)
                {
                    // These three kinds share Weapon, which tells them apart by the option's key
                    // prefix and by the Signature kind.
                    case CardKind.Fusion: case CardKind.FusionLevel: case CardKind.Signature:
                        Weapon(o, f, hero); break;
                    case CardKind.Sigil:
                        Sigil(o, f); break;
                    case CardKind.Perk:
                        Perk(o, f, hero); break;
                    case CardKind.Ability:
                        Ability(o, f, hero); break;
                    case CardKind.Boon:
                        // A boon's own label replaces the rarity word when the option has one.
                        f.Ribbon = o.Label ?? f.Ribbon;
                        // A boon tied to a stat gets that stat's lower-cased art key, e.g. a stat
                        // named X gives "torch_boon_x_art". An untyped boon gets the shared torch
                        // art.
                        f.ArtKey = o.Boon is StatType b ? "torch_boon_" + b.ToString().ToLowerInvariant() + "_art" : "torch_boon_art";
                        Plain(o, f); break;
                    case CardKind.Bonus:
                        // Bonus art comes straight from the look's BonusKey.
                        f.ArtKey = "bonus_" + look.BonusKey + "_art";
                        Plain(o, f); break;
                }
            }
            catch (Exception e)
            {
                // Content that throws must never blank a card.
                UnityEngine.Debug.LogException(e);
                // Clearing the partial text makes the face look empty, so the check below rebuilds
                // it from the plain description. ArtKey, Badge, Chip and Milestone set before the
                // throw are kept.
                f.Benefits.Clear(); f.Special = f.Catch = f.Footer = null;
            }

            // A face whose content fell through (or threw above) shows the plain description.
            if (f.Benefits.Count == 0 && f.Special == null) Plain(o, f);

            // Completes wins over Advances. Only Completes sets the flag that turns the recipe
            // plate from the muted "Toward" line into the yellow COMPLETES plate.
            if (o.Completes != null) { f.Recipe = o.Completes.Name; f.Completes = true; }
            else if (o.Advances != null) { f.Recipe = o.Advances.Name; }
            // This applies only when the content set no art key. A key "a:b" gives "card_a_b_art",
            // and a null key gives "card_other_art".
            f.ArtKey ??= "card_" + (o.Key ?? "other").Replace(':', '_').ToLowerInvariant() + "_art";
            // This runs after the content because Weapon, Sigil, Perk and Ability set the
            // milestone. Any milestone other than None replaces the ribbon.
            f.Ribbon = f.Milestone switch
            {
                CardMilestone.EvolveII => "EVOLUTION II",
                CardMilestone.EvolveIII => "EVOLUTION III",
                CardMilestone.Awakens => "AWAKENING",
                CardMilestone.Ascends => "ASCENSION",
                CardMilestone.Transformation => "TRANSFORMATION",
                _ => f.Ribbon
            };
            // Ability marks its level-5 mastery as Ascends to borrow that crest and colour, so the
            // ribbon is corrected after the switch.
            if (f.Kind == CardKind.Ability && f.Milestone == CardMilestone.Ascends) f.Ribbon = "MASTERY"; // mastery is not ascension
            return f;
        }

        // The description's first line is the benefit; the remaining lines join into the footer.
        static void Plain(UpgradeOption o, CardFace f)
        {
            // Clearing first means a second call, after content already added rows, never
            // duplicates them.
            f.Benefits.Clear();
            var rest = new StringBuilder();
            foreach (var line in Lines(o.Description))
            {
                // Recipe lines are skipped because the recipe has its own plate, driven by
                // Completes and Advances.
                if (line.StartsWith("Toward:") || line.StartsWith("COMPLETES:")) continue;
                // Only the first surviving line becomes a benefit row. "+10%
                // damage\nStacks\nToward: X" gives the row "+10% damage" and the footer "Stacks".
                if (f.Benefits.Count == 0) AddLine(f, line, ComicTheme.IconFor(line));
                else rest.Append(rest.Length > 0 ? " " : "").Append(line);
            }
            // A footer set earlier by content is kept.
            if (rest.Length > 0 && f.Footer == null) f.Footer = rest.ToString();
        }

        // One weapon at the level a pick takes it to: a new fusion, a fusion level, or the
        // hero's signature weapon, whose level can evolve the fusions it is paired with.
        static void Weapon(UpgradeOption o, CardFace f, string hero)
        {
            string key = o.Key ?? "";
            bool isNew = key.StartsWith("new:");
            // The type name follows either the four-character "new:" prefix or a six-character
            // prefix for a level-up.
            string typeName = key.Substring(isNew ? 4 : 6);
            WeaponCatalog.Entry entry = null;
            // The last catalogue entry whose type name matches wins. With no match the face stays
            // empty and Build falls back to Plain.
            foreach (var e in WeaponCatalog.All) if (e.Type.Name == typeName) entry = e;
            if (entry == null) return;

            CardLook look = f.Look;
            var def = look.Hero;
            var player = Player.Instance;
            var inv = player != null ? player.Weapons : null;
            // With no player or inventory the weapon counts as unowned, at level 0.
            Weapon have = inv != null ? inv.Get(entry.Type) : null;
            int oldLevel = have != null ? have.Level : 0;
            // A new pick starts at 1, and an owned level-3 weapon shows LV 4.
            int newLevel = isNew ? 1 : oldLevel + 1;
            Weapon sig = def != null && inv != null && def.WeaponType != null ? inv.Get(def.WeaponType) : null;
            // The signature level defaults to 1 when there is no hero definition, inventory or
            // owned signature weapon.
            int sigLevel = sig != null ? sig.Level : 1;
            string nextDesc = isNew ? entry.Description : have != null ? have.NextLevelDescription : "";

            // The signature branch ends in its own return; fusion cards continue below it.
            if (look.Kind == CardKind.Signature)
            {
                f.Title = have != null ? have.DisplayName : entry.Name;
                f.Badge = "LV " + newLevel;
                f.Chip = "SIGNATURE";
                f.ArtKey = "hero_" + hero + "_signature_art";
                AddList(f, nextDesc);
                var evolves = new StringBuilder();
                int count = 0, anchor = 0, soon = 0;
                // Signature weapons are skipped. Every other owned weapon with a fusion on this
                // hero's table is checked against the signature's rise.
                if (def != null && inv != null) foreach (var oth in inv.Weapons)
                {
                    if (oth == null || oth.Signature) continue;
                    Fusion fus = FusionCards.For(def.Id, oth.GetType()); // null: the type is on no fusion table of this hero
                    if (fus == null) continue;
                    // Stage is asked twice with the same weapon level, once at the current
                    // signature level and once at newLevel, so any rise is due to this pick alone.
                    int was = FusionCards.Stage(oth.Level, sigLevel, fus.MaxStage);
                    int now = FusionCards.Stage(oth.Level, newLevel, fus.MaxStage);
                    if (now <= was)
                    {
                        // Still below stage II: hint at it in the footer.
                        if (was < 2 && fus.MaxStage >= 2) soon++;
                        continue;
                    }
                    // The anchor keeps the highest stage reached. One fusion reaching III makes
                    // the whole card EvolveIII.
                    count++; anchor = Mathf.Max(anchor, now);
                    evolves.Append(evolves.Length > 0 ? "\n" : "")
                            .Append("<b>" + fus.Name + " " + FusionCards.Roman(now) + ":</b> "
                                    + FusionCards.StageText(FusionCards.Get(fus.Id), now));
                }
                if (count > 0)
                {
                    f.Milestone = anchor >= 3 ? CardMilestone.EvolveIII : CardMilestone.EvolveII;
                    f.SpecialLabel = count == 1 ? "EVOLVES A FUSION" : string.Format("EVOLVES {0} FUSIONS", count);
                    f.Special = evolves.ToString();
                }
                else if (soon > 0 && newLevel < 4) f.Footer = "At Lv 4 your fusion" + (soon > 1 ? "s reach" : " reaches") + " stage II.";
                return;
            }

            // Fusions are 1:1 with weapons, so the weapon type on a card finds the one fusion it belongs to.
            Fusion fusion = def != null ? FusionCards.For(def.Id, entry.Type) : null;
            FusionCards.Entry block = fusion != null ? FusionCards.Get(fusion.Id) : null;
            int max = fusion != null ? fusion.MaxStage : 3;
            f.Title = fusion != null ? fusion.Name : entry.Name;
            f.WeaponName = entry.Name;
            f.SignatureName = def != null ? def.WeaponName : null;
            // The art key uses the fusion id after its first dot: id "a.b" gives
            // "hero_<hero>_fusion_b_art". An id with no dot gives IndexOf -1 + 1 = 0, which keeps
            // the whole id.
            f.ArtKey = fusion != null
                ? "hero_" + hero + "_fusion_" + fusion.Id.Substring(fusion.Id.IndexOf('.') + 1) + "_art"
                : "weapon_" + typeName.ToLowerInvariant() + "_art";

            if (isNew)
            {
                // Strip a leading "Name: " from the blurb.
                f.Badge = "NEW";
                f.Chip = "NEW FUSION";
                string blurb = block != null ? block.Blurb : entry.Description;
                // "Ember Lance: burns foes" under the title "Ember Lance" becomes "Burns foes".
                // Index Title.Length + 2 is the first character after ": ".
                if (blurb.StartsWith(f.Title + ": "))
                    blurb = char.ToUpperInvariant(blurb[f.Title.Length + 2]) + blurb.Substring(f.Title.Length + 3);
                AddLine(f, blurb, ComicTheme.IconFor(blurb));
                // A catalogue weapon with no fusion block gets just its blurb row.
                if (block == null) return;
                if (!string.IsNullOrEmpty(block.Cost)) f.Catch = Clean(block.Cost);
                // This is the stage a fresh level-1 weapon reaches at the current signature level.
                // At II or above the special box says so, and only III stays in the footer.
                int now = FusionCards.Stage(1, sigLevel, max);
                var evolves = new StringBuilder();
                if (now >= 2) { f.SpecialLabel = "STARTS AT STAGE II"; f.Special = block.Two; }
                else evolves.Append("<b>II</b> at Lv 4: " + block.Two);
                if (max >= 3 && block.Three != null)
                    evolves.Append(evolves.Length > 0 ? "\n" : "")
                           .Append("<b>III</b> at Lv 8" + (sigLevel < 4 ? " and signature Lv 4" : "") + ": " + block.Three);
                if (evolves.Length > 0) f.Footer = evolves.ToString();
                return;
            }

            // A level-up: a stage change becomes the card's milestone.
            int oldStage = FusionCards.Stage(oldLevel, sigLevel, max);
            int newStage = FusionCards.Stage(newLevel, sigLevel, max);
            f.Badge = "LV " + newLevel;
            // The chip shows the stage after this pick in Roman numerals.
            f.Chip = "FUSION " + FusionCards.Roman(newStage);
            AddList(f, nextDesc);
            if (newStage > oldStage)
            {
                f.Milestone = newStage >= 3 ? CardMilestone.EvolveIII : CardMilestone.EvolveII;
                f.SpecialLabel = "EVOLVES TO STAGE " + FusionCards.Roman(newStage);
                // The generic line covers a fusion without a block, or a stage with no authored
                // text.
                f.Special = FusionCards.StageText(block, newStage) ?? "Stronger in every way.";
            }
            else if (block != null && newStage < max)
            {
                // The next threshold waits on the weapon or the signature.
                int at = newStage == 1 ? 4 : 8;
                string also = newStage == 2 && sigLevel < 4 ? " and signature Lv 4" : "";
                f.Footer = string.Format("<b>{0}</b> at Lv {1}{2}: {3}",
                    FusionCards.Roman(newStage + 1), at, also, FusionCards.StageText(block, newStage + 1));
            }
        }

        // A sigil: the awaken (3 owned) and ascend (6 owned) breakpoints head the card,
        // otherwise the progress names the next target and the footer previews it.
        static void Sigil(UpgradeOption o, CardFace f)
        {
            StatType stat = f.Look.Stat;
            f.Chip = "SIGIL";
            f.ArtKey = "sigil_" + stat.ToString().ToLowerInvariant() + "_art";
            var lines = Lines(o.Description);
            // The first description line takes the stat's icon rather than a keyword guess.
            if (lines.Count > 0) AddLine(f, lines[0], ComicTheme.IconFor(stat));
            // The sigil's name is cut from its title, so "Sigil of the Storm" becomes "STORM".
            string upper = (o.Title ?? "").Replace("Sigil of the ", "").Replace("Sigil of ", "").ToUpperInvariant();
            string now = SigilEffects.Describe(stat, 1), two = SigilEffects.Describe(stat, 2);
            // This counts the stacks owned once this pick is taken: one owned gives after = 2,
            // shown as "2 / 3 TO AWAKEN".
            int after = SigilEffects.Stacks(stat) + 1;
            // A stat with no awaken text keeps just its chip, art and first line.
            if (now == null) return;
            // Breakpoint 1 means this pick is the third stack. The footer then previews the ascend
            // at 6.
            if (o.Breakpoint == 1)
            {
                f.Milestone = CardMilestone.Awakens;
                f.SpecialLabel = upper + " AWAKENS";
                f.Special = Capital(now);
                f.Have = f.Need = 3;
                f.Progress = string.Format("{0} / {1}  AWAKENED", 3, 3);
                if (two != null) f.Footer = string.Format("<b>At {0}:</b> {1}", 6, two);
            }
            else if (o.Breakpoint == 2)
            {
                // Breakpoint 2 means this pick is the sixth stack.
                f.Milestone = CardMilestone.Ascends;
                f.SpecialLabel = upper + " ASCENDS";
                f.Special = Capital(two);
                f.Have = f.Need = 6;
                f.Progress = string.Format("{0} / {1}  ASCENDED", 6, 6);
            }
            else if (after < 3)
            {
                f.Have = after; f.Need = 3;
                f.Progress = string.Format("{0} / {1}  TO AWAKEN", after, 3);
                f.Footer = string.Format("<b>At {0}:</b> {1}", 3, now);
            }
            else if (two != null && after < 6)
            {
                f.Have = after; f.Need = 6;
                f.Progress = string.Format("{0} / {1}  TO ASCEND", after, 6);
                f.Footer = string.Format("<b>At {0}:</b> {1}", 6, two);
            }
            else f.Footer = string.Format("{0} owned  ·  fully {1}", after, two != null ? "ascended" : "awakened");
        }

        // A perk as the hero's kit finds it. Ranked perks show rank n of max in the footer.
        static void Perk(UpgradeOption o, CardFace f, string hero)
        {
            // The perk id is whatever follows "perk:". Any other key leaves id null, and the face
            // falls back to Plain.
            string id = (o.Key ?? "").StartsWith("perk:") ? o.Key.Substring(5) : null;
            var def = f.Look.Hero;
            PerkDefinition p = null;
            // The last perk in the hero's kit with that id wins.
            if (def != null && id != null) foreach (var d in def.Perks) if (d.Id == id) p = d;
            if (p == null) return;
            f.ArtKey = "hero_" + hero + "_perk_" + p.Id + "_art";
            string path = string.IsNullOrEmpty(p.Path) ? null : p.Path.ToUpperInvariant();
            // A transformation chip shows the path alone, or TRANSFORMATION when there is no path.
            // Other perks show "PERK · PATH", or just PERK.
            f.Chip = o.Transformation ? path ?? "TRANSFORMATION" : "PERK" + (path != null ? "  ·  " + path : "");
            AddLine(f, p.Description, ComicTheme.IconFor(p.Description));
            if (!string.IsNullOrEmpty(p.Catch)) f.Catch = Clean(p.Catch);
            if (o.Transformation)
            {
                f.Milestone = CardMilestone.Transformation;
                // The perks this pick hides, against the kit's perk list.
                var retires = new List<string>();
                // Lists the other perks whose HiddenBy names this one. Taking this perk would hide
                // them.
                foreach (var d in def.Perks)
                    if (d != p && Array.IndexOf(d.HiddenBy, p.Id) >= 0) retires.Add(d.Name);
                if (retires.Count > 0) f.Footer = "<b>Locks out:</b> " + string.Join(", ", retires);
            }
            else if (p.MaxRank > 1)
            {
                var kit = Player.Instance != null ? Player.Instance.Kit : null;
                // The next rank is the owned rank plus one: owning rank 1 of 3 gives "Rank 2 of
                // 3", and no kit counts as rank 0.
                int rank = (kit != null ? kit.Rank(p.Id) : 0) + 1;
                f.Footer = string.Format("Rank {0} of {1}", rank, p.MaxRank);
            }
            // On the live kit of this hero, its own progress toward the perk.
            var dh = DoctrineHost.Instance;
            // Progress text is added only when the DoctrineHost's kit belongs to this very hero
            // definition. Otherwise it is "", and the footer is left as it was.
            string toward = dh != null && dh.Kit != null && ReferenceEquals(dh.Kit.Definition, def) ? dh.Toward(p) : "";
            // Joins onto an existing rank or lock-out footer with " · ".
            if (toward.Length > 0) f.Footer = f.Footer != null ? f.Footer + "  ·  " + toward : toward;
        }

        // The hero's ability at its next level: the per-level list, the unlock it reaches
        // (awakens at 3, mastered at 5), and the next unlock ahead in the footer.
        static void Ability(UpgradeOption o, CardFace f, string hero)
        {
            var def = f.Look.Hero;
            var kit = Player.Instance != null ? Player.Instance.Kit : null;
            // The live kit's track wins. Without a player the hero's default track stands in.
            var track = kit != null ? kit.AbilityTrack : AbilityLevels.For(hero);
            // A look with no level shows level 2.
            int level = f.Look.Level > 0 ? f.Look.Level : 2;
            f.Title = def != null && def.AbilityName != null ? def.AbilityName : f.Title;
            f.Badge = "LV " + level;
            f.Chip = "ABILITY";
            f.ArtKey = "hero_" + hero + "_ability_art";

            // The per-level gains are split into rows, one per comma-separated item.
            AddList(f, track.Each);
            string unlock = AbilityLevels.UnlockName(track, level);
            if (unlock != null)
            {
                // Level 3 reads "AWAKENS: NAME" and level 5 "MASTERED: NAME". Other levels show
                // the bare unlock name.
                f.SpecialLabel = (level == 5 ? "MASTERED: " : level == 3 ? "AWAKENS: " : "") + unlock.ToUpperInvariant();
                f.Special = AbilityLevels.UnlockText(track, level);
                // Level 5 uses Ascends for the crest, and Build later renames its ribbon MASTERY.
                if (level == 3) f.Milestone = CardMilestone.Awakens;
                else if (level == 5) f.Milestone = CardMilestone.Ascends;
            }
            // The next unlock backs the footer ("Lv 5: Name: ...").
            for (int l = level + 1; l <= 5 && f.Footer == null; l++)
            {
                string nxt = AbilityLevels.UnlockName(track, l);
                if (nxt != null) f.Footer = string.Format("<b>Lv {0}:</b> {1}: {2}", l, nxt, AbilityLevels.UnlockText(track, l));
            }
            // The progress row draws five discs and fills one for each level.
            f.Have = level; f.Need = 5;
            f.Progress = level >= 5 ? string.Format("LV {0} / {1}  MASTERED", level, 5) : string.Format("LV {0} / {1}", level, 5);
        }

        // ---------------------------------------------------------------
        // Text discipline
        // ---------------------------------------------------------------

        static readonly Regex Markup = new Regex("</?(color|size)[^>]*>", RegexOptions.Compiled);
        /// <summary>
        /// Matches a trailing " Lv n" after whitespace, removed from titles. Markup removes only
        /// colour and size tags, so the &lt;b&gt; tags built into footers survive.
        /// </summary>
        static readonly Regex LevelSuffix = new Regex("\\s+Lv \\d+$", RegexOptions.Compiled);
        static readonly Regex Spaces = new Regex("[ \\t]{2,}", RegexOptions.Compiled);

        // Colour and size markup never reaches a label, and double spaces collapse.
        static List<string> Lines(string text)
        {
            var list = new List<string>();
            // Null or empty text yields no lines.
            if (string.IsNullOrEmpty(text)) return list;
            // Tags are stripped before the split on '\n'. Clean's Trim then also drops any '\r'
            // left at a line end.
            foreach (string raw in Markup.Replace(text, "").Split('\n'))
            {
                string line = Clean(raw);
                if (line.Length > 0) list.Add(line); // an empty line never reaches a row
            }
            return list;
        }

        // Strips markup and collapses spaces; null becomes "".
        static string Clean(string s) => string.IsNullOrEmpty(s) ? s ?? "" : Spaces.Replace(Markup.Replace(s, ""), " ").Trim();

        // A list joined with ", " is split and each segment gets its own row and icon,
        // so one listed keyword never tints the whole joined string.
        static void AddList(CardFace f, string list)
        {
            // A null list cleans to "", so nothing is added. The split is on ", " exactly, and
            // empty segments are dropped.
            foreach (string part in Clean(list).Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries))
            {
                string p = part.Trim().TrimEnd('.');
                // Drops trailing periods and capitalises each part: "+5% speed, longer reach."
                // gives "+5% speed" and "Longer reach".
                if (p.Length != 0) AddLine(f, char.ToUpperInvariant(p[0]) + p.Substring(1), ComicTheme.IconFor(p));
            }
        }
        static void AddLine(CardFace f, string text, ComicIcon icon)
        {
            text = Clean(text);
            if (text.Length == 0) return;
            // A text of 30 characters or fewer is big and keeps its icon. Longer text drops to
            // body style behind a plain dot.
            bool big = text.Length <= 30;       // one short stat is the headline
            f.Benefits.Add(new CardFace.Row { Text = text, Icon = big ? icon : ComicIcon.Dot, Big = big });
        }

        // Special prose is authored lower-case ("knockback", "+7% damage").
        static string Capital(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
        // Breaks a name at the space nearest its middle.
        static string TwoLines(string s)
        {
            // Searches for the space nearest the midpoint, keeping the earlier one on a tie.
            // "FROST BITE LANCE" (16, mid 8) has spaces at 5 and 10, and the distances 3 vs 2 pick
            // 10: "FROST BITE\nLANCE". A name with no space is returned unchanged.
            int split = s.Length / 2, best = -1;
            for (int i = 0; i < s.Length; i++)
                if (s[i] == ' ' && (best < 0 || Mathf.Abs(i - split) < Mathf.Abs(best - split))) best = i;
            return best >= 0 ? s.Substring(0, best) + "\n" + s.Substring(best + 1) : s;
        }

        // ---------------------------------------------------------------
        // Layout and drawing
        // ---------------------------------------------------------------

        static float TextWidth(float cw) => cw - 2 * (Edge + PadX); // the paper's text column

        static void Layout(CardFace f, float cw)
        {
            // Measurement is redone only when the width changes. A face drawn at one width keeps
            // its heights.
            if (Mathf.Approximately(f.measuredFor, cw)) return;
            // Styles must exist before ComicTheme.Height can measure with them.
            ComicTheme.EnsureStyles();
            f.measuredFor = cw;
            float text = TextWidth(cw);
            // The title is never under 46 px, and it loses BadgeW of width when a level badge sits
            // beside it.
            f.titleH = Mathf.Max(46f, ComicTheme.Height(f.Title, ComicTheme.Title, text - (f.Badge != null ? BadgeW : 0)));
            float bodyH = 0f;
            foreach (var row in f.Benefits)
            {
                // Each row is at least one icon tall, measured in its own style within the width
                // left of the icon column.
                row.H = Mathf.Max(IconW, ComicTheme.Height(row.Text, row.Big ? ComicTheme.Benefit : ComicTheme.Text, text - (IconW + IconGap)));
                bodyH += row.H + RowGap;
            }
            // These gaps must match PaperPanel: PadX before the special box and 10 before the
            // catch.
            if (f.Special != null) bodyH += PadX + SpecialHeight(f, text);
            if (f.Catch != null) bodyH += 10f + CatchHeight(f, text);
            float foot = 0f;
            // The 32 for the recipe plate and IconW for the disc row match the steps PaperPanel
            // takes when it draws them.
            if (f.Recipe != null) foot += 32f;
            if (f.Need > 0) foot += IconW;
            if (f.Footer != null) foot += ComicTheme.Height(f.Footer, ComicTheme.Small, text);
            f.footH = foot;
            // The footer's 10 px gap counts only when a footer exists. footH is kept apart so
            // PaperPanel can anchor the footer to the panel's bottom.
            f.bodyH = bodyH + (foot > 0 ? 10f + foot : 0f);
        }

        /// <summary>
        /// 18 px leave room for the tab that straddles the box top, and 8 px pad the bottom. The
        /// width minus 26 matches the special label's width in PaperPanel.
        /// </summary>
        static float SpecialHeight(CardFace f, float w) => 18f + ComicTheme.Height(f.Special, ComicTheme.Text, w - 26f) + 8f;
        /// <summary>
        /// At least 38 px, with text measured 54 px narrower to clear the red stripe.
        /// </summary>
        static float CatchHeight(CardFace f, float w) => Mathf.Max(38f, ComicTheme.Height(CatchText(f), ComicTheme.Catch, w - 54f) + 14f);
        static string CatchText(CardFace f) => "<b>CATCH:</b> " + f.Catch;

        // Feeds the two-pass card layout: max of length-driven sizes across the hand.
        public static void Measure(UpgradeOption o, float cw, ref float titleH, ref float bodyH)
        {
            CardFace f = Face(o);
            Layout(f, cw);
            // Callers start both totals at zero, or at a floor, and call this for each card in the
            // hand. Every card is then drawn with the tallest title and body.
            titleH = Mathf.Max(titleH, f.titleH);
            bodyH = Mathf.Max(bodyH, f.bodyH);
        }

        /// <summary>
        /// Everything but the art, which is 132 + titleH + bodyH: 2·13 + 40 + 24 + 12 + 30 = 132.
        /// </summary>
        static float Rest(float titleH, float bodyH) => 2 * Edge + Mast + PaperTop + titleH + TitleGap + bodyH + Bottom;

        // The card's height for a hand: everything but the art, plus the art between ArtMin
        // and ArtPref. A hand whose text leaves less than ArtMin under MaxHeight is reported once.
        public static float Height(float titleH, float bodyH)
        {
            // With titleH 46 and bodyH 200, rest is 378. The gap 262 clamps to 250, and the height
            // is max(600, 628) = 628.
            float rest = Rest(titleH, bodyH);
            // With rest 500, even the 160 px art needs 660 > 640. That is logged once per session,
            // and the card still grows to 660.
            if (rest + ArtMin > MaxHeight && !overflowReported)
            {
                overflowReported = true;
                UnityEngine.Debug.LogWarning(string.Format(
                    "[Cards] A level-up hand needs {0:0} px of card (the most is {1:0}): its longest text wants shorter copy.", rest + ArtMin, MaxHeight));
            }
            return Mathf.Max(MinHeight, rest + Mathf.Clamp(MaxHeight - rest, ArtMin, ArtPref));
        }

        public static void Draw(Rect r, UpgradeOption o, int index, float titleH, float bodyH, float t, float hover = 0f, bool focused = false)
        {
            // Layout and input events are skipped. Fills and frames are repaint work only.
            if (Event.current.type != EventType.Repaint) return;   // fills and frames are repaint work
            CardFace f = Face(o);
            // Layout uses the card's actual width, which becomes cached for the face.
            Layout(f, r.width);
            // hover and focus lift the card 8 px
            float lift = Mathf.Max(hover, focused ? 1f : 0f);
            // Lift is the stronger of hover and focus. The whole card rises by up to 8 px.
            var c = new Rect(r.x, r.y - 8f * lift, r.width, r.height);
            Color rc = ComicTheme.RarityColor(f.Rarity);
            // The drop shadow falls further and darkens as the card lifts.
            UIKit.Fill(new Rect(c.x + 7, c.y + 9 + 6 * lift, c.width, c.height), new Color(0f, 0f, 0f, 0.45f + 0.12f * lift));
            if (focused) {
                // The focus ring is ink, with a yellow ring 2.5 px inside it.
                UIKit.Fill(CollectorCards.Inset(c, -10f), Ink);
                UIKit.Fill(CollectorCards.Inset(c, -7.5f), ComicTheme.Yellow);
            }
            if (lift > 0) UIKit.Frame(CollectorCards.Inset(c, -3f), A(Ink, lift), 3f);

            // The card starts as solid ink. Each later layer paints over it, so the order of the
            // calls below decides what shows on top.
            UIKit.Fill(c, Ink);
            var paper = CollectorCards.Inset(c, Edge);
            // The art takes what the measured gap leaves, between ArtMin and ArtPref.
            float art = Mathf.Clamp(c.height - Rest(titleH, bodyH), ArtMin, ArtPref);
            var mast = new Rect(paper.x, paper.y, paper.width, Mast);
            var artR = new Rect(paper.x, mast.yMax, paper.width, art);
            var panel = new Rect(paper.x, artR.yMax, paper.width, paper.yMax - artR.yMax);

            // The panel's torn rim reaches up over the art, and the frame covers every edge. The
            // crest and ingredient plate come last so they overlap the masthead, art and paper.
            Art(artR, f, o, t);
            Masthead(mast, f, rc);
            PaperPanel(panel, f, titleH, rc, t);
            Frame(c, rc);
            if (f.Milestone != CardMilestone.None) Crest(c, f, t);
            Ingredients(artR, f, t);
            // A negative index hides the key cap. Index 0 shows "1".
            if (index >= 0)
            {
                ComicTheme.KeyCap(new Rect(c.center.x - 19, c.yMax - 22, 38, 38), (index + 1).ToString(), focused);
                if (focused) KeyNote(c, "ENTER", true);
            }
        }

        // A yellow key hint beside the card's number key.
        public static void KeyNote(Rect card, string text, bool right = false)
        {
            if (Event.current.type != EventType.Repaint) return;
            ComicTheme.EnsureStyles();
            var style = ComicTheme.Chip;
            style.fontSize = 13;
            float cw = ComicTheme.Width(text, style) + PadX;
            // The note sits 26 px either side of the card's centre, clearing the 38 px key cap at
            // its bottom edge.
            var rr = new Rect(right ? card.center.x + 26 : card.center.x - 26 - cw, card.yMax - TitleGap, cw, 22);
            ComicTheme.Plate(rr, ComicTheme.Yellow, Rule);
            ComicTheme.Label(rr, text, style, Ink);
        }

        // ink outline, rarity band, ink rule, and a diamond at each corner
        static void Frame(Rect c, Color rc)
        {
            // The outline, band and rule sit at insets 0, 4 and 11 px, so the paper at inset 13
            // begins just inside the rule.
            UIKit.Frame(c, Ink, Outer);
            var band = CollectorCards.Inset(c, Outer);
            UIKit.Frame(band, rc, Band);
            // A translucent white strip lights the band's top edge.
            UIKit.Fill(new Rect(band.x, band.y, band.width, Rule), A(Color.white, 0.35f));
            var rule = CollectorCards.Inset(c, Outer + Band);
            UIKit.Frame(rule, Ink, Rule);
            foreach (var corner in new[] { new Vector2(rule.x, rule.y), new Vector2(rule.xMax, rule.y), new Vector2(rule.x, rule.yMax), new Vector2(rule.xMax, rule.yMax) })
                CollectorCards.Diamond(corner, 18f, Ink);
        }

        static void Masthead(Rect m, CardFace f, Color rc)
        {
            UIKit.Fill(m, rc);
            UIKit.Fade(new Rect(m.x, m.y, m.width, m.height * 0.6f), UIKit.Side.Top, A(Color.white, 0.22f));
            UIKit.Fill(new Rect(m.x, m.yMax - Rule - 1, m.width, Rule + 1), Ink);
            // When a milestone crest is drawn, 56 px are reserved at the right.
            float crest = f.Milestone != CardMilestone.None ? 56f : 0f;   // clears the crest burst
            var chip = ComicTheme.Chip;
            // The chip text fits within 55% of the masthead width minus the crest room, at 13 px
            // down to 10 px.
            ComicTheme.Fit(chip, f.Chip, m.width * 0.55f - crest, 13, 10);
            float cw = ComicTheme.Width(f.Chip, chip) + 34;
            // The plate is right-aligned 8 px from the edge, left of the crest's room, and 24 px
            // tall.
            var plate = new Rect(m.xMax - 8 - crest - cw, m.y + 7, cw, PaperTop);
            // the reward path stamp: ink plate, tinted disc, paper text
            ComicTheme.Plate(plate, Ink, 0f);
            ComicTheme.InkDisc(new Vector2(plate.x + Edge, plate.center.y), 7f, f.Category, Rule);
            ComicTheme.Label(new Rect(plate.x + 22, plate.y, cw - 26, plate.height), f.Chip, chip, ComicTheme.Paper);
            // the rarity word, fitted into the room left of the chip
            ComicTheme.Fit(ComicTheme.Ribbon, f.Ribbon, plate.x - m.x - 18, 22, 11);
            ComicTheme.Label(new Rect(m.x + 10, m.y, m.width, m.height - Rule), f.Ribbon, ComicTheme.Ribbon, Ink);
        }

        static void Art(Rect a, CardFace f, UpgradeOption o, float t)
        {
            Color tint = f.Category;
            // Milestone cards and strong looks get a wider, brighter burst.
            bool claim = f.Milestone != CardMilestone.None || f.Look.Strong;
            UIKit.Fill(a, Color.Lerp(Ink, tint, 0.42f));
            // the burst eases behind the subject so landmark cards feel authored
            var sun = new Vector2(a.center.x, a.y + a.height * 0.6f);
            bool still = GameSettings.ReducedMotion;
            // The burst pulses by ±3% unless reduced motion is on.
            float reach = a.width * (claim ? 1.9f : 1.5f) * (still ? 1f : 1f + 0.03f * Mathf.Sin(t * 1.3f));
            ComicTheme.BurstIn(a, sun, reach, A(Color.Lerp(tint, Color.white, 0.35f), claim ? 0.45f : 0.28f));
            ComicTheme.Tex(a, ComicTheme.Halftone, A(Color.Lerp(tint, Color.white, 0.55f), 0.45f));
            var art = Bespoke(f.ArtKey);
            // A bespoke texture replaces the procedural art, emblem and outline entirely.
            if (art != null) GUI.DrawTexture(a, art, ScaleMode.ScaleAndCrop);
            else
            {
                // No hand-drawn piece: content with neither a picture nor a hero portrait
                // wears an emblem under the generic art.
                if ((f.Kind == CardKind.Fusion || f.Kind == CardKind.FusionLevel || f.Kind == CardKind.Signature || f.Kind == CardKind.Perk || f.Kind == CardKind.Ability)
                    && !UpgradeCards.HasPicture(f.Look, o) && UpgradeCards.Portrait(f.Look.Hero) == null)
                    Emblem(a, f, t);
                // The outline is set only around this call, and finally resets it even if
                // ArtContent throws. Other callers of ArtContent then draw without it.
                UpgradeCards.InkOutline = 3f;
                try { UpgradeCards.ArtContent(a, f.Look, o, t, false); }
                finally { UpgradeCards.InkOutline = 0f; }
            }
            if (f.Milestone != CardMilestone.None)                        // a slow ribbon sweep
            {
                Color ec = EventColor(f.Milestone);
                // The sheen's UV offset scrolls with time unless reduced motion is on. The
                // height/width ratio keeps the texture unstretched.
                CollectorCards.Tex(a, CardArt.Sheen, new Rect(still ? 0.15f : -t * 0.5f, 0f, 1f, a.height / a.width), A(ec, 0.45f));
            }
            UIKit.Vignette(a, A(Ink, 0.5f));
        }

        // Loaded art by key, and the bookkeeping for art that is missing.
        static readonly Dictionary<string, Texture2D> bespoke = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Holds the unscaled time at which each key's emblem was first drawn.
        /// </summary>
        static readonly Dictionary<string, float> missingSince = new Dictionary<string, float>();
        /// <summary>
        /// Each key's warning is logged at most once.
        /// </summary>
        static readonly HashSet<string> reported = new HashSet<string>();

        static void Emblem(Rect a, CardFace f, float t)
        {
            var focus = new Vector2(a.center.x, a.y + a.height * 0.55f);
            if (f.WeaponName != null)                                     // weapon cards wear their own glyphs
            {
                // Weapon cards show their element glyph at 96 px in place of the hero initial.
                ComicTheme.WeaponGlyph(new Rect(focus.x - 48, focus.y - 48, 96, 96), f.Look.Element, f.Look.Skin, f.Category, t);
            }
            else
            {
                ComicTheme.InkDisc(focus, 50f, f.Category, 4f);
                var style = ComicTheme.Badge;
                style.fontSize = 54;
                // The emblem letter is the hero name's first character, or "?" without one.
                string mark = f.Look.Hero != null && !string.IsNullOrEmpty(f.Look.Hero.Name) ? f.Look.Hero.Name.Substring(0, 1) : "?";
                ComicTheme.Label(new Rect(focus.x - 50, focus.y - 50, 100, 100), mark, style, Ink);
            }
            // A missing picture is a content bug, not a draw-time error: say so once,
            // in the editor or a debug build, after it has been missing for five seconds.
            if (!missingSince.TryGetValue(f.ArtKey, out float since)) missingSince[f.ArtKey] = Time.unscaledTime;
            else if (Time.unscaledTime - since > 5f
                && (Application.isEditor || UnityEngine.Debug.isDebugBuild) && reported.Add(f.ArtKey))
                UnityEngine.Debug.LogWarning("[Cards] \"" + f.Title + "\" has no picture: nothing at Resources/CardArt/" + f.ArtKey + " and no hero portrait after 5 s. Showing its emblem.");
        }

        static Texture2D Bespoke(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // Resources.Load returns null for a missing asset, and that null is cached too, so a
            // miss is not reloaded every frame until ResetStatics runs.
            if (!bespoke.TryGetValue(key, out var t)) bespoke[key] = t = Resources.Load<Texture2D>("CardArt/" + key); // a miss is cached as null
            return t;
        }

        static void Crest(Rect c, CardFace f, float t)                    // a restrained flourish
        {
            Color ec = EventColor(f.Milestone);
            // The crest sits 30 px in from the card's right edge and 26 px down, over the masthead
            // room Masthead leaves clear.
            var center = new Vector2(c.xMax - Bottom, c.y + 26);
            bool still = GameSettings.ReducedMotion;
            // The size pulses by ±4% and the rotation swings by ±4° around -10°. Both are held
            // still under reduced motion.
            float reach = 92f * (still ? 1f : 1f + 0.04f * Mathf.Sin(t * 5f));
            Matrix4x4 save = GUI.matrix;
            // The rotation is applied on top of the saved matrix, which is restored at the end so
            // later drawing is not turned.
            GUI.matrix = save * CollectorCards.Turn(still ? -10f : -10f + 4f * Mathf.Sin(t * 1.7f), center);
            ComicTheme.Starburst(new Rect(center.x - reach * 0.5f, center.y - reach * 0.5f, reach, reach), ec, 3.5f);
            // The mark is II or III for evolves, "!!" for Ascends, and "!" for Awakens and
            // Transformation.
            string mark = f.Milestone == CardMilestone.EvolveII ? "II" : f.Milestone == CardMilestone.EvolveIII ? "III" : f.Milestone == CardMilestone.Ascends ? "!!" : "!";
            var style = ComicTheme.Badge;
            style.fontSize = mark.Length >= 3 ? 24 : 30;            // "III" needs the smaller size to fit the burst
            // The 80 px label is centred on the crest: Mast, which is 40, serves as half its
            // width.
            ComicTheme.Label(new Rect(center.x - Mast, center.y - 22, 80, 44), mark, style, Ink);
            GUI.matrix = save;
        }

        static void PaperPanel(Rect p, CardFace f, float titleH, Color rc, float t)
        {
            // the torn rim's pattern follows the title, so each card tears its own way
            float paint = Mathf.Repeat((f.Title ?? "").Length * 0.137f, 1f);
            // The fill starts 6 px down, and the two torn rims drawn just above it cover the gap
            // and reach into the art.
            UIKit.Fill(new Rect(p.x, p.y + 6, p.width, p.height - 6), ComicTheme.Paper);
            // The shadow rim starts 3 px higher than the paper rim, so a dark sliver shows along
            // the tear.
            ComicTheme.TornEdge(p.x, p.y - Edge, p.width, ComicTheme.PaperShadow, paint);
            ComicTheme.TornEdge(p.x, p.y - 10, p.width, ComicTheme.Paper, paint);
            ComicTheme.GrainIn(new Rect(p.x, p.y + 6, p.width, p.height - 6), A(ComicTheme.PaperShadow, 0.6f));

            float x = p.x + PadX;
            float w = p.width - 2 * PadX;
            float y = p.y + PaperTop;
            // the title leaves room for the level badge
            var tr = new Rect(x, y, w - (f.Badge != null ? BadgeW : 0), titleH);
            // The title is drawn twice, first as a rarity-tinted copy offset by 2.5 px as a drop
            // shadow.
            ComicTheme.Label(new Rect(tr.x + 2.5f, tr.y + 2.5f, tr.width, tr.height), f.Title, ComicTheme.Title, A(Color.Lerp(rc, Ink, 0.15f), 0.9f));
            ComicTheme.Label(tr, f.Title, ComicTheme.Title, Ink);
            // The badge is centred 30 px inside the right padding, on the title's vertical middle.
            if (f.Badge != null) LevelBadge(new Vector2(p.xMax - PadX - Bottom, y + titleH * 0.5f), f.Badge);
            y += titleH + 4f;
            UIKit.Fill(new Rect(x, y, w, 3), Ink);
            y += 8f;

            foreach (var row in f.Benefits)
            {
                var style = row.Big ? ComicTheme.Benefit : ComicTheme.Text;
                if (row.Icon != ComicIcon.None) ComicTheme.Icon(new Rect(x, y + 1, IconW - 2, IconW - 2), row.Icon);
                // Big rows nudge up 1 px and body rows down 2 px to line up with the icon.
                ComicTheme.Label(new Rect(x + IconW + IconGap, y + (row.Big ? -1 : 2), w - (IconW + IconGap), row.H + 4), row.Text, style, Ink);
                y += row.H + RowGap;
            }
            if (f.Special != null)
            {
                // The special box's spacing mirrors the Layout sum. The tab straddles the box's
                // top edge by 12 px.
                y += PadX;
                float sh = SpecialHeight(f, w);
                var sp = new Rect(x, y, w, sh);
                // A special box without a milestone takes the EvolveII colour.
                Color ev = EventColor(f.Milestone == CardMilestone.None ? CardMilestone.EvolveII : f.Milestone);
                UIKit.Fill(new Rect(sp.x + 3, sp.y + 4, sp.width, sp.height), A(Ink, 0.25f));
                ComicTheme.Plate(sp, Color.Lerp(ComicTheme.Paper, ev, 0.24f), 2.5f);
                var tab = ComicTheme.Tab;
                ComicTheme.Fit(tab, f.SpecialLabel, w - 50, 15, 11);                     // shrink-to-fit (Tab)
                float tw = ComicTheme.Width(f.SpecialLabel, tab) + 22;
                var rr = new Rect(x + 10, y - TitleGap, tw, PaperTop);
                ComicTheme.Plate(rr, ev, Rule);
                ComicTheme.Label(rr, f.SpecialLabel, tab, Ink);
                ComicTheme.Label(new Rect(x + Edge, y + PadX, w - 26, sh - 18), f.Special, ComicTheme.Text, Ink);
                y += sh;
            }
            if (f.Catch != null)
            {
                y += 10f;
                // The catch box uses CatchHeight, as Layout does. Its red stripe is 36 px with an
                // ink rule.
                float ch = CatchHeight(f, w);
                var cr = new Rect(x, y, w, ch);
                ComicTheme.Plate(cr, Color.Lerp(ComicTheme.Paper, ComicTheme.CatchRed, 0.08f), 2.5f);
                var stripe = new Rect(cr.x + 2.5f, cr.y + 2.5f, 36, cr.height - 5f);
                UIKit.Fill(stripe, ComicTheme.CatchRed);
                UIKit.Fill(new Rect(stripe.xMax, stripe.y, 2.5f, stripe.height), Ink);
                var bang = ComicTheme.Badge;
                bang.fontSize = 26;
                ComicTheme.Label(stripe, "!", bang, ComicTheme.Paper);
                ComicTheme.Label(new Rect(cr.x + 46, cr.y + 7, w - 54, ch - TitleGap), CatchText(f), ComicTheme.Catch, ComicTheme.CatchRed);
            }

            // bottom-anchored end of the panel
            float by = p.yMax - Bottom - f.footH;
            if (f.Recipe != null)
            {
                var plate = new Rect(x, by, w, 26);
                if (f.Completes)
                {
                    ComicTheme.Plate(plate, ComicTheme.Yellow, Rule);
                    ComicTheme.Icon(new Rect(plate.x + 6, plate.y + 3, 20, 20), ComicIcon.Luck);
                    var tab = ComicTheme.Tab;
                    string text = "COMPLETES:  " + f.Recipe.ToUpperInvariant();
                    // The COMPLETES text fits within w - 40, at 15 px down to 10 px.
                    ComicTheme.Fit(tab, text, w - Mast, 15, 10);
                    ComicTheme.Label(new Rect(plate.x + 30, plate.y, w - 36, plate.height), text, tab, Ink);
                }
                else
                {
                    CollectorCards.Diamond(new Vector2(plate.x + 9, plate.center.y), 14, Ink);
                    CollectorCards.Diamond(new Vector2(plate.x + 9, plate.center.y), 8, ComicTheme.Yellow);
                    ComicTheme.Label(new Rect(plate.x + 22, plate.y + 2, w - 22, plate.height), "<b>Toward:</b> " + f.Recipe, ComicTheme.Small, ComicTheme.Muted);
                }
                by += 32;
            }
            if (f.Need > 0)
            {
                // The discs sit 23 px apart, filled for the first Have of Need. Have 2 of Need 3
                // draws two tinted discs and one paper disc.
                for (int n = 0; n < f.Need; n++)
                    ComicTheme.InkDisc(new Vector2(x + 10 + n * 23, by + TitleGap), 9.5f,
                        n < f.Have ? Color.Lerp(f.Category, Color.white, 0.1f) : ComicTheme.Paper, 2.5f);
                var counter = ComicTheme.Sticker;
                counter.fontSize = 14;
                // The progress text starts just past the last disc.
                ComicTheme.Label(new Rect(x + 10 + f.Need * 23, by + 1, w, 22), f.Progress, counter, Ink);
                by += IconW;
            }
            if (f.Footer != null) ComicTheme.Label(new Rect(x, by, w, f.footH), f.Footer, ComicTheme.Small, ComicTheme.Muted);
        }

        static void LevelBadge(Vector2 c, string text)
        {
            // a drop shadow under a yellow ink disc
            ComicTheme.Disc(c + new Vector2(Rule + 1, Rule + 2), Bottom, A(Ink, 0.45f));
            ComicTheme.InkDisc(c, Bottom, ComicTheme.Yellow, Rule + 1);
            var style = ComicTheme.Badge;
            // A "LV n" badge stacks a small "LV" over the big number, so "LV 12" shows "12". Other
            // badges, like "NEW", fit 46 px at 18 px down to 11 px.
            if (text.StartsWith("LV "))
            {
                var small = ComicTheme.BadgeSmall;
                small.fontSize = 12;
                ComicTheme.Label(new Rect(c.x - Bottom, c.y - 22, 60, PadX), "LV", small, Ink);
                style.fontSize = 26;
                ComicTheme.Label(new Rect(c.x - Bottom, c.y - 10, 60, Bottom), text.Substring(3), style, Ink);
            }
            else
            {
                ComicTheme.Fit(style, text, 46, 18, 11);
                ComicTheme.Label(new Rect(c.x - Bottom, c.y - 15, 60, Bottom), text, style, Ink);
            }
        }

        // The ingredient plate on the art's foot edge: the weapon's glyph and name, a yellow
        // plus, and the hero's head and signature weapon name.
        static void Ingredients(Rect art, CardFace f, float t)
        {
            // Only fusion and fusion-level cards set WeaponName. Signature and other cards show no
            // ingredient plate.
            if (f.WeaponName == null) return;
            // Names wear two lines, broken at the space nearest their middle.
            string one = TwoLines(f.WeaponName.ToUpperInvariant());
            string two = TwoLines((f.SignatureName ?? "").ToUpperInvariant());
            var style = ComicTheme.Sticker;
            // The fixed room covers the glyph, plus disc and gaps, with another 34 px for the hero
            // head when there is a signature name.
            float charm = 86f + (two.Length > 0 ? 34f : 0f) + 10f;  // glyphs, plus and gaps
            float avail = art.width - TitleGap - charm;             // room left for the two names
            style.fontSize = 13;
            float nw = ComicTheme.Width(one, style), sw = ComicTheme.Width(two, style);
            if (nw + sw > avail)
            {
                // shrink the names to fit, down to 10
                style.fontSize = Mathf.Max(10, Mathf.FloorToInt(13 * avail / (nw + sw)));
                nw = ComicTheme.Width(one, style);
                sw = ComicTheme.Width(two, style);
            }
            float bw = charm + nw + sw;
            // The plate is centred on the art and starts 26 px above its foot, so its 40 px
            // overlap the paper's torn edge.
            var plate = new Rect(art.center.x - bw * 0.5f, art.yMax - 26, bw, Mast);
            UIKit.Fill(new Rect(plate.x + 3, plate.y + 4, plate.width, plate.height), A(Ink, 0.45f));
            ComicTheme.Plate(plate, ComicTheme.Paper, 2.5f);
            float x = plate.x + 8;
            float gy = plate.center.y - 14;
            ComicTheme.WeaponGlyph(new Rect(x, gy, IconW, IconW), f.Look.Element, f.Look.Skin, f.Category, t);
            x += 34;
            ComicTheme.Label(new Rect(x, plate.y, nw + 4, plate.height), one, style, Ink);
            x += nw + 10;
            var plus = new Vector2(x + TitleGap, plate.center.y);
            ComicTheme.InkDisc(plus, 11f, ComicTheme.Yellow, Rule);
            UIKit.Fill(new Rect(plus.x - 1.5f, plus.y - 6, 3, 12), Ink);
            UIKit.Fill(new Rect(plus.x - 6, plus.y - 1.5f, 12, 3), Ink);
            x += 34;
            // Without a signature name the plate ends after the plus, and there is no head or
            // second name.
            if (two.Length == 0) return;
            HeroHead(new Rect(x, gy, IconW, IconW), f.Look.Hero);
            x += 34;
            ComicTheme.Label(new Rect(x, plate.y, sw + 4, plate.height), two, style, Ink);
        }

        // The hero's portrait crop, else the hero name's initial on an accent plate.
        static void HeroHead(Rect r, CharacterDefinition def)
        {
            // The plate takes the hero's accent lightened by 35%, or paper shadow when there is no
            // hero.
            ComicTheme.Plate(r, def != null ? Color.Lerp(def.Accent, Color.white, 0.35f) : ComicTheme.PaperShadow, 2);
            var plate = CollectorCards.Inset(r, 2);
            var por = UpgradeCards.Portrait(def);
            // Crops a window 0.36 wide and 0.46 tall, starting at (0.32, 0.52) in the portrait's
            // normalized coordinates.
            if (por != null) GUI.DrawTextureWithTexCoords(plate, por, new Rect(0.32f, 0.52f, 0.36f, 0.46f), true);
            else if (def != null && !string.IsNullOrEmpty(def.Name))
            {
                var style = ComicTheme.Badge;
                style.fontSize = 16;
                ComicTheme.Label(plate, def.Name.Substring(0, 1), style, Ink);
            }
        }
    }
}
