using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // Everything the player sees about gear and the shop.
    //
    // While playing it shows the dock of owned items with their cooldowns, the
    // purse and the chest price, a gold rush, god relics, and the newest item.
    // Holding the stats key shows the ledger of owned items.
    //
    // Everything is drawn through UIKit and HudKit.
    public sealed class EquipmentHUD : MonoBehaviour
    {
        // How long the last item's notice stays on screen.
        const float RevealTime = 4f;

        // Point-art source sheet size, in its own pixels.
        const float SheetW = 1536f, SheetH = 1024f;

        // One item tile: size, spacing, and the dock's margin to the screen edge.
        const float Cell = 50f, CellGap = 6f, DockEdge = 24f;

        // The cash counter stacked above the dock.
        const float CashH = 40f;

        // How many item tiles fit on one row before a second row starts.
        const int PerRow = 7;

        // Ids of the two arcs of the gold rush's countdown ring.
        const int GoldTrack = 0x45515401, GoldFill = 0x45515402;

        GUIStyle revealName;

        static string[] Sheets = { "01-movement","02-impact","03-tools","04-attack-defense","05-protection-summons","06-territory","07-bargains-rope","08-originals-nightshift","09-nightshift-charms","10-final-signatures" };
        static Texture2D[] textures = new Texture2D[Sheets.Length];

        // Nine numbers per item, five items per sheet: the mark's rect on its
        // sheet, the view it may grow into, and the band colour (0xRRGGBB)
        // behind it.
        static int[] Crops = { 1142,48,273,170,1051,42,482,179,12302002, 1148,232,289,163,1051,227,482,168,12697017, 1205,404,185,193,1051,401,482,196,12433331, 1085,609,429,149,1051,603,482,165,12762553, 1152,778,349,229,1051,774,482,247,12762810, 1225,41,160,183,1077,39,456,187,12367793, 1184,233,276,191,1077,232,456,192,12433585, 1184,432,290,180,1077,430,456,182,12433586, 1198,621,252,166,1077,618,456,169,12433329, 1189,796,258,205,1077,793,456,208,12367793, 1149,47,272,173,1026,43,507,177,12763067, 1101,236,381,152,1026,226,507,166,12763067, 1169,403,253,179,1026,398,507,185,12697018, 1131,589,308,198,1026,589,507,198,12697018, 1103,797,328,189,1026,793,507,196,12697274, 1175,49,288,162,1099,42,428,169,12367278, 1224,224,189,171,1099,217,428,178,12433328, 1225,406,187,206,1099,401,428,213,12301227, 1164,621,286,176,1099,620,428,178,12301741, 1192,812,306,180,1099,804,428,200,12367535, 1161,47,183,173,1002,40,531,183,11906469, 1142,234,255,140,1002,229,531,154,12235433, 1101,389,338,170,1002,389,531,170,11775140, 1167,566,177,200,1002,565,531,206,11972518, 1104,777,293,221,1002,777,531,244,12235434, 1179,48,197,197,1036,45,497,203,12301743, 1089,256,397,175,1036,254,497,177,12630965, 1103,441,365,157,1036,437,497,161,12367793, 1129,610,328,198,1036,604,497,204,12301744, 1079,816,423,196,1036,814,497,207,12630708, 1214,38,176,199,1046,36,481,209,11906727, 1134,262,330,138,1046,251,481,159,12038313, 1187,416,187,204,1046,416,481,204,11709348, 1106,634,333,165,1046,626,481,176,11709349, 1133,812,334,191,1046,808,481,204,11775142, 1171,50,166,178,1001,50,532,180,12104363, 1138,244,260,170,1001,236,532,178,12038570, 1102,424,348,176,1001,420,532,183,12038314, 1053,609,412,188,1001,609,532,188,12038313, 1132,805,324,190,1001,803,532,218,12170157, 1239,44,171,192,1069,43,456,193,11907242, 1156,248,314,185,1069,242,456,191,11906986, 1192,442,251,219,1069,439,456,222,11907242, 1188,673,282,151,1069,667,456,157,11841193, 1164,833,282,173,1069,830,456,178,11709864, 1185,37,258,175,1063,36,470,178,13156274, 1210,223,195,180,1063,220,470,183,13156017, 1220,417,187,165,1063,409,470,179,13024431, 1199,597,224,229,1063,594,470,232,13156017, 1120,835,347,169,1063,832,470,183,13221809 };

        public static void Icon(Rect rect, int id)
        {
            // An item with its own icon texture skips the sheets entirely; it is scaled to fit the
            // rect and centred, keeping its aspect ratio.
            Texture2D icon = ItemIcons.Get(id);
            if (icon != null)
            {
                float k = Mathf.Min(rect.width / icon.width, rect.height / icon.height);
                GUI.DrawTexture(new Rect(rect.center.x - icon.width * k / 2f,
                    rect.center.y - icon.height * k / 2f,
                    icon.width * k, icon.height * k), icon);
                return;
            }
            // Ids start at 1: id 1 is sheet 0, entry 0, and id 6 is sheet 1, entry 0. Each entry
            // takes nine ints in Crops, so id 7 starts at index 54. An id below 1 gives a negative
            // sheet or index, so the check below must run before Crops is read.
            int sheet = (id - 1) / 5, c = (id - 1) * 9;
            if (id < 1 || sheet >= Sheets.Length) return;
            // Each sheet is loaded on first use and kept in the static array. A sheet that fails
            // to load is retried on every later call, and the icon is simply not drawn.
            if (textures[sheet] == null) textures[sheet] = Resources.Load<Texture2D>("Equipment/" + Sheets[sheet]);
            if (textures[sheet] == null) return;
            Rect mark = new Rect(Crops[c], Crops[c + 1], Crops[c + 2], Crops[c + 3]);
            Rect view = new Rect(Crops[c + 4], Crops[c + 5], Crops[c + 6], Crops[c + 7]);
            // The crop is padded beyond the mark itself. For a 273×170 mark the margin is 273 ×
            // 0.07 + 4 ≈ 23.1 px on each side, giving about 319×216 before the aspect ratio is
            // matched.
            float margin = Mathf.Max(mark.width, mark.height) * 0.07f + 4f;
            float target = rect.width / rect.height;
            float w = mark.width + margin * 2, h = mark.height + margin * 2;
            // The padded crop grows along one axis until it has the target rect's aspect ratio, so
            // the mark is never stretched.
            if (w / h < target) w = h * target; else h = w / target;
            w = Mathf.Min(w, view.width);    // never more than the sheet offers
            h = Mathf.Min(h, view.height);
            // The crop is centred on the mark but pushed back inside the view. The view bounds the
            // region of the sheet this item may show.
            float x = Mathf.Clamp(mark.center.x - w / 2f, view.x, view.xMax - w);
            float y = Mathf.Clamp(mark.center.y - h / 2f, view.y, view.yMax - h);
            float k2 = Mathf.Min(rect.width / w, rect.height / h);
            Rect shown = new Rect(rect.center.x - w * k2 / 2f, rect.center.y - h * k2 / 2f, w * k2, h * k2);
            int band = Crops[c + 8];
            // Capping the crop to the view can leave it narrower or shorter than the rect's aspect
            // ratio. The band colour then fills the gap so no empty strip shows. The 0.5 px
            // tolerance keeps rounding from triggering the fill.
            if (shown.width < rect.width - 0.5f || shown.height < rect.height - 0.5f)
                UIKit.Fill(rect, new Color((band >> 16 & 0xff) / 255f, (band >> 8 & 0xff) / 255f, (band & 0xff) / 255f) * GUI.color);
            // Texture coordinates run from the bottom of the sheet, while crop rects are measured
            // from the top, so y is flipped. A crop at y = 48 with h = 216 maps to v = 1 −
            // 264/1024 ≈ 0.742.
            GUI.DrawTextureWithTexCoords(shown, textures[sheet], new Rect(x / SheetW, 1f - (y + h) / SheetH, w / SheetW, h / SheetH));
        }

        // "Gum Shoes x2" when a stack holds more than one.
        static string Named(EquipmentDefinition d, int stacks)
        {
            return stacks <= 1 ? d.Name : string.Format("{0} x{1}", d.Name, stacks);
        }

        void OnGUI()
        {
            GameManager manager = GameManager.Instance;
            EquipmentInventory inventory = EquipmentCombat.Inventory;
            RunEconomy eco = RunEconomy.Instance;
            // Nothing draws during a transition, or while any of the three singletons is missing.
            if (manager == null || inventory == null || eco == null || manager.State == GameState.Transition) return;

            // A lower depth draws on top of other OnGUI scripts that use a higher depth.
            GUI.depth = -5;
            // The height is fixed at 1080, and UIKit.Begin returns the matching width, so all
            // coordinates below are in that reference space.
            float w = UIKit.Begin(), h = 1080f;

            // While paused, the inventory panel takes over when it is open.
            if (manager.State == GameState.Paused && InventoryPanel.IsOpen)
            {
                // The panel returns true when it asks to close. Returning early keeps the HUD from
                // drawing underneath the open panel.
                if (InventoryPanel.Draw(w, h)) manager.CloseInventory();
                return;
            }

            if (manager.IsPlaying || manager.State == GameState.Paused)
            {
                // Filmed cutscenes (the reveal, the picture queue) carry their
                // own words; this box would only collide with them.
                if (!BuildMoments.Cinematic)
                {
                    // The ledger shows while the stats key is held.
                    int held = inventory.Owned.Count;
                    // This is computed outside the repaint block so the ledger sits above whatever
                    // the dock stacks up this frame.
                    float top = DockTop(inventory, eco, h);
                    // Drawn once per frame, at repaint.
                    if (Event.current.type == EventType.Repaint)
                    {
                        // The dock, prompt, reveal and ledger only draw and take no input, so they
                        // run in the repaint pass alone.
                        Dock(inventory, eco, w, h);
                        if (manager.IsPlaying)
                        {
                            if (eco.Nearby != null)
                            {
                                // The prompt is greyed out only for a paid chest the wallet cannot
                                // cover. Other stations and free chests are always ready.
                                bool ready = eco.Nearby.Kind != StationKind.Chest || eco.Nearby.Free || eco.Wallet.Cash >= eco.ChestPrice;
                                HudKit.Prompt(w, h, KeyBindings.Prompt(GameAction.Interact, "?"), eco.Prompt(eco.Nearby), ready);
                            }
                            Reveal(eco, w, h);
                        }
                        // The 14 px keeps a gap between the ledger's bottom and the top of the
                        // dock.
                        if (GameInput.StatsHeld && held > 0) Ledger(inventory, w, top - 14f);
                    }
                }
            }

            // The shop runs on every event, not only at repaint, because its cards and buttons
            // need the input events.
            if (manager.State == GameState.Shopping && eco.Open != null)
                Shop(eco, inventory, w, h);
        }

        // Cooldown labels ("4s"), each built once and reused.
        static string[] seconds = new string[100];

        static string Seconds(float s)
        {
            // Rounding up shows 0.2 s left as "1s" instead of "0s". Values from 0 to 99 are
            // cached; any other value builds a new string each call.
            int key = Mathf.CeilToInt(s);
            return key >= 0 && key < seconds.Length
                ? (seconds[key] ?? (seconds[key] = key + "s"))
                : key + "s";
        }

        // Items sit in their own bottom-right rows (PerRow across); their cash
        // counter stacks above them.
        static int Rows(int count)
        {
            return Mathf.CeilToInt(count / (float)PerRow);
        }

        static float ItemsTop(int count, float h)
        {
            // With no items there are no rows, so the cash counter sits on the bottom margin.
            // Eight items make 2 rows: 1080 − 24 − 100 − 6 = 950.
            return count == 0 ? h - DockEdge : h - DockEdge - Rows(count) * Cell - (Rows(count) - 1) * CellGap;
        }

        // Top edge of everything docked: the cash counter stacks above the
        // item rows, then the gold rush timer, then the god relics.
        static float DockTop(EquipmentInventory inv, RunEconomy eco, float h)
        {
            // These offsets must match those Dock subtracts, namely 6 + CashH for cash, 48 for the
            // gold rush and 26 per relic. Otherwise the shaded corner and the ledger misalign.
            float y = ItemsTop(inv.Owned.Count, h) - 6f - CashH;
            if (eco.GoldRushLeft > 0f) y -= 48f;
            if (GodRelics.Instance != null)
                foreach (KeyValuePair<string, int> kv in GodRelics.Instance.Owned)
                    if (GodRelicCatalog.ForRegion(kv.Key) != null) y -= 26f;
            return y;
        }

        void Dock(EquipmentInventory inv, RunEconomy eco, float w, float h)
        {
            int owned = inv.Owned.Count;
            float right = w - DockEdge;

            // A shaded corner behind everything docked here.
            GUIStyle small = HudKit.Display(15, TextAnchor.MiddleCenter);
            // The corner's height runs from the screen bottom up to the top of the docked stack,
            // plus half the edge margin.
            HudKit.Corner(w, h, true, true, 422f, h - DockTop(inv, eco, h) + DockEdge / 2f, new Color(0, 0, 0, 0.35f));

            // Owned items: one tile per item, stack count in its corner,
            // a glow and gold frame when it flashes, and the seconds left
            // while it cools down.
            for (int i = 0; i < owned; i++)
            {
                int id = inv.Owned[i];
                EquipmentDefinition def = EquipmentCatalog.Get(id);
                int stacks = inv.Stacks(id);
                // Tiles fill right to left within a row, and rows stack upward. Item 7 (index 7)
                // starts the second row at the right edge.
                Rect tile = new Rect(right - Cell - i % PerRow * (Cell + CellGap),
                    h - DockEdge - Cell - i / PerRow * (Cell + CellGap), Cell, Cell);
                Color tier = def.TierColor;
                // The glow is drawn before the tile so it shows around the tile's edges rather
                // than over the icon.
                if (inv.Flash(id)) UIKit.Glow(HudKit.Inset(tile, -16f), new Color(1f, 0.85f, 0.35f, 0.55f));

                // The tag that holds the icon, shaded in its tier's colour.
                Rect chip = HudKit.Panel(tile, HudKit.Slab, 2.5f);
                UIKit.Fade(chip, UIKit.Side.Bottom, new Color(tier.r, tier.g, tier.b, 0.4f));
                UIKit.Frame(chip, new Color(tier.r, tier.g, tier.b, 0.85f), 2f);
                Icon(HudKit.Inset(chip, 3f), id);
                if (inv.Flash(id)) UIKit.Frame(tile, HudKit.Gold, 3f);

                float cd = inv.Cooldown(id);
                if (cd > 0f)
                {
                    // The dark wash dims the icon beneath the seconds while the item cools down.
                    UIKit.Fill(chip, new Color(0, 0, 0, 0.58f));
                    HudKit.Letter(chip, Seconds(cd), HudKit.Display(20, TextAnchor.MiddleCenter),
                        HudKit.Paper, 2f);
                }

                if (stacks > 1)
                {
                    string n = "x" + stacks;
                    float cw = HudKit.Width(n, small) + 10f;
                    Rect corner = new Rect(tile.xMax - cw + 4, tile.yMax - 16f, cw, 20f);
                    UIKit.Fill(corner, HudKit.Ink);
                    ComicTheme.Label(new Rect(corner.x, corner.y - 1f, corner.width, corner.height), n, small, HudKit.Gold);
                }
            }

            // The inventory key, on the free cell left of the dock's rows.
            if (owned > 0)
            {
                // With fewer than one row of items, the key sits just left of the last tile.
                // Otherwise it sits left of the full row.
                int cols = Mathf.Min(owned, PerRow);
                // This is the same formula as ItemsTop for a non-empty dock. The key is placed at
                // the top row's level.
                float top = h - DockEdge - Rows(owned) * Cell - (Rows(owned) - 1) * CellGap;
                HudKit.Key(right - cols * (Cell + CellGap) - Cell / 2, top + DockEdge / 2, 26f,
                    "I", false, 0.75f, default(Color));
            }

            // Money: coin art beside the counter, with the chest price next
            // to it.
            float cashY = ItemsTop(owned, h) - 6f - CashH;
            long cashNow = eco.Wallet.Cash;
            // The formatted strings are rebuilt only when the value changes, so steady frames
            // build no strings. The fields start at −1 so the first frame always builds them.
            if (cashNow != cashShown) { cashShown = cashNow; cashText = cashNow.ToString("N0"); }
            if (eco.ChestPrice != priceShown) { priceShown = eco.ChestPrice; priceText = "$" + eco.ChestPrice.ToString("N0"); }
            GUIStyle cashNum = HudKit.Display(38, TextAnchor.MiddleRight);
            float cashW = HudKit.Width(cashText, cashNum);
            // Spaced out, the way the other readouts say it.
            HudKit.Letter(new Rect(right - cashW - 4f, cashY, cashW + 4f, CashH), cashText, cashNum, HudKit.Gold, 2.5f);
            HudKit.Icon(MapIcon.Coin, new Rect(right - cashW - 46f, cashY + 3f, 34f, 34f), Color.white);
            // This is the same rule the chest's prompt uses: the price text and chest icon dim
            // when the purse falls short.
            bool affordable = cashNow >= eco.ChestPrice;
            GUIStyle priceNum = HudKit.Display(22, TextAnchor.MiddleRight);
            float priceW = HudKit.Width(priceText, priceNum);
            // The price sits left of the coin icon, separated by one edge margin.
            float priceX = right - cashW - 46f - DockEdge - priceW;
            HudKit.Letter(new Rect(priceX, cashY + 3f, priceW + 2f, 36f), priceText, priceNum, affordable ? HudKit.Paper : HudKit.Dim, 2f);
            HudKit.Icon(MapIcon.Chest, new Rect(priceX - 34f, cashY + 5f, 30f, 30f), affordable ? Color.white : new Color(1, 1, 1, 0.5f));

            if (eco.GoldRushLeft > 0f)
            {
                // The gold rush takes the next 48 px above the cash. DockTop reserves the same
                // amount.
                cashY -= 48f;
                // A brass plate, a pulsing glow, and the ring counting the
                // time out.
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 8f);
                string rush = string.Format("GOLD RUSH  x{0:0.#} CASH", RunEconomy.GoldRushMultiplier);
                GUIStyle rushStyle = HudKit.Display(22, TextAnchor.MiddleLeft);
                float rushW = HudKit.Width(rush, rushStyle);
                Rect rc = new Rect(right - rushW - 58f, cashY, rushW + 58f, 40f);
                UIKit.Glow(HudKit.Inset(rc, -26f), new Color(1f, 0.8f, 0.2f, 0.2f + 0.2f * pulse));
                HudKit.Panel(rc, new Color(0.24f, 0.16f, 0.03f, 0.94f), 3f);
                Vector2 dial = new Vector2(rc.x + 22f, rc.center.y);
                HudKit.Ring(GoldTrack, dial, 13f, 5f, 1f, new Color(0f, 0f, 0f, 0.55f));
                // The fill is the fraction of the rush left, for example 6 s of 12 s is half a
                // ring. It relies on GoldRushSeconds being non-zero.
                HudKit.Ring(GoldFill, dial, 13f, 5f, eco.GoldRushLeft / RunEconomy.GoldRushSeconds, HudKit.Gold);
                HudKit.Letter(new Rect(rc.x + 42f, cashY, rushW + 6f, 40f), rush, rushStyle,
                    Color.Lerp(HudKit.Gold, Color.white, pulse * 0.4f), 2f);
            }

            // And the god relics earned are docked here too, one line each,
            // in their own colour.
            GodRelics relics = GodRelics.Instance;
            if (relics != null)
            {
                GUIStyle relicText = HudKit.Display(18, TextAnchor.MiddleRight);
                foreach (KeyValuePair<string, int> kv in relics.Owned)
                {
                    GodRelicDefinition def = GodRelicCatalog.ForRegion(kv.Key);
                    if (def == null) continue;
                    // Each relic line moves up 26 px, matching DockTop. A relic with no definition
                    // takes no space in either place.
                    cashY -= 26f;
                    string text = kv.Value > 1 ? string.Format("{0}  x{1}", def.Name, kv.Value) : def.Name;
                    float tw = HudKit.Width(text, relicText);
                    HudKit.Letter(new Rect(right - tw - 2f, cashY, tw + 2f, DockEdge), text, relicText,
                        def.Color, 2f);
                    CollectorCards.Diamond(new Vector2(right - tw - 16f, cashY + DockEdge / 2), 17f, HudKit.Ink);
                    CollectorCards.Diamond(new Vector2(right - tw - 16f, cashY + DockEdge / 2), 11f, def.Color);
                }
            }
        }

        // The newest item: a banner sliding in with its tier tag, its icon,
        // and what it does (or how its copies stack).
        void Reveal(RunEconomy eco, float w, float h)
        {
            float age = Time.unscaledTime - eco.LastItemAt;
            EquipmentDefinition def = EquipmentCatalog.Get(eco.LastItem);
            // Nothing draws with no last item, or once the notice is RevealTime or more old.
            if (def == null || age >= RevealTime) return;

            // The banner stays fully opaque for 3.5 s, then fades over the last 0.5 s. At an age
            // of 3.75 s, appear is 0.5.
            float appear = Mathf.Clamp01((RevealTime - age) / (RevealTime - 3.5f));
            float slide = 1f - Mathf.Clamp01(age / 0.25f);   // slides in from the right
            // A cubic ease-out: the banner starts 580 px to the right (off screen) and settles
            // within 0.25 s.
            slide = slide * slide * slide;

            Rect hud = new Rect(w - DockEdge - 520 + slide * 580, h * 0.4f, 520, 134);
            Color tier = def.TierColor;
            UIKit.Glow(HudKit.Inset(hud, -40f), new Color(tier.r, tier.g, tier.b, 0.25f * appear));
            Rect panel = HudKit.Panel(hud, HudKit.Slab, 3f, appear);
            UIKit.Fade(panel, UIKit.Side.Left, new Color(tier.r, tier.g, tier.b, 0.2f * appear));
            UIKit.Fill(new Rect(panel.x, panel.y, panel.width, 5f), HudKit.A(tier, appear));
            Rect iconSpot = new Rect(panel.x + 12f, panel.y + 16f, 100f, 100f);
            Rect icon = HudKit.Panel(iconSpot, HudKit.Well, 2.5f, appear);
            UIKit.Frame(icon, HudKit.A(tier, 0.9f * appear), 2f);
            Color tint = GUI.color;
            // Icon reads GUI.color to fade its band, so the tint is set around the call and
            // restored afterward.
            GUI.color = new Color(1, 1, 1, appear);
            Icon(HudKit.Inset(icon, 5f), def.Id);
            GUI.color = tint;

            float textX = iconSpot.xMax + 16f, textW = panel.xMax - textX - 12f;
            HudKit.Letter(new Rect(textX, panel.y + 10f, textW, 22f), (EquipmentCatalog.TierName(def.Tier) + "  ·  " + eco.LastSource).ToUpperInvariant(),
                HudKit.Display(17, TextAnchor.MiddleLeft), HudKit.A(tier, appear), 1.5f);
            string revealed = eco.LastStacks > 1 ? string.Format("{0}  x{1}", def.Name, eco.LastStacks) : def.Name;
            // This is a private copy because ComicTheme.Fit changes the font size, which would
            // otherwise alter the shared display style.
            if (revealName == null)
                revealName = new GUIStyle(HudKit.Display(28, TextAnchor.MiddleLeft));
            ComicTheme.Fit(revealName, revealed, textW, 28, 16);
            HudKit.Letter(new Rect(textX, panel.y + 32f, textW, 32f), revealed, revealName,
                HudKit.A(HudKit.Paper, appear), 2f);
            UIKit.Shadow(new Rect(textX, panel.y + 68f, textW, 58f),
                eco.LastStacks > 1 ? "Stacked: " + def.Stacking + "." : def.Description,
                HudKit.Body(16, TextAnchor.UpperLeft, true), new Color(1f, 0.96f, 0.88f, 0.9f * appear));
        }

        // The run's ledger: every owned item with its description and what
        // its extra copies add, as many as fit above the dock.
        void Ledger(EquipmentInventory inv, float w, float bottom)
        {
            GUIStyle body = HudKit.Body(15, TextAnchor.UpperLeft, true);
            // Rows are 56 px each, and at least one always shows. With bottom = 900, (900 −
            // 160)/56 gives 13 rows, capped at the owned count.
            int shown = Mathf.Min(Mathf.Max(1, Mathf.FloorToInt(((bottom - 160f) / 56f))), inv.Owned.Count);
            // When items are cut off, an extra row's worth of height is kept for the "+N more"
            // line.
            float y = bottom - shown * 56f - (inv.Owned.Count > shown ? DockEdge : 0);
            Rect band = new Rect(w - DockEdge - 560, y - 46f, 560, bottom - y + 50f);
            HudKit.Panel(band, HudKit.Slab, 3f);
            HudKit.Letter(new Rect(band.x + 16f, band.y + 6f, 300f, 30f),
                "ITEMS", HudKit.Display(24, TextAnchor.MiddleLeft), HudKit.Gold, 2f);
            for (int i = 0; i < shown; i++)
            {
                EquipmentDefinition def = EquipmentCatalog.Get(inv.Owned[i]);
                int stacks = inv.Stacks(def.Id);
                GUI.Label(new Rect(band.x + 16f, y, 528, 56), "<b><color=#" + UIKit.Hex(def.TierColor) + ">" + Named(def, stacks)
                    + "</color></b>  " + def.Description
                    + (stacks > 1 ? string.Format("  <color=#ffd75a>(+{0} extra: {1} each)</color>", stacks - 1, def.Stacking) : ""), body);
                y += 56f;
            }
            if (inv.Owned.Count > shown)
                GUI.Label(new Rect(band.x + 16f, y, 528, DockEdge), string.Format("+{0} more", inv.Owned.Count - shown), body);
        }

        static string[] keyDigits = { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9" };

        static string Digit(int n)
        {
            // Digits from 0 to 9 reuse cached strings, so key caps build no strings per frame.
            return n >= 0 && n < keyDigits.Length ? keyDigits[n] : n.ToString();
        }

        // ------------------------------------------------------------------
        // The shop: built like the title screen (a dark backdrop, a turning
        // burst, a stamped headline, a cash plate) with the game's own
        // equipment art - the same icons the dock draws.

        long cashShown = -1;
        int priceShown = -1;
        string cashText = "", priceText = "";

        // Ink: the game-wide black.
        static Color Ink { get { return ComicTheme.Ink; } }

        // One card on the stand, with every string it shows built once.
        sealed class Ware
        {
            public int Item;
            public int Price;
            public GodRelicDefinition Relic;    // set when the ware is a god relic
            public Color Band;
            public bool Legendary;
            public bool Owned, Catch;
            public string Ribbon, Chip, Name, Body, Tab, Box, Buy, PriceText, NeedText;
            public long NeedFor = -1;
        }

        // The ware list, rebuilt only when the stand changes or the shop
        // was not drawn on the frame before.
        static EquipmentStation waresFor;
        static List<Ware> wares = new List<Ware>();
        static int waresFrame = -9;
        static float wareBodyH, wareBoxH, wareH;

        static void ShopStyles()
        {
            // The styles are built once, on first use, because ComicTheme's base styles must exist
            // first.
            if (shopTitle != null) return;
            ComicTheme.EnsureStyles();
            shopTitle = new GUIStyle(HudKit.Display(60, TextAnchor.MiddleCenter));
            wareName = new GUIStyle(ComicTheme.Title) { wordWrap = false };
            wareBody = new GUIStyle(ComicTheme.Text) { fontSize = 19 };
            wareBox = new GUIStyle(ComicTheme.Small) { fontSize = 17 };
            wareBuy = new GUIStyle(HudKit.Display(26, TextAnchor.MiddleLeft));
            warePrice = new GUIStyle(HudKit.Display(30, TextAnchor.MiddleRight));
            shopTip = new GUIStyle(HudKit.Body(17, TextAnchor.UpperLeft, true));
        }

        static GUIStyle shopTip;

        static string shopTitleText = "", shopSub = "";
        static GUIStyle shopTitle, wareName, wareBody, wareBox, wareBuy, warePrice;

        const float ShopCards = 246f, WareW = 380f, WareGap = 30f, WareEdge = 13f;
        const float WareMast = 40f, WareArtH = 150f, WarePad = 16f, WareNameH = 40f, WareBuyH = 50f, WareBottom = 30f;

        static void Stock(RunEconomy eco, EquipmentStation st, EquipmentInventory inv)
        {
            // The per-frame paths below build no strings: the stand is read
            // once, and again when it changes or the shop was closed between.
            bool stale = waresFor != st || Time.frameCount > waresFrame + 1;
            // The frame is stamped even when nothing is rebuilt, so continuous drawing keeps the
            // list alive.
            waresFrame = Time.frameCount;
            if (!stale) return;

            waresFor = st;
            wares.Clear();
            foreach (int item in st.Items)
            {
                EquipmentDefinition def = EquipmentCatalog.Get(item);
                int owned = inv.Stacks(item);
                int price = eco.ItemPrice(item);
                wares.Add(new Ware
                {
                    Item = item,
                    Price = price,
                    Band = ComicTheme.RarityColor(def.Tier),
                    Legendary = def.Tier == Rarity.Legendary,
                    Owned = owned > 0,
                    Catch = def.Bargain,
                    Ribbon = EquipmentCatalog.TierName(def.Tier),
                    Chip = owned > 0 ? "OWNED  ×" + owned : "NEW",
                    Name = def.Name,
                    Body = def.Description,
                    Tab = "EACH EXTRA COPY",
                    Box = def.Stacking,
                    Buy = owned > 0 ? "STACK IT" : "BUY",
                    PriceText = "$" + price.ToString("N0")
                });
            }

            // A god relic on the shelf sits last.
            GodRelicDefinition relic = st.Relic != null ? GodRelicCatalog.ForRegion(st.Relic) : null;
            // A relic region with no definition adds no card.
            if (relic != null)
            {
                int rank = GodRelics.Instance != null ? GodRelics.Instance.Rank(relic.Region) : 0;
                int price = eco.RelicPrice;
                wares.Add(new Ware
                {
                    Relic = relic,
                    Price = price,
                    Band = relic.Color,
                    Legendary = true,
                    Owned = rank > 0,
                    Ribbon = "GOD RELIC",
                    Chip = rank > 0 ? "RANK " + rank : "NEW",
                    Name = relic.Name,
                    Body = relic.Description,
                    Tab = "EACH EXTRA ONE",
                    Box = "Ranks it up. A god relic takes no slot.",
                    Buy = rank > 0 ? "RANK UP" : "BUY",
                    PriceText = "$" + price.ToString("N0")
                });
            }

            // Every card is exactly the height of the tallest ware's words, so
            // the tabs and the price plates line up across the row.
            float text = WareW - WareEdge * 2 - WarePad * 2, boxText = text - 26f;
            // The card heights below are shared by every card, so the tallest text decides them
            // all.
            wareBodyH = 50f;                                   // two lines, even when one would do
            wareBoxH = 22f;
            foreach (Ware ware in wares)
            {
                wareBodyH = Mathf.Max(wareBodyH, ComicTheme.Height(ware.Body, wareBody, text) + 4f);
                wareBoxH = Mathf.Max(wareBoxH, ComicTheme.Height(ware.Box, wareBox, boxText));
            }
            wareBoxH += 26f;                                   // room for the tab
            // These terms follow the layout in WareCard and WarePaper: the mast, art, name, rule,
            // body, box and buy bar. Changing a gap there means changing it here.
            wareH = WareEdge * 2 + WareMast + WareArtH + 22f + WareNameH + 4f + WareEdge + wareBodyH + WarePad + wareBoxH + 14f + WareBuyH + WareBottom;

            shopTitleText = st.Title.ToUpperInvariant();
            shopSub = EquipmentCatalog.TierName(st.Tier) + " VENDOR  ·  " + eco.VendorPrices(st) + " EACH";
        }

        void Shop(RunEconomy eco, EquipmentInventory inv, float w, float h)
        {
            ShopStyles();
            EquipmentStation stand = eco.Open;
            Stock(eco, stand, inv);
            long cashNow = eco.Wallet.Cash;
            if (cashNow != cashShown) { cashShown = cashNow; cashText = cashNow.ToString("N0"); }

            int n = wares.Count;
            // The cards are centred as a row. With 3 cards: (w − 1140 − 60)/2. One card gives no
            // gap term.
            float left = Mathf.Round((w - WareW * n - WareGap * (n - 1)) / 2f);
            float stack = 224f + wareH + 76f + 48f + 22f + 56f;
            // The whole stack (header, cards, charges, leave button) is centred vertically above
            // the 84 px hint band, but is never pushed above the top.
            float oy = Mathf.Max(0f, Mathf.Round((h - 84f - stack) / 2f) - WarePad);
            float y = ShopCards + oy;
            if (Event.current.type == EventType.Repaint) ShopHeader(eco, stand, w, h, oy);
            for (int i = 0; i < n; i++)
                if (WareCard(new Rect(left + i * (WareW + WareGap), y, WareW, wareH), i, wares[i], cashNow))
                    eco.Buy(i);
            // Below the cards: the level-up charges, then LEAVE.
            float yard = Mathf.Min(h - 178f, y + wareH + 76f);
            DraftRow(eco, w, yard);
            if (UIKit.Button(new Rect(w * 0.5f - 150, Mathf.Min(h - 100f, yard + 48f + 22f), 300, 56), "LEAVE", HudKit.Gold, false, "Esc"))
                eco.Close();

            if (Event.current.type == EventType.Repaint)
                HudKit.Hint(w, h - 42f, "Combat is paused. Buy one thing and the wizard vanishes. Items work on their own, and copies stack.", new Color(1f, 0.96f, 0.88f, 0.8f));
        }

        // The stand's header: the backdrop with a turning burst, the title
        // stamped on a tier-coloured badge, the receipt row with the purse,
        // and the vendor's message when there is one.
        void ShopHeader(RunEconomy eco, EquipmentStation st, float w, float h, float oy)
        {
            Color tier = VendorWizard.TierColor(st.Tier);
            float cx = w * 0.5f;

            // The stand: a dark wash, the burst turning behind it, a warm
            // glow, and a vignette.
            Rect backdrop = new Rect(0, 0, w, h);
            // Rotations are applied by multiplying into the saved matrix and are always restored,
            // so later drawing is not left turned.
            Matrix4x4 keep = GUI.matrix;
            UIKit.Fill(backdrop, HudKit.A(ComicTheme.Backdrop, 0.86f));
            Vector2 at = new Vector2(cx, 64f + oy);
            GUI.matrix = keep * CollectorCards.Turn(
                GameSettings.ReducedMotion ? 0f : Time.unscaledTime * 5f, at);
            ComicTheme.Tex(new Rect(at.x - 1500, at.y - 1500, 3000, 3000), ComicTheme.Burst, HudKit.A(tier, 0.08f));
            GUI.matrix = keep;
            UIKit.Glow(new Rect(cx - 560, -80 + oy, 1120, 320), HudKit.A(tier, 0.2f));
            UIKit.Vignette(backdrop, new Color(0, 0, 0, 0.75f));

            // One badge: ink outline, tier band with a light glint.
            ComicTheme.Fit(shopTitle, shopTitleText, w - 260, 60, 34);
            float plate = HudKit.Width(shopTitleText, shopTitle) + 76f;
            Rect stamp = new Rect(Mathf.Round(cx - plate / 2f), 22f + oy, plate, 84f);
            // The badge is tipped by −2°. Everything up to the matrix reset turns with it.
            GUI.matrix = keep * CollectorCards.Turn(-2f, stamp.center);
            UIKit.Fill(new Rect(stamp.x + 7f, stamp.y + 8f, stamp.width, stamp.height), HudKit.A(Ink, 0.6f));
            CollectorCards.Diamond(new Vector2(cx, stamp.yMax + 2f), 44f, Ink);
            UIKit.Fill(stamp, Ink);
            Rect band = HudKit.Inset(stamp, 5f);
            UIKit.Fill(band, tier);
            CollectorCards.Diamond(new Vector2(cx, stamp.yMax - 4f), 32f, tier);
            UIKit.Fill(new Rect(band.x, band.y, band.width, band.height * 0.32f), new Color(1, 1, 1, 0.28f));
            ComicTheme.Label(new Rect(stamp.x + 3f, stamp.y + 3f, stamp.width, stamp.height), shopTitleText, shopTitle, new Color(1, 1, 1, 0.55f));
            ComicTheme.Label(stamp, shopTitleText, shopTitle, Ink);
            GUI.matrix = keep;

            // The vendor's tier and prices, and the purse, on one line.
            GUIStyle chipStyle = HudKit.Display(24, TextAnchor.MiddleCenter);
            GUIStyle cashStyle = HudKit.Display(30, TextAnchor.MiddleLeft);
            float chipW = HudKit.Width(shopSub, chipStyle) + 36;
            float bankW = 46f + HudKit.Width(cashText, cashStyle) + 18;
            // The tier chip and the purse are centred together as one group with a WarePad gap
            // between them.
            float group = Mathf.Round(cx - (chipW + WarePad + bankW) / 2);
            float groupY = 138f + oy;
            Rect chipRect = new Rect(group, groupY, chipW, 44);
            Rect bank = new Rect(chipRect.xMax + 16, groupY, bankW, 44);
            HudKit.Drop(chipRect);
            ComicTheme.Plate(chipRect, ComicTheme.Yellow, 2.5f);
            ComicTheme.Label(chipRect, shopSub, chipStyle, Ink);
            HudKit.Drop(bank);
            ComicTheme.Plate(bank, ComicTheme.Paper, 2.5f);
            ComicTheme.GrainIn(HudKit.Inset(bank, 2.5f), HudKit.A(ComicTheme.PaperShadow, 0.6f));
            HudKit.Icon(MapIcon.Coin, new Rect(bank.x + 10f, bank.y + 7f, 30f, 30f), Color.white);
            ComicTheme.Label(new Rect(bank.x + 46, bank.y, bankW - 46, bank.height), cashText, cashStyle, Ink);
            if (eco.Message.Length > 0)
            {
                GUIStyle note = HudKit.Body(18, TextAnchor.MiddleLeft, false);
                float noteW = HudKit.Width(eco.Message, note) + 64f;
                Rect tag = new Rect(Mathf.Round(cx - noteW / 2f), 194f + oy, noteW, 36);
                HudKit.Drop(tag);
                ComicTheme.Plate(tag, Color.Lerp(ComicTheme.Paper, ComicTheme.CatchRed, 0.08f), 2.5f);
                Rect mark = new Rect(tag.x + 2.5f, tag.y + 2.5f, 32f, tag.height - 5f);
                UIKit.Fill(mark, ComicTheme.CatchRed);
                UIKit.Fill(new Rect(mark.xMax, mark.y, 2.5f, mark.height), Ink);
                GUIStyle exclaim = ComicTheme.Badge;
                // This changes the shared Badge style's font size for every user of that style;
                // the same applies to Chip, Tab and CatchSticker below.
                exclaim.fontSize = 24;
                ComicTheme.Label(mark, "!", exclaim, ComicTheme.Paper);
                ComicTheme.Label(new Rect(mark.xMax + 12, tag.y, noteW - 48, tag.height), eco.Message, note, ComicTheme.CatchRed);
            }
        }

        // One shop ware: returns true when clicked (an owned card still buys
        // another copy). The card lifts on hover; under its art sits the
        // paper with the name, the stacking box, and the buy bar with the
        // price or the cash still needed. The strings come from data, so the
        // card builds none per frame.
        static bool WareCard(Rect r, int index, Ware ware, long cash)
        {
            bool canBuy = cash >= ware.Price;
            // Hover is presentation, not game state: an eased lift and cast.
            bool over = r.Contains(Event.current.mousePosition);
            // Each card has its own ease key, offset by its index, so the cards' hover lifts
            // animate independently.
            float k = UIKit.Ease(0x53484F00 + index, over, 8f);

            if (Event.current.type == EventType.Repaint)
            {
                // Only the drawn face lifts. The click rect stays at r, so hovering does not move
                // the hit area.
                Rect face = new Rect(r.x, r.y - 8f * k, r.width, r.height);
                UIKit.Glow(HudKit.Inset(face, -50f), HudKit.A(ware.Band, (canBuy ? 0.14f : 0.05f) + 0.16f * k));
                UIKit.Fill(new Rect(face.x + 7, face.y + 9 + 6 * k, face.width, face.height), new Color(0, 0, 0, 0.45f + 0.12f * k));
                if (k > 0f)
                    UIKit.Frame(HudKit.Inset(face, -3f), HudKit.A(ComicTheme.Ink, k), 3f);

                UIKit.Fill(face, ComicTheme.Ink);
                Rect table = HudKit.Inset(face, WareEdge);

                // The art band with the item on its own comic burst.
                Rect artRect = new Rect(table.x, table.y + WareMast, table.width, WareArtH);
                WareArt(artRect, ware, canBuy, k);
                WareMasthead(new Rect(table.x, table.y, table.width, WareMast), ware);

                // The paper layer: name, description, the stacking box, and
                // the buy bar.
                Rect paper = new Rect(table.x, artRect.yMax, table.width, table.yMax - artRect.yMax);
                WarePaper(paper, ware, canBuy, k, cash);
                WareFrame(face, ware.Band);
                if (ware.Catch)            // a bargain says it has a catch
                    CatchSticker(artRect.x + 10f, artRect.y + 12f);

                // The key that buys it, under the centre of its bottom edge.
                ComicTheme.KeyCap(new Rect(face.center.x - 19, face.yMax - 22, 38, 38), Digit(index + 1), over && canBuy);
            }
            // The invisible button covers the whole card and runs on every event, since a click
            // needs the input pass, not the repaint pass.
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        // The comic artwork band of every card: the tier's colour darkened
        // with ink, a burst and a dot screen over it, a glow behind the icon.
        // A legendary band carries a diagonal sheen across it; a card that
        // can't be bought is shaded darker.
        static void WareArt(Rect a, Ware ware, bool can, float k)
        {
            Color band = ware.Band;
            UIKit.Fill(a, Color.Lerp(ComicTheme.Ink, band, 0.42f));
            ComicTheme.BurstIn(a, new Vector2(a.center.x, a.y + a.height * 0.6f), a.width * 1.6f,
                HudKit.A(Color.Lerp(band, Color.white, 0.35f), 0.28f + 0.14f * k));
            ComicTheme.Tex(a, ComicTheme.Halftone, HudKit.A(Color.Lerp(band, Color.white, 0.55f), 0.4f));
            UIKit.Glow(new Rect(a.x + 40, a.y + 6, a.width - 80, a.height - 12), HudKit.A(Color.Lerp(band, Color.white, 0.4f), 0.45f + 0.2f * k));
            Rect ico = new Rect(a.x + 34, a.y + 10, a.width - 68, a.height - 20);
            // A relic card has a relic and no item id, so it draws the relic's picture instead of
            // an icon.
            if (ware.Relic != null) RelicPicture(ico, ware.Relic); else Icon(ico, ware.Item);
            // The diagonal shine, in legendary colours.
            if (ware.Legendary) CollectorCards.Tex(a, CardArt.Sheen,
                new Rect(GameSettings.ReducedMotion ? 0.15f : -Time.unscaledTime * 0.5f, 0, 1f, a.height / a.width), HudKit.A(band, 0.4f));
            UIKit.Vignette(a, HudKit.A(ComicTheme.Ink, 0.5f));
            if (!can) UIKit.Fill(a, HudKit.A(Ink, 0.3f));
        }

        // The masthead up top: the rarity band, an ink rule, the tier
        // ribbon, and the chip with a yellow dot when the ware is owned.
        static void WareMasthead(Rect m, Ware ware)
        {
            UIKit.Fill(m, ware.Band);
            UIKit.Fade(new Rect(m.x, m.y, m.width, m.height * 0.6f), UIKit.Side.Top, new Color(1, 1, 1, 0.22f));
            UIKit.Fill(new Rect(m.x, m.yMax - 3f, m.width, 3f), Ink);
            GUIStyle chip = ComicTheme.Chip;
            chip.fontSize = 13;
            float chipW = ComicTheme.Width(ware.Chip, chip) + WarePad * 2 + 2f;
            Rect chipR = new Rect(m.xMax - 8f - chipW, m.y + 7, chipW, DockEdge);
            ComicTheme.Plate(chipR, Ink, 0f);
            ComicTheme.InkDisc(new Vector2(chipR.x + WareEdge, chipR.center.y), 7f,
                ware.Owned ? ComicTheme.Yellow : ComicTheme.Paper, 2f);
            ComicTheme.Label(new Rect(chipR.x + 22, chipR.y, chipW - 26, chipR.height), ware.Chip, chip, ComicTheme.Paper);
            ComicTheme.Fit(ComicTheme.Ribbon, ware.Ribbon, chipR.x - m.x - 18, 22, 11);
            ComicTheme.Label(new Rect(m.x + 10, m.y, m.width, m.height - 2), ware.Ribbon, ComicTheme.Ribbon, Ink);
        }

        // The paper layer of a card: the name, the description, the box of
        // how copies stack, and the buy bar with the price.
        static void WarePaper(Rect p, Ware ware, bool can, float k, long cash)
        {
            // The torn edge's seed comes from the name length, so a card's edge stays the same
            // from frame to frame.
            float seed = Mathf.Repeat(ware.Name.Length * 0.137f, 1f);
            Rect body = new Rect(p.x, p.y + 6, p.width, p.height - 6);
            UIKit.Fill(body, ComicTheme.Paper);
            ComicTheme.TornEdge(p.x, p.y - WareEdge, p.width, ComicTheme.PaperShadow, seed);
            ComicTheme.TornEdge(p.x, p.y - 10f, p.width, ComicTheme.Paper, seed);
            ComicTheme.GrainIn(body, HudKit.A(ComicTheme.PaperShadow, 0.6f));

            float px = p.x + WarePad;
            float pw = p.width - WarePad * 2;
            float y = p.y + 22f;

            // The item's name over a tinted drop.
            ComicTheme.Fit(wareName, ware.Name, pw, 34, 22);
            ComicTheme.Label(new Rect(px + 2.5f, y + 2.5f, pw, WareNameH), ware.Name, wareName, HudKit.A(Color.Lerp(ware.Band, ComicTheme.Ink, 0.15f), 0.9f));
            ComicTheme.Label(new Rect(px, y, pw, WareNameH), ware.Name, wareName, ComicTheme.Ink);
            y += WareNameH + 4f;
            UIKit.Fill(new Rect(px, y, pw, 3f), ComicTheme.Ink);
            y += WareEdge;
            ComicTheme.Label(new Rect(px, y, pw, wareBodyH), ware.Body, wareBody, ComicTheme.Ink);
            y += wareBodyH + WarePad;

            // How the item's copies stack, in a box whose tab hangs over its
            // top edge.
            Rect bullets = new Rect(px, y, pw, wareBoxH);
            UIKit.Fill(new Rect(bullets.x + 3f, bullets.y + 4, bullets.width, bullets.height), HudKit.A(Ink, 0.25f));
            ComicTheme.Plate(bullets, Color.Lerp(ComicTheme.Paper, ComicTheme.Yellow, 0.3f), 2.5f);
            GUIStyle tab = ComicTheme.Tab;
            tab.fontSize = 15;
            Rect tag0 = new Rect(px + 10f, y - 12, ComicTheme.Width(ware.Tab, tab) + 22, DockEdge);
            ComicTheme.Plate(tag0, ComicTheme.Yellow, 2f);
            ComicTheme.Label(tag0, ware.Tab, tab, ComicTheme.Ink);
            ComicTheme.Label(new Rect(px + WareEdge, y + 15, pw - 26, wareBoxH - 18), ware.Box, wareBox, ComicTheme.Ink);

            // The buy bar: yellow when the card can be had, grey paper while
            // broke, with the price on its right.
            Rect buyRect = new Rect(px, p.yMax - 30 - WareBuyH, pw, WareBuyH);
            UIKit.Fill(new Rect(buyRect.x + 3f, buyRect.y + 4, buyRect.width, buyRect.height), HudKit.A(Ink, 0.35f));
            ComicTheme.Plate(buyRect, can ? Color.Lerp(ComicTheme.Yellow, Color.white, 0.3f * k) : Color.Lerp(ComicTheme.Paper, ComicTheme.PaperShadow, 0.7f), 2.5f);
            if (can) UIKit.Fill(new Rect(buyRect.x + 2.5f, buyRect.y + 2.5f, buyRect.width - 5, (buyRect.height - 5) * 0.38f), new Color(1, 1, 1, 0.25f));
            ComicTheme.Fit(warePrice, ware.PriceText, pw * 0.5f - 40, 30, 18);
            float priceW = ComicTheme.Width(ware.PriceText, warePrice);
            ComicTheme.Label(new Rect(buyRect.x, buyRect.y - 1, buyRect.width - 14f, buyRect.height),
                ware.PriceText, warePrice, can ? ComicTheme.Ink : ComicTheme.Muted);
            HudKit.Icon(MapIcon.Coin, new Rect(buyRect.xMax - 14f - priceW - 34, buyRect.y + 11, 28, 28), can ? Color.white : new Color(1, 1, 1, 0.45f));
            string call = can ? ware.Buy : Need(ware, cash);
            ComicTheme.Fit(wareBuy, call, buyRect.width - priceW - 82, 26, 14);
            ComicTheme.Label(new Rect(buyRect.x + 14f, buyRect.y - 1, buyRect.width, buyRect.height),
                call, wareBuy, can ? ComicTheme.Ink : ComicTheme.CatchRed);
        }

        // What a broke card shouts instead of its call to action, refreshed
        // only when the purse moves.
        static string Need(Ware ware, long cash)
        {
            // The "NEED" text is rebuilt only when the purse changes; the −1 start forces the
            // first build. It is only shown while cash is below the price, so the amount is always
            // positive.
            if (ware.NeedFor != cash)
            {
                ware.NeedFor = cash;
                ware.NeedText = "NEED $" + (ware.Price - cash).ToString("N0") + " MORE";
            }
            return ware.NeedText;
        }

        // The card's frame: an ink outline, the tier band inside it with a
        // light line along its top, an inner ink rule, and ink diamonds at
        // its four corners.
        static void WareFrame(Rect c, Color band)
        {
            UIKit.Frame(c, ComicTheme.Ink, 4f);
            Rect inner = HudKit.Inset(c, 4f);
            UIKit.Frame(inner, band, 7f);
            UIKit.Fill(new Rect(inner.x, inner.y, inner.width, 2f), new Color(1, 1, 1, 0.35f));
            Rect brace = HudKit.Inset(c, 11f);
            UIKit.Frame(brace, ComicTheme.Ink, 2f);
            CollectorCards.Diamond(new Vector2(brace.x, brace.y), 18f, ComicTheme.Ink);
            CollectorCards.Diamond(new Vector2(brace.xMax, brace.y), 18f, ComicTheme.Ink);
            CollectorCards.Diamond(new Vector2(brace.x, brace.yMax), 18f, ComicTheme.Ink);
            CollectorCards.Diamond(new Vector2(brace.xMax, brace.yMax), 18f, ComicTheme.Ink);
        }

        // A red "HAS A CATCH" sticker, tipped across the art band.
        static void CatchSticker(float x, float y)
        {
            GUIStyle tag = ComicTheme.Tab;
            tag.fontSize = 16;
            Rect r = new Rect(x, y, ComicTheme.Width("HAS A CATCH", tag) + DockEdge, 28f);
            Matrix4x4 keep = GUI.matrix;
            GUI.matrix = keep * CollectorCards.Turn(-6f, r.center);
            UIKit.Fill(new Rect(r.x + 3f, r.y + 4f, r.width, r.height), HudKit.A(ComicTheme.Ink, 0.5f));
            ComicTheme.Plate(r, ComicTheme.CatchRed, 2.5f);
            ComicTheme.Label(r, "HAS A CATCH", tag, ComicTheme.Paper);
            GUI.matrix = keep;
        }

        // A god relic on the stock shelf, in the band where an item's icon sits.
        static void RelicPicture(Rect r, GodRelicDefinition relic)
        {
            Texture2D sign = RelicEmblems.Get(relic.Region);
            if (sign != null)
            {
                GUI.DrawTexture(r, sign, ScaleMode.ScaleToFit);
                return;
            }
            float s = Mathf.Min(r.width, r.height) * 0.8f;
            CollectorCards.Diamond(r.center, s, HudKit.Ink);
            CollectorCards.Diamond(r.center, s * 0.8f, relic.Color);
            CollectorCards.Diamond(r.center + new Vector2(-s * 0.12f, -s * 0.12f), s * 0.26f, new Color(1, 1, 1, 0.6f));
        }

        // The draft charges for the level-up cards: three buttons, each with
        // how many are banked and its price. Hidden when there are none.
        static void DraftRow(RunEconomy eco, float w, float y)
        {
            DraftCharges draft = DraftCharges.Current;
            if (draft == null) return;

            // The three charges are laid out as 320 px buttons centred with WarePad gaps.
            const float Card = 320f, Gap = WarePad;
            float left = Mathf.Round((w - Card * 3 - Gap * 2) / 2);

            if (Event.current.type == EventType.Repaint)
            {
                GUIStyle head = HudKit.Display(22, TextAnchor.MiddleLeft);
                GUIStyle note = HudKit.Body(18, TextAnchor.MiddleLeft, false);
                string ctx = "Doesn't use up the vendor's sale" + (draft.ShopMessage.Length > 0 ? "  ·  " + draft.ShopMessage : "");
                float hw = HudKit.Width("FOR THE LEVEL-UP CARDS", head), cw = HudKit.Width(ctx, note);
                float sx = Mathf.Round((w - hw - WarePad - cw) / 2);
                HudKit.Letter(new Rect(sx, y - 40, hw + 6, 30), "FOR THE LEVEL-UP CARDS", head, HudKit.Gold, 2f);
                UIKit.Shadow(new Rect(sx + hw + WarePad, y - 40, cw + 6, 30), ctx, note, new Color(1f, 0.96f, 0.88f, 0.85f));
            }

            // The hovered card shows its full pitch above it.
            int tipped = -1;
            for (int i = 0; i < 3; i++)
            {
                // The charges are taken in enum order 0, 1, 2, which must match Names and Colors.
                DraftCharge charge = (DraftCharge)i;
                int price = draft.Price(charge);
                Rect r = new Rect(left + i * (Card + Gap), y, Card, 48f);
                if (r.Contains(Event.current.mousePosition)) tipped = i;
                // The button is disabled when the purse cannot cover it. GUI.enabled is restored
                // after the loop so it does not leak into LEAVE.
                GUI.enabled = eco.Wallet.Cash >= price;
                string label = string.Format("{0} ×{1}  ·  ${2:N0}", DraftCharges.Names[i], draft.Count(charge), price);
                if (UIKit.Button(r, label, DraftCharges.Colors[i], false, Digit(4 + i))) draft.Buy(charge);
            }
            GUI.enabled = true;

            // The tip is drawn after every button so that it sits on top of them.
            if (tipped >= 0 && Event.current.type == EventType.Repaint)
                ChargeTip(draft, (DraftCharge)tipped, left + tipped * (Card + Gap) + Card * 0.5f, y - 52f, w);
        }

        // A charge's full pitch in a framed block, its name and top band in
        // the charge's own colour.
        static void ChargeTip(DraftCharges draft, DraftCharge charge, float centre, float bottom, float w)
        {
            Color band = DraftCharges.Colors[(int)charge];
            string body = draft.Explain(charge);
            GUIStyle bodyStyle = shopTip, title = HudKit.Display(22, TextAnchor.MiddleLeft);
            float textW = 402f, bodyH = HudKit.Height(body, bodyStyle, textW);
            float panelW = 440f, height = bodyH + 32 + 34f;
            // The tip is centred over its button but clamped to stay 10 px inside the screen.
            Rect panel = HudKit.Panel(new Rect(Mathf.Clamp(centre - panelW / 2, 10, w - 10 - panelW), bottom - height, panelW, height), HudKit.Slab, 3f);
            UIKit.Fill(new Rect(panel.x, panel.y, panel.width, 5f), band);
            HudKit.Letter(new Rect(panel.x + 16f, panel.y + 12f, textW + 6f, 30f),
                DraftCharges.Names[(int)charge].ToUpperInvariant(), title, band, 2f);
            UIKit.Shadow(new Rect(panel.x + 16f, panel.y + 46f, textW, bodyH), body,
                bodyStyle, new Color(1f, 0.96f, 0.88f, 0.92f));
        }
    }
}
