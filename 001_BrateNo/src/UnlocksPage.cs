/*
 * Draws the unlocks page with IMGUI: a title, a summary line of hero, vault and relic counts, then
 * a hero panel and a vault panel side by side. Draw returns whatever UIKit.Button reports for
 * BACK. The time spent on the page, passed in as onPage, drives staggered fade and slide-in
 * animations through Appear. Styles are built lazily once, and the vault panel refills two shared
 * static item lists on every call. Item tiles report hover so a detail strip at the foot of the
 * vault describes the item under the cursor, and Padlock and Shade are public helpers for locked
 * icons and darkened 3D models.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    public static class UnlocksPage
    {
        private static readonly Color Gold = new Color(1f, 0.85f, 0.35f);
        private static readonly Color Muted = new Color(0.8f, 0.72f, 0.6f);
        private static readonly Color Dim = new Color(0.55f, 0.52f, 0.5f);
        /// <summary>
        /// Locked tiles use this near-black, 90% opaque backdrop in place of HudKit.Slab; Alpha
        /// scales its 0.9 rather than replacing it.
        /// </summary>
        private static readonly Color LockedSlab = new Color(0.05f, 0.045f, 0.06f, 0.9f);

        // Flat dark colour used to shade locked characters into solid silhouettes.
        private static readonly Color Silhouette = new Color(0.035f, 0.035f, 0.045f);

        /// <summary>
        /// Vault grid width; both Rows and the tile placement in DrawVault divide by it, so
        /// changing it reflows both item groups together.
        /// </summary>
        private const int VaultColumns = 3;

        /// <summary>
        /// Built by EnsureStyles; header doubles as the built flag, so the other styles are only
        /// valid once header is non-null.
        /// </summary>
        private static GUIStyle header;
        private static GUIStyle sectionHead;
        private static GUIStyle groupHead;
        private static GUIStyle tileName;
        private static GUIStyle tileText;
        private static GUIStyle tileSmall;
        private static GUIStyle tileRight;
        private static GUIStyle itemName;
        private static GUIStyle itemSub;

        /// <summary>
        /// Runs at play start, also when domain reload is off, so styles from a previous session
        /// are rebuilt; clearing header alone is enough because EnsureStyles checks only it.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { header = null; }

        /// <summary>
        /// Only plays the click sound; everything the page shows is read fresh in Draw.
        /// </summary>
        public static void Open() { Sfx.Play(SfxId.Click, 0.6f, 1f, 0.06f); }

        private static void EnsureStyles()
        {
            if (header != null) return;
            header = GameFonts.Shout(new GUIStyle(UIKit.Label) { fontSize = 44, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Overflow });
            sectionHead = HudKit.Display(26, TextAnchor.MiddleLeft);
            groupHead = HudKit.Display(22, TextAnchor.MiddleLeft);
            tileName = new GUIStyle(HudKit.Display(30, TextAnchor.MiddleLeft));
            itemName = new GUIStyle(HudKit.Display(23, TextAnchor.MiddleLeft));
            // Clipping keeps long subtitles inside their tile instead of spilling into the next
            // column.
            itemSub = new GUIStyle(HudKit.Body(14, TextAnchor.MiddleLeft, false)) { clipping = TextClipping.Clip };
            tileText = new GUIStyle(HudKit.Body(17, TextAnchor.UpperLeft, true));
            tileSmall = new GUIStyle(HudKit.Body(16, TextAnchor.MiddleLeft, false)) { clipping = TextClipping.Clip };
            tileRight = new GUIStyle(HudKit.Display(22, TextAnchor.MiddleRight));
        }

        /// <summary>
        /// Quadratic ease-out from 0 to 1 over duration seconds, starting after delay. Example:
        /// delay 0, duration 0.35, elapsed 0.175 gives p 0.5 and a result of 0.75; before the delay
        /// it clamps to 0, after the end to 1.
        /// </summary>
        private static float Appear(float elapsed, float delay, float duration)
        {
            float p = Mathf.Clamp01((elapsed - delay) / duration);
            return 1f - (1f - p) * (1f - p);
        }

        /// <summary>
        /// Multiplies the colour's own alpha rather than replacing it, so translucent colours stay
        /// translucent while fading.
        /// </summary>
        private static Color Alpha(Color c, float a) => new(c.r, c.g, c.b, c.a * a);

        public static bool Draw(float w, float h, float onPage)
        {
            EnsureStyles();
            float pa = Appear(onPage, 0f, 0.35f);

            // The title slides in from 30px to the left as pa goes from 0 to 1.
            HudKit.Letter(new Rect(34f - (1f - pa) * 30f, 14f, 760f, 80f), "UNLOCKS", header, Alpha(Gold, pa), 3f);

            // got and all feed the summary line; all counts every roster entry, while the hero
            // panel lists Progression.Heroes.
            int got = Progression.HeroesUnlocked, all = CharacterRoster.All.Length;
            string goldHex = UIKit.Hex(Gold);
            UIKit.Shadow(
                new Rect(36f, 82f, w - 72f, 34f),
                $"<color=#{goldHex}><b>{got} / {all}</b></color> heroes unlocked   ·   " +
                $"<color=#{goldHex}><b>{Progression.VaultFound} / {Progression.VaultSize}</b></color> " +
                $"vault items discovered   ·   " +
                $"<color=#{goldHex}><b>{Progression.RelicsUnlocked} / {GodRelicCatalog.WardenRelics.Length}</b></color> " +
                $"warden relics in the shops   ·   Runs end, unlocks don't.",
                HudKit.Body(19, TextAnchor.MiddleLeft, false), new Color(1f, 1f, 1f, 0.78f * pa));

            // Both panels share one centred box, at most 1800px wide with an 80px margin.
            float top = 130f, bottom = h - 124f;
            // Example at w 1920: width is min(1840, 1800) = 1800, left is 60, panelW is (1800 -
            // 28) / 2 = 886 and vaultW is also 886.
            float gap = 28f;
            float width = Mathf.Min(w - 80f, 1800f);
            float left = (w - width) * 0.5f;
            float panelW = (width - gap) * 0.5f;
            // vaultW takes whatever remains so the two panels plus the gap always add up to width.
            float vaultW = width - gap - panelW;
            // Panels start 0.05s after the title and rise 30px into place as they appear.
            float panelA = Appear(onPage, 0.05f, 0.35f);
            float rise = (1f - panelA) * 30f;

            DrawHeroes(new Rect(left, top + rise, panelW, bottom - top), onPage, panelA);
            DrawVault(new Rect(left + panelW + gap, top + rise, vaultW, bottom - top), onPage, panelA);

            // BACK sits at the left edge of the panel box, 30px below where the panels end at h -
            // 124.
            return UIKit.Button(new Rect(left, h - 94f, 340f, 64f), "BACK", Gold, key: "Esc");
        }

        // ---- panels ------------------------------------------

        // Sheet, title plate and a note line under it; returns the area left for the content.
        private static Rect Panel(Rect r, string title, string note, Color accent, float a)
        {
            // The note line uses tileSmall, so long notes are clipped to the panel width rather
            // than wrapped.
            HudKit.Sheet(r, accent, a);
            HudKit.Letter(new Rect(r.x + 22f, r.y + 14f, r.width - 44f, 36f), title, sectionHead, Alpha(accent, a), 2.5f);
            UIKit.Shadow(new Rect(r.x + 22f, r.y + 50f, r.width - 44f, 24f), note, tileSmall, Alpha(Muted, 0.95f * a));
            // The content rect is inset 18px on each side and starts 82px down, below title and
            // note, with 16px left at the bottom.
            return new Rect(r.x + 18f, r.y + 82f, r.width - 36f, r.height - 98f);
        }

        // ---- heroes ------------------------------------------

        private static void DrawHeroes(Rect r, float onPage, float pa)
        {
            Rect box = Panel(r, "HEROES", "Goals count from any hero. Run goals take your best single run.", Gold, pa);
            HeroUnlock[] heroes = Progression.Heroes;
            const int HeroCols = 2;
            // Ceiling division: 7 heroes give (7 + 1) / 2 = 4 rows.
            int rows = (heroes.Length + HeroCols - 1) / HeroCols;
            float gap = 8f;
            float tileW = (box.width - gap) / HeroCols;
            // Rows stretch to fill the box: a 600px box with 4 rows gives (600 - 24) / 4 = 144px
            // per row.
            float rowH = (box.height - gap * (rows - 1)) / rows;
            for (int i = 0; i < heroes.Length; i++)
            {
                // Each tile starts 0.02s after the previous one and is multiplied by pa, so no
                // tile is more visible than its panel.
                float a = Appear(onPage, 0.08f + i * 0.02f, 0.25f) * pa;
                // Tiles fill left to right: i % 2 picks the column, i / 2 the row.
                HeroTile(new Rect(box.x + (i % HeroCols) * (tileW + gap), box.y + (i / HeroCols) * (rowH + gap), tileW, rowH), heroes[i], a);
            }
        }

        private static void HeroTile(Rect r, HeroUnlock u, float a)
        {
            var def = Progression.Hero(u.Hero);
            // Unknown hero ids and fully transparent tiles draw nothing at all, not even the slab.
            if (def == null || a <= 0f) return;
            bool open = Progression.Unlocked(def);
            Color accent = open ? def.Accent : Dim;

            Rect slab = HudKit.Panel(r, open ? HudKit.Slab : LockedSlab, 2.5f, a);
            if (open) UIKit.Fade(slab, UIKit.Side.Left, Alpha(def.Accent, 0.14f * a));
            UIKit.Fill(new Rect(slab.x, slab.y, 5f, slab.height), Alpha(accent, a));
            UIKit.Fill(new Rect(slab.x + 5f, slab.y, 2f, slab.height), HudKit.A(HudKit.Ink, a));

            float nameX = r.x + 20f;
            // Locked heroes get a padlock beside the name.
            if (!open) { Padlock(new Rect(nameX, r.y + 12f, 15f, 20f), Alpha(Dim, a)); nameX += 25f; }

            // The badge slot is wider when locked because it then holds the progress text instead
            // of a stamp.
            float badgeW = open ? 112f : 120f;
            // Fit gets the width left after the padlock offset and the badge, with font sizes
            // between 30 and 20.
            ComicTheme.Fit(tileName, def.Name, r.width - (nameX - r.x) - badgeW - 24f, 30, 20);
            HudKit.Letter(new Rect(nameX, r.y + 5f, r.width - (nameX - r.x) - badgeW - 20f, 36f), def.Name,
                tileName, Alpha(open ? def.Accent : Dim, a), 2f);

            // Unlocked heroes get a stamp for how they were won, so the roster history reads at a glance.
            var badge = new Rect(r.xMax - badgeW - 12f, r.y + 10f, badgeW, 26f);
            if (open)
            {
                // Starter heroes get a dark stamp with muted text; earned heroes a gold stamp with
                // ink text.
                var stamp = u.Starter ? new Color(0.20f, 0.18f, 0.24f) : Gold;
                ComicTheme.Plate(badge, Alpha(stamp, a), 2f);
                HudKit.Letter(badge, u.Starter ? "STARTER" : "UNLOCKED", HudKit.Display(18, TextAnchor.MiddleCenter),
                    Alpha(u.Starter ? Muted : HudKit.Ink, a), 0f);
                // Starters show only their title; earned heroes prefix it with their unlock goal
                // in muted colour.
                UIKit.Shadow(new Rect(r.x + 20f, r.y + 42f, r.width - 36f, r.height - 46f),
                    u.Starter ? def.Title : $"<color=#{UIKit.Hex(Muted)}>{u.Text}</color>  ·  {def.Title}",
                    tileText, new Color(1f, 1f, 1f, 0.8f * a));
                // The NEW sticker sits just left of the badge; returning here skips the
                // locked-only progress drawing.
                if (Progression.IsNew(def.Id)) ComicCollector.Sticker(new Rect(badge.x - 54f, r.y + 10f, 46f, 22f), "NEW", a);
                return;
            }

            // Locked heroes show progress in the badge slot, the goal text, and a gauge along the
            // bottom in the hero's own accent rather than Dim.
            HudKit.Letter(new Rect(badge.x, r.y + 8f, badge.width, 30f), Progression.ProgressText(u),
                tileRight, Alpha(Muted, a), 1.5f);

            UIKit.Shadow(new Rect(r.x + 20f, r.y + 42f, r.width - 36f, r.height - 62f), u.Text,
                tileText, new Color(1f, 1f, 1f, 0.88f * a));
            HudKit.Gauge(new Rect(r.x + 20f, r.yMax - 18f, r.width - 40f, 11f), Progression.Fraction(u),
                def.Accent, 2f, 0f, a);
        }

        // ---- vault -------------------------------------------

        // Vault items grouped by where they drop, each group with a found count, plus a detail line
        // for the item under the cursor.
        private static readonly List<EquipmentDefinition> bossItems = new();
        /// <summary>
        /// Both lists are cleared and refilled by Collect on every DrawVault, so their contents
        /// only hold for the current pass.
        /// </summary>
        private static readonly List<EquipmentDefinition> huntItems = new();

        private static void Collect(List<EquipmentDefinition> into, VaultSource source)
        {
            into.Clear();
            foreach (var e in EquipmentCatalog.All)
                if (Progression.Source(e) == source) into.Add(e);
            // Orders by descending Tier enum value, then by ascending Id within a tier, so the
            // grid order is stable from frame to frame.
            into.Sort((p, q) => p.Tier == q.Tier ? p.Id.CompareTo(q.Id) : q.Tier.CompareTo(p.Tier));
        }

        /// <summary>
        /// Ceiling division: 7 items give 3 rows and 0 items give 0 rows.
        /// </summary>
        private static int Rows(int count) => (count + VaultColumns - 1) / VaultColumns;

        /// <summary>
        /// Hint shown in the detail strip; any source other than Boss gets the hunting text.
        /// </summary>
        private static string Source(VaultSource s) => s == VaultSource.Boss
            ? "Region bosses always drop one. Gate wardens sometimes do."
            : "Demi-bosses sometimes drop one. Very rarely, so does an ordinary enemy of a camped demi-boss's species.";

        private static void DrawVault(Rect r, float onPage, float pa)
        {
            Color wire = EquipmentCatalog.TierColor(Rarity.Legendary);
            Rect box = Panel(r, "THE VAULT", "Rare and legendary items start here. Once one drops for you, chests and vendors can stock it from then on.", wire, pa);

            Collect(bossItems, VaultSource.Boss);
            Collect(huntItems, VaultSource.Hunt);
            int rows = Rows(bossItems.Count) + Rows(huntItems.Count);
            // With no vault items at all, only the panel sheet, title and note are drawn, and
            // there is no detail strip.
            if (rows == 0) return;

            const float headH = 36f, statusH = 96f;
            float gap = 7f, statusGap = 12f;
            // Height left after the status strip, its gap and two group headers is shared by all
            // rows; there are rows - 2 inner gaps because each group's last row has none. Example:
            // a 700px box with 6 rows gives (700 - 208) / 6 = 82, capped to 66. Two headers are
            // reserved even if one group is empty.
            float rowH = Mathf.Min(66f, (box.height - statusH - statusGap - headH * 2f - gap * Mathf.Max(0, rows - 2)) / rows);
            float cellW = (box.width - gap * (VaultColumns - 1)) / VaultColumns;

            EquipmentDefinition hovered = null;
            float y = box.y;
            int shown = 0;
            // Groups with no items are skipped entirely, header and count badge included.
            foreach (var group in new[] { (bossItems, "BOSS DROPS"), (huntItems, "HUNTED") })
            {
                var items = group.Item1;
                if (items.Count == 0) continue;
                int found = 0;
                foreach (var e in items) if (Progression.Discovered(e.Id)) found++;

                // shown counts tiles already drawn across both groups, so the second header
                // appears after the first group's tiles.
                float a = Appear(onPage, 0.1f + shown * 0.02f, 0.25f) * pa;
                HudKit.Letter(new Rect(box.x + 2f, y + 1f, box.width, 30f), group.Item2, groupHead, Alpha(Gold, a), 2f);

                // The found badge sits 14px after the measured header text.
                float badgeX = box.x + HudKit.Width(group.Item2, groupHead) + 14f;
                var badge = new Rect(badgeX, y + 5f, 64f, 22f);
                ComicTheme.Plate(badge, Alpha(HudKit.Well, a), 2f);
                // The count turns gold once every item in the group is discovered.
                HudKit.Letter(badge, $"{found}/{items.Count}", HudKit.Display(17, TextAnchor.MiddleCenter),
                    Alpha(found == items.Count ? Gold : Muted, a), 0f);

                UIKit.Fade(new Rect(box.x, y + headH - 5f, box.width, 2f), UIKit.Side.Left, Alpha(Gold, 0.45f * a));
                y += headH;

                for (int i = 0; i < items.Count; i++)
                {
                    // Tiles stagger by 0.012s each, continuing across both groups.
                    float ta = Appear(onPage, 0.12f + shown * 0.012f, 0.25f) * pa;
                    // Tiles do not overlap, so at most one reports hover; it becomes the detail
                    // strip's item.
                    if (ItemTile(new Rect(box.x + (i % VaultColumns) * (cellW + gap), y + (i / VaultColumns) * (rowH + gap), cellW, rowH), items[i], ta))
                        hovered = items[i];
                    shown++;
                }
                // Advances past this group's rows, dropping the trailing gap so the next header
                // follows directly.
                y += Rows(items.Count) * (rowH + gap) - gap;
            }

            // The strip is pinned to the bottom of the box whatever y reached.
            DrawItemDetail(new Rect(box.x, box.yMax - statusH, box.width, statusH), hovered, pa);
        }

        private static bool ItemTile(Rect r, EquipmentDefinition d, float a)
        {
            // A tile that is not yet visible reports no hover, so it cannot fill the detail strip
            // while fading in.
            if (a <= 0f) return false;
            bool known = Progression.Discovered(d.Id);
            // Reads the mouse from Event.current, so this must run inside a GUI event.
            bool hover = r.Contains(Event.current.mousePosition);
            Color tier = d.TierColor;
            Color accent = known ? tier : Dim;

            if (hover) UIKit.Glow(HudKit.Inset(r, -12f), Alpha(accent, 0.3f * a));
            Rect slab = HudKit.Panel(r, known ? HudKit.Slab : LockedSlab, 2, a);
            if (known) UIKit.Fade(slab, UIKit.Side.Left, Alpha(tier, (hover ? 0.24f : 0.15f) * a));
            UIKit.Fill(new Rect(slab.x, slab.y, 4f, slab.height), Alpha(accent, a));
            if (hover) UIKit.Frame(slab, Alpha(accent, 0.8f * a), 2);

            // The icon is square, at most 52px and 8px shorter than the tile, centred vertically.
            float side = Mathf.Min(r.height - 8f, 52f);
            var icon = new Rect(r.x + 11f, r.y + (r.height - side) * 0.5f, side, side);
            // Both branches tint GUI.color; it is restored afterwards so later drawing is not
            // tinted.
            var prior = GUI.color;
            if (known)
            {
                GUI.color = new Color(1f, 1f, 1f, a);
                EquipmentHUD.Icon(icon, d.Id);
            }
            else
            {
                var tex = ItemIcons.Get(d.Id);
                if (tex != null)
                {
                    // A solid silhouette: the shape shows what it is, nothing more.
                    GUI.color = new Color(0f, 0f, 0f, 0.9f * a);
                    // Aspect fit: a 128x64 texture in a 52px square gives s = min(0.406, 0.8125) =
                    // 0.406 and a 52x26 image centred in the square.
                    float s = Mathf.Min(icon.width / tex.width, icon.height / tex.height);
                    GUI.DrawTexture(new Rect(icon.center.x - tex.width * s * 0.5f, icon.center.y - tex.height * s * 0.5f,
                        tex.width * s, tex.height * s), tex);
                }
                else Padlock(new Rect(icon.center.x - 7f, icon.center.y - 9f, 14f, 18f), Alpha(Dim, a));
            }
            GUI.color = prior;

            float textX = icon.xMax + 8f;
            float textW = r.xMax - textX - 4f;
            float mid = r.y + r.height * 0.5f;
            // Undiscovered items hide their name, but tier and eligible heroes are still shown.
            string name = known ? d.Name : "? ? ?";
            ComicTheme.Fit(itemName, name, textW, 23, 15);
            HudKit.Letter(new Rect(textX, mid - 24f, textW, 26f), name, itemName, Alpha(known ? tier : Dim, a), 1.5f);
            UIKit.Shadow(new Rect(textX, mid + 2f, textW, 20f),
                $"<color=#{UIKit.Hex(known ? tier : Dim)}>{Tier(d)}</color>  ·  {Users(d)}",
                itemSub, Alpha(Muted, (known ? 1f : 0.8f) * a));

            // The NEW sticker overlaps the icon's top-left corner and only appears on discovered
            // items.
            if (known && Progression.IsNewItem(d.Id)) ComicCollector.Sticker(new Rect(icon.x - 5f, icon.y - 5f, 36f, 16f), "NEW", a);
            return hover;
        }

        // Detail strip for the hovered item.
        private static void DrawItemDetail(Rect r, EquipmentDefinition d, float a)
        {
            HudKit.Strip(r, Gold, a);
            var box = new Rect(r.x + 18f, r.y + 8f, r.width - 34f, r.height - 16f);
            // With nothing hovered the strip shows a prompt instead of details.
            if (d == null)
            {
                UIKit.Shadow(box, "Hover an item to see what it does and where it drops.", tileSmall, Alpha(Muted, 0.85f * a));
                return;
            }
            bool known = Progression.Discovered(d.Id);
            string name = known ? d.Name : "? ? ?";
            HudKit.Letter(new Rect(box.x, box.y - 1f, box.width, 28f), name, itemName, Alpha(known ? d.TierColor : Dim, a), 1.5f);
            // The tier and user tag starts 14px after the measured name.
            float tagX = box.x + HudKit.Width(name, itemName) + 14f;
            UIKit.Shadow(new Rect(tagX, box.y + 1f, box.xMax - tagX, 24f),
                $"<color=#{UIKit.Hex(Muted)}>{Tier(d)}  ·  {Users(d)}</color>", itemSub,
                Alpha(Color.white, a));
            // The description stays hidden until discovered, but the drop-source hint is always
            // appended.
            string what = known ? d.Description : "Undiscovered.";
            UIKit.Shadow(new Rect(box.x, box.y + 28f, box.width, box.height - 28f),
                what + $"  <color=#{UIKit.Hex(Muted)}>{Source(Progression.Source(d))}</color>",
                HudKit.Body(16, TextAnchor.UpperLeft, true), new Color(1f, 1f, 1f, 0.88f * a));
        }

        /// <summary>
        /// Any rarity other than Legendary or Rare is labelled Common.
        /// </summary>
        private static string Tier(EquipmentDefinition d) => d.Tier switch
        {
            Rarity.Legendary => "Legendary",
            Rarity.Rare => "Rare",
            _ => "Common",
        };

        private static string Users(EquipmentDefinition d)
        {
            // An empty or null list of characters means any hero can use the item.
            if (string.IsNullOrEmpty(d.Characters)) return "Any hero";
            string[] ids = d.Characters.Split(',');
            // More than two ids collapse to a count, such as "3 heroes", without looking up names.
            if (ids.Length > 2) return $"{ids.Length} heroes";
            var names = new List<string>();
            foreach (var id in ids)
            {
                var hero = Progression.Hero(id);
                // Ids with no matching hero are dropped from the names.
                if (hero != null) names.Add(hero.Name);
            }
            // One name gives "Name only", two give "A or B"; if no id resolves the result is an
            // empty string.
            return names.Count == 1 ? names[0] + " only" : string.Join(" or ", names);
        }

        // ---- padlocks and silhouettes ---------------------------

        // Two strokes and a body: reads as a lock at menu size, nothing to import.
        public static void Padlock(Rect r, Color c)
        {
            // The body takes the lower 58% and the stroke is at least 2px. Example at 15x20: body
            // 11.6 and stroke 3, so the upper frame is 9.6 wide and 11.4 tall and overlaps the
            // body by one stroke.
            float body = r.height * 0.58f;
            float stroke = Mathf.Max(2f, r.width * 0.2f);
            var shackle = new Rect(r.x, r.yMax - body, r.width, body);
            UIKit.Frame(new Rect(r.x + r.width * 0.18f, r.y, r.width * 0.64f, r.height - body + stroke), c, stroke);
            UIKit.Fill(shackle, c);
            // Keyhole: a dark slot centred in the body, its opacity following the lock colour's
            // alpha.
            UIKit.Fill(new Rect(r.center.x - stroke * 0.4f, shackle.y + body * 0.3f, stroke * 0.8f, body * 0.4f), new Color(0f, 0f, 0f, 0.65f * c.a));
        }

        /// <summary>
        /// Darkens every mesh and skinned mesh renderer under root, inactive ones included, through
        /// property blocks, so shared materials are left untouched.
        /// </summary>
        public static void Shade(Transform root)
        {
            var pb = new MaterialPropertyBlock();
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
            {
                if (r is not MeshRenderer && r is not SkinnedMeshRenderer) continue;
                // Reads the renderer's current block first so its other overrides survive the
                // recolour.
                r.GetPropertyBlock(pb);
                // Both _BaseColor and _Color are set so shaders using either colour property turn
                // dark, and emission is blacked out so nothing glows through the silhouette.
                pb.SetColor("_BaseColor", Silhouette);
                pb.SetColor("_Color", Silhouette);
                pb.SetColor("_EmissionColor", Color.black);
                r.SetPropertyBlock(pb);
            }
        }
    }
}
