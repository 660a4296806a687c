/*
 * Keeps, for each of up to three levels, a byte per fog cell recording what has been explored, and
 * turns those bytes into paper-coloured fog textures. It collects markers from torches, stations,
 * pickups, camps, gates, seals and enemies into one list, and draws that list twice: on a minimap
 * and on a fullscreen map with pan, zoom, waypoint, floor tabs and side panels. Tick follows the
 * current level map, applies queued and timed reveals, and uploads changed fog. RenderMinimap
 * fills an offscreen texture with ground and fog through GL, and DrawMinimap places that texture
 * between the frame images and the markers. Gather is limited to one rebuild per frame, so both
 * draws in a frame share one marker list. The legend's hidden flags and the Waypoint act on both
 * maps.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>The minimap and the fullscreen map: per-level fog of what has been explored,
    /// the markers gathered from the scene, the legend, the objectives and the waypoint.</summary>
    public sealed partial class WorldMap
    {
        /// <summary>
        /// Radius in GUI pixels of the minimap disc. The frame textures reach Rim + 8 further out,
        /// which makes a 268 px square around the centre.
        /// </summary>
        public const float MiniRadius = 108f;
        public const float Rim = 18f;
        const float RevealRadius = 30f;
        const float RevealFeather = 6f;
        /// <summary>
        /// Side of one fog cell in metres. Render and DrawFull lay the fog texture's fogW × fogD
        /// cells over fogW × 2 by fogD × 2 metres, starting at the level area's minimum corner.
        /// </summary>
        const float FogCell = 2f;
        /// <summary>
        /// Upload multiplies fog alpha by this. A cell with seen byte 0 gets alpha (byte)(255 ×
        /// 0.9) = 229, so some of the map still shows through, and a byte of 255 gets alpha 0.
        /// </summary>
        const float Unexplored = 0.9f;
        static readonly Color Ink = ComicTheme.Ink;
        static readonly Color Paper = ComicTheme.Paper;
        static readonly Color Grey = new Color(0.58f, 0.57f, 0.55f);
        static readonly Color Gold = new Color(1.00f, 0.78f, 0.25f);
        static readonly Color BossRed = new Color(0.95f, 0.22f, 0.20f);
        static readonly Color You = new Color(1.00f, 0.84f, 0.24f);
        static readonly Color EnemyRed = new Color(0.94f, 0.26f, 0.22f);
        static readonly Color EliteOrange = new Color(1.00f, 0.56f, 0.18f);
        static readonly Color PinRed = new Color(1.00f, 0.33f, 0.26f);
        static readonly Color ColdTorch = new Color(0.80f, 0.76f, 0.70f);
        /// <summary>
        /// Wraps each repaint of DrawMinimap, so the minimap's cost shows under its own name in the
        /// profiler.
        /// </summary>
        static readonly Unity.Profiling.ProfilerMarker MinimapMarker = new("Bonk.Minimap");
        /// <summary>World rectangles queued to be revealed on the next tick.</summary>
        static readonly List<Rect> revealRequests = new();
        /// <summary>
        /// Static so any code can queue an area without a WorldMap instance. Tick drains the list
        /// only while a level map is current, so areas queued before then wait in the list.
        /// </summary>
        public static void RevealArea(Rect area) { revealRequests.Add(area); }

        /// <summary>One floor plan per level, each with its own explored bytes and fog texture
        /// (the opacity is on the texture's alpha).</summary>
        readonly byte[][] seen = new byte[3][];
        /// <summary>
        /// Indexed by level: 0 ground, 1 crypts, 2 deep, the same order as TabNames and the floor
        /// keys 1–3.
        /// </summary>
        readonly Texture2D[] fog = new Texture2D[3];
        /// <summary>
        /// When a level's flag is set, Tick uploads that level's seen bytes into its fog texture
        /// and then clears the flag.
        /// </summary>
        readonly bool[] dirty = new bool[3];
        static readonly string[] LevelNames = { "ground", "crypts", "deep" };
        /// <summary>
        /// Tab captions, indexed by level like seen and fog.
        /// </summary>
        static readonly string[] TabNames = { "GROUND", "CRYPTS", "DEEP" };
        /// <summary>
        /// Starts empty so Gather's loop is harmless before the first scan. Gather refills it at
        /// most twice a second, so entries can be destroyed objects between scans.
        /// </summary>
        Pickup[] pickups = new Pickup[0];
        /// <summary>
        /// Without a level map every position counts as ground, so LabelLevel, Shown and the friend
        /// filters all fall back to level 0.
        /// </summary>
        int LevelOf(Vector3 p) { return level != null ? level.LevelOf(p) : 0; }
        /// <summary>Which level's map a place label belongs to: the level map's own reading,
        /// else below -4 m is the crypts, and below -15 m the deep where there is one.</summary>
        int LabelLevel(Vector3 at)
        {
            int onLevel = LevelOf(at);
            // Reassigns a point only when the map reads it as ground and it lies below -4 m. For
            // example, y = -8 gives 1, and y = -20 gives 2 if the map has a deep level and 1 if it
            // does not.
            if (onLevel != 0 || at.y >= -4f) return onLevel;
            // A point below -15 m falls back to the deep where there is one; any other point
            // below -4 m to the crypts.
            return level == null || !level.HasDeep || at.y >= -15f ? 1 : 2;
        }

        /// <summary>
        /// Used as an index into hidden. Count sizes that array and has to stay last.
        /// </summary>
        public enum Group
        {
            Waypoint, Seals, Bosses, Camps, Ways, Vendors, Chests, Torches, Pickups, Enemies,
            Count
        }

        /// <summary>The legend checkboxes. Hiding a group cannot lose anything: the discovery
        /// flags say what is known.</summary>
        readonly bool[] hidden = new bool[(int)Group.Count];

        /// <summary>
        /// One drawable point for both maps. Pinned markers stay visible at half alpha on other
        /// levels and are clamped to the minimap rim when out of range. Glow adds a halo. Pulse
        /// scales the icon by up to ±8% with sin(5t).
        /// </summary>
        struct Marker
        {
            public Vector3 Pos;
            public MapIcon Icon;
            public Color Tint;
            public float Size;
            public Group Group;
            public bool Pinned, Glow, Pulse;
            public string Label, Sub;
        }

        /// <summary>
        /// The legend's rows in display order, which is not the enum order. A variant of
        /// MapIcon.Count means no second icon, and a null sub means no second line.
        /// </summary>
        static readonly (Group group, MapIcon icon, MapIcon variant, string name, string sub)[] Rows =
        {
            (Group.Seals, MapIcon.Seal, MapIcon.SealBroken, "Blood Seal", "holding  ·  broken"),
            (Group.Bosses, MapIcon.Horned, MapIcon.Alert, "Boss  ·  Warden  ·  Lair", "and marked targets"),
            (Group.Camps, MapIcon.Skull, MapIcon.Count, "Demi-boss Camp", "grey once slain"),
            (Group.Ways, MapIcon.GateShut, MapIcon.Door, "Gate  ·  Barred Door", "a teal arch is open"),
            (Group.Vendors, MapIcon.Hat, MapIcon.Count, "Vendor", "hat in its tier's colour"),
            (Group.Chests, MapIcon.Chest, MapIcon.FreeChest, "Chest  ·  Free Chest", null),
            (Group.Torches, MapIcon.Flame, MapIcon.Torch, "Charge Torch", "lit  ·  cold"),
            (Group.Pickups, MapIcon.Heart, MapIcon.Coin, "Pickups", "health, magnet, gold rush, nuke"),
            (Group.Enemies, MapIcon.Dot, MapIcon.Count, "Enemies", "orange: elites"),
            (Group.Waypoint, MapIcon.Pin, MapIcon.Count, "Your Waypoint", "click the map to drop it"),
        };

        /// <summary>The markers to draw, rebuilt at most once per frame.</summary>
        readonly List<Marker> markers = new();
        /// <summary>
        /// Remote coop players only: world position, facing in degrees and the colour to draw.
        /// Gather rebuilds it each frame together with markers.
        /// </summary>
        readonly List<(Vector3 at, float yaw, Color color)> friends = new();
        /// <summary>
        /// -1 never equals a real frame count, so the first call to Gather always builds.
        /// </summary>
        int gatheredFrame = -1;
        /// <summary>
        /// Multiplies fit, the zoom at which the whole area fits the sheet. Input keeps it between
        /// 1 and 5.
        /// </summary>
        float zoom = 1f;
        /// <summary>
        /// The zoom used when the full map opens and the zoom of the non-interactive view.
        /// </summary>
        const float StartZoom = 1.6f;

        const int Levels = 3;
        /// <summary>
        /// Scratch buffer that Upload reuses for every level. It writes seen.Length entries, so it
        /// must be at least as long as each seen array.
        /// </summary>
        Color32[] fogPixels;
        int fogW, fogD;
        /// <summary>
        /// Both times are compared with Time.unscaledTime, so reveals and pickup scans keep running
        /// when the time scale is zero.
        /// </summary>
        float nextReveal, nextPickupRefresh;

        /// <summary>The small map's ground texture, drawn into by the GPU: one fan of triangles
        /// in the world's own plane, turned to the view, circular by being a fan.</summary>
        RenderTexture mini;
        /// <summary>
        /// Built on first use in Render from the built-in UI/Default shader, and destroyed in
        /// Dispose.
        /// </summary>
        Material glMaterial;

        /// <summary>The rim is drawn as textures: the back, the front and the ticks are separate
        /// images so the markers can go between them. Rebuilt on scale change.</summary>
        Texture2D frameBack, frameFront, ticks;
        /// <summary>
        /// The UI scale the frame textures were built at. EnsureFrame rebuilds them when
        /// UIKit.Scale no longer matches.
        /// </summary>
        float frameScale;

        /// <summary>
        /// World position of the player's pin, or null when there is none. DropPin sets or clears
        /// it, and the Backspace/Delete keys and ClearWaypoint clear it.
        /// </summary>
        public Vector3? Waypoint { get; private set; }
        /// <summary>
        /// lookSet false makes the next interactive DrawFull recentre on the player. dragging is
        /// set only by a left press. dragged turns true once the pointer moves more than 4 px,
        /// which separates a drag from a click.
        /// </summary>
        bool lookSet, dragging, dragged;
        /// <summary>The floor keys and tabs may pick a level in a non-interactive view too.</summary>
        bool floorsLive;
        /// <summary>The player has chosen a floor themselves (a key or a tab). While set, the view
        /// stops following the player into another level.</summary>
        bool floorPicked;
        /// <summary>
        /// The level the full map shows, 0–2. DrawMinimap uses its own local of the same name and
        /// never changes this field.
        /// </summary>
        int shown;
        /// <summary>
        /// look is the full map's centre in world (x, z), stored as a Vector2 whose y holds z.
        /// dragFrom is the last screen position of the drag.
        /// </summary>
        Vector2 look, dragFrom;
        /// <summary>
        /// The level map whose fog is held here. Tick calls Reset whenever Current returns a
        /// different object, including null.
        /// </summary>
        LevelMap level;
        /// <summary>The level map the look point and zoom referred to: a different one starts
        /// the view afresh on the player.</summary>
        LevelMap viewFor;

        /// <summary>
        /// A level map still without a surface texture, or any map while no stage director exists,
        /// counts as no map. This keeps the fog and drawing code away from a half-built level.
        /// </summary>
        static LevelMap Current =>
            StageDirector.Current != null && LevelMap.Current != null &&
            LevelMap.Current.SurfaceTexture != null ? LevelMap.Current : null;

        /// <summary>
        /// Built once by EnsureStyles, which has to run before any drawing that uses them.
        /// </summary>
        GUIStyle placeStyle, captionStyle, letterStyle, northStyle,
                 panelTitle, panelText, panelSmall, tipTitle, tipText, tabStyle,
                 legendText, keyHint, scaleStyle;

        public void ClearWaypoint() { Waypoint = null; }
        /// <summary>
        /// Frees every texture and the material and forgets the level maps. Because level becomes
        /// null, the next Tick calls Reset again if a level map is current.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < Levels; i++)
            {
                Destroy(fog[i]); fog[i] = null; seen[i] = null;
            }
            Destroy(frameBack); Destroy(frameFront); Destroy(ticks);
            frameBack = frameFront = null; ticks = null;
            if (mini != null) { mini.Release(); Destroy(mini); }
            if (glMaterial != null) Destroy(glMaterial);
            mini = null; glMaterial = null;
            level = null; viewFor = null;
        }
        /// <summary>Destroys in play mode, immediately outside it.</summary>
        static void Destroy(UnityEngine.Object o)
        {
            // Unity's overloaded null check, so already-destroyed objects are skipped as well.
            if (o == null) return;
            // Object.Destroy is deferred and only works in play mode. DestroyImmediate is used
            // outside play mode, where deferred destruction does not run.
            if (Application.isPlaying) UnityEngine.Object.Destroy(o);
            else UnityEngine.Object.DestroyImmediate(o);
        }

        /// <summary>Follows the current level map, applies queued reveals, and five times a
        /// second reveals around the player and their coop friends, then uploads changed fog.</summary>
        public void Tick(Player player)
        {
            LevelMap lm = Current;
            // Reset runs before any reveal, so queued areas are applied to the new map's fog and
            // not the old one's.
            if (!ReferenceEquals(lm, level)) Reset(lm);
            if (lm != null && revealRequests.Count > 0)
            {
                foreach (Rect area in revealRequests) RevealRect(area);
                revealRequests.Clear();
            }
            // Reveals happen every 0.2 s, and only with a map and a player. This return also skips
            // the upload loop, so fog changed by queued reveals is uploaded at the next timed
            // tick, not this frame.
            if (lm == null || player == null || Time.unscaledTime < nextReveal) return;
            nextReveal = Time.unscaledTime + 0.2f;
            Reveal(player.Position);
            // Local players are already covered by player. Only remote friends with a live avatar
            // and received state reveal fog.
            CoopSession session = Coop.Active ? Coop.Session : null;
            if (session != null) foreach (CoopPlayer friend in session.Players)
                if (!friend.Local && friend.Avatar != null && friend.HasState)
                    Reveal(friend.Avatar.transform.position);
            // Each changed level is uploaded once per tick, however many reveals touched it.
            for (int l = 0; l < Levels; l++) if (dirty[l]) { Upload(fog[l], seen[l]); dirty[l] = false; }
        }

        /// <summary>
        /// No mipmaps, bilinear filtering so the fog cells blend into soft edges, and clamp so the
        /// fog at one edge never wraps onto the other. HideAndDontSave keeps the texture out of the
        /// scene and unsaved, so Dispose has to destroy it.
        /// </summary>
        Texture2D FogTexture(string name)
        {
            Texture2D t = new(fogW, fogD, TextureFormat.RGBA32, false) { name = name };
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>
        /// Turns each explored byte into paper colour whose alpha falls as exploration rises. For
        /// example, seen 128 gives (255 - 128) × 0.9 = 114.3, stored as 114. Apply(false) uploads
        /// without building mipmaps.
        /// </summary>
        void Upload(Texture2D tex, byte[] seen)
        {
            if (tex == null) return;
            Color32 paper = MapPainter.Paper;
            for (int i = 0; i < seen.Length; i++)
                fogPixels[i] = new Color32(paper.r, paper.g, paper.b, (byte)((255 - seen[i]) * Unexplored));
            tex.SetPixels32(fogPixels);
            tex.Apply(false);
        }
        /// <summary>Gather everything the map can point at, with captions and icons; feeds both
        /// the minimap and the full map, once per frame.</summary>
        void Gather()
        {
            // Repeat calls in one frame, such as a minimap and a full map both drawing, reuse the
            // list.
            if (gatheredFrame == Time.frameCount) return;
            gatheredFrame = Time.frameCount;
            markers.Clear();
            friends.Clear();
            CoopSession session = Coop.Active ? Coop.Session : null;
            if (session != null) foreach (CoopPlayer friend in session.Players)
                if (!friend.Local && friend.Avatar != null && friend.HasState)
                {
                    Color color = friend.Color;
                    // A downed friend's colour swings toward grey: the blend runs from 0 to 1 with
                    // sin(6t), about one cycle per second.
                    if (friend.State.IsDowned)
                        color = Color.Lerp(color, Color.grey, 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6f));
                    friends.Add((friend.Avatar.transform.position, friend.State.Yaw, color));
                }
            StageDirector stage = StageDirector.Current;
            OpenStageDirector open = stage as OpenStageDirector;
            // Pickups are rescanned twice a second rather than every frame.
            if (Time.unscaledTime >= nextPickupRefresh)
            {
                // Pickups destroyed between scans stay in the array. The null check in the loop
                // below filters them through Unity's null overload.
                pickups = UnityEngine.Object.FindObjectsByType<Pickup>(FindObjectsInactive.Exclude);
                nextPickupRefresh = Time.unscaledTime + 0.5f;
            }
            // Discovered things first so enemies draw over them.
            foreach (ChargeTorch torch in ChargeTorch.All)
                if (torch != null && torch.Discovered)
                    Add(torch.transform.position,
                        torch.Lit ? MapIcon.Flame : MapIcon.Torch,
                        torch.Lit || torch.Revealed ? torch.Fire : ColdTorch,
                        torch.Lit ? 22f : 20f, Group.Torches, "Charge Torch",
                        torch.Lit ? "lit" : torch.Revealed ? "cold · stand in its ring to light it" : "cold",
                        glow: torch.Lit);
            // Exhausted stations get no marker. A vendor's hat takes its tier colour, a free chest
            // glows and is drawn larger than a paid chest.
            if (RunEconomy.Instance != null)
                foreach (EquipmentStation station in RunEconomy.Instance.Stations)
                {
                    if (station == null || station.Exhausted) continue;
                    Vector3 at = station.transform.position;
                    if (station.Kind == StationKind.Vendor)
                        Add(at, MapIcon.Hat, VendorWizard.TierColor(station.Tier),
                            24f, Group.Vendors, station.Title, VendorTier(station.Tier));
                    else if (station.Free)
                        Add(at, MapIcon.FreeChest, Color.white, 24f, Group.Chests, "Free Chest",
                            "costs nothing", glow: true);
                    else
                        Add(at, MapIcon.Chest, Color.white, 17f, Group.Chests, "Chest", "opens for cash");
                }
            foreach (Pickup pickup in pickups)
            {
                if (pickup == null || !pickup.isActiveAndEnabled) continue;
                // Pickup kinds not listed here get no marker.
                switch (pickup.Kind)
                {
                    case PickupKind.Health:
                        Add(pickup.transform.position, MapIcon.Heart, Color.white, 16f, Group.Pickups, "Health", "heals you");
                        break;
                    case PickupKind.Magnet:
                        Add(pickup.transform.position, MapIcon.Magnet, Color.white, 17f, Group.Pickups, "Magnet", "pulls in every XP crystal");
                        break;
                    case PickupKind.Gold:
                        Add(pickup.transform.position, MapIcon.Coin, Color.white, 18f, Group.Pickups, "Gold Rush", "triple cash for a while", glow: true);
                        break;
                    case PickupKind.Nuke:
                        Add(pickup.transform.position, MapIcon.Bomb, Color.white, 18f, Group.Pickups, "Nuke", "wipes out the horde nearby", glow: true);
                        break;
                }
            }
            // Camps: at the camp until its guardian is roused, then on the guardian itself.
            foreach (DemiBossCamp camp in DemiBossCamp.All)
                if (camp != null && camp.Discovered && camp.Boss != null)
                    Add(camp.Roused ? camp.Enemy.Position : camp.Center,
                        MapIcon.Skull, camp.Slain ? Grey : camp.Boss.color,
                        camp.Roused ? 26f : 22f, Group.Camps, camp.Boss.name,
                        camp.Slain ? "slain" : camp.Roused ? "on its feet" : camp.Boss.title,
                        pinned: camp.Roused, pulse: camp.Roused);
            // Non-boss hunters with a body share the camps' group and icon, pinned and pulsing,
            // with the hunter's own colour.
            if (Hubris.Instance != null)
                foreach (Hubris.Hunter hunter in Hubris.Instance.Hunters)
                {
                    if (hunter.boss) continue;
                    Enemy body = hunter.Body;
                    if (body is not null) Add(body.Position, MapIcon.Skull, hunter.color,
                        26f, Group.Camps, hunter.name, "hunting you", pinned: true, pulse: true);
                }
            // An open stage lists doors, the final gate, wardens, lairs, rooms and seals. Other
            // stages only contribute their zone gates, in the else branch.
            if (open != null)
            {
                foreach (ShortcutDoor door in open.doors)
                {
                    if (door == null) continue;
                    // Locked means closed and listed as some warden's door. A closed door that no
                    // warden guards is a barred door.
                    bool locked = !door.IsOpen && open.wardens.Exists(w => w.door == door);
                    Add(door.transform.position,
                        door.IsOpen ? MapIcon.Door : locked ? MapIcon.GateShut : MapIcon.GateShut,
                        Color.white,
                        locked ? 22f : 19f, Group.Ways,
                        door.IsOpen ? "Shortcut" : locked ? "Locked Gate" : "Barred Door",
                        door.IsOpen ? "open" : locked ? "padlocked: who holds the key?" : "unbarred from the other side");
                }
                // The Demon Gate first, then the wardens, lairs, rooms and Blood Seals over it.
                if (open.finalGate != null)
                    Gate(open.finalGate, "The Demon Gate", open.FinalOpen ? "open: the boss waits down the stair" : "sealed until every Blood Seal breaks");
                // A warden seen at its post, while it is neither slain nor awake.
                foreach (OpenStageDirector.Warden warden in open.wardens)
                {
                    // Only a warden that has been seen, is not slain and is still dormant is drawn
                    // at its post. An awake warden is drawn as a live boss by the enemy loop.
                    if (!warden.seen || warden.slain || warden.Awake) continue;
                    Add(warden.post, MapIcon.Horned, Gold, 26f, Group.Bosses, warden.name,
                        open.WardensSleep ? "asleep at its post" : warden.title, pinned: true);
                }
                // An optional lair whose boss is not here yet; once it arrives, the boss
                // marker below takes over.
                foreach (BossLair lair in open.lairs)
                    if (lair.Found && lair.Boss == null)
                        Add(lair.home, MapIcon.Horned, lair.Slain ? Grey : lair.color,
                            24f, Group.Bosses, lair.Title,
                            lair.Slain ? "slain" : "sleeps · optional");
                // Each found room supplies its own icon, group and line. Finished rooms are
                // greyed.
                foreach (RoomObjective room in CastleRooms.All)
                    if (room.Found)
                        Add(room.point, room.Icon, room.Done ? Grey : room.Tint, 20f,
                            room.MapGroup, room.name, room.MapLine);
                // Holding seals are pinned, glow and pulse, so they show on every level and on the
                // minimap rim. Broken seals keep a plain marker.
                foreach (OpenStageDirector.Seal seal in open.seals)
                    if (seal.found)
                        Add(seal.point, seal.broken ? MapIcon.SealBroken : MapIcon.Seal,
                            Color.white, 28f, Group.Seals,
                            seal.name, seal.broken ? "broken" : "holding",
                            pinned: !seal.broken, glow: !seal.broken, pulse: !seal.broken);
            }
            else if (stage != null) foreach (StageDirector.Zone zone in stage.zones)
                if (zone.gate != null) Gate(zone.gate, "Blood Seal Gate", zone.gate.IsOpen ? "open" : "breaks with the area's seal");
            // Only an active portal is shown. It is the largest marker and is pinned.
            if (stage != null && stage.portal != null && stage.portal.IsActive)
                Add(stage.portal.transform.position, MapIcon.Portal, Color.white, 30f,
                    Group.Ways, "Portal", "back to the start, harder", pinned: true, glow: true, pulse: true);
            // Enemies last, over everything.
            foreach (Enemy enemy in EnemyRegistry.All)
            {
                // Dead or destroyed enemies are dropped. What remains splits into bosses, marked
                // targets and plain dots.
                if (enemy == null || !enemy.IsAlive) continue;
                if (enemy.IsBoss)
                {
                    // Camp guardians and sleeping wardens already have their own marker.
                    if (!CampOf(enemy) && !(enemy.IsWarden && enemy.Dormant))
                        Add(enemy.Position, MapIcon.Horned, BossRed, 30f, Group.Bosses,
                            enemy.Definition != null ? enemy.Definition.name : "Boss", "boss", pinned: true, pulse: true);
                }
                else if (enemy.MarkedUntil > Time.time)
                    Add(enemy.Position, MapIcon.Alert, Color.white, 24f, Group.Bosses,
                        enemy.Definition != null ? enemy.Definition.name : "Target", "marked target", pinned: true, pulse: true);
                else Add(enemy.Position, MapIcon.Dot, enemy.IsElite ? EliteOrange : EnemyRed,
                    enemy.IsElite ? 11f : 8f, Group.Enemies, null);
            }
        }
        /// <summary>
        /// Linear scan of all camps, done once for each live boss in Gather.
        /// </summary>
        static bool CampOf(Enemy enemy)
        {
            foreach (DemiBossCamp camp in DemiBossCamp.All)
                if (camp != null && camp.Enemy == enemy) return true;
            return false;
        }
        /// <summary>
        /// Appends in call order. Within each draw pass that order is the paint order, so later
        /// groups cover earlier ones.
        /// </summary>
        void Add(Vector3 pos, MapIcon icon, Color tint, float size, Group group, string label,
                 string sub = null, bool pinned = false, bool glow = false, bool pulse = false)
        {
            markers.Add(new Marker
            {
                Pos = pos, Icon = icon, Tint = tint, Size = size, Group = group,
                Label = label, Sub = sub, Pinned = pinned, Glow = glow, Pulse = pulse
            });
        }
        /// <summary>A zone gate, at its portcullis where it has one.</summary>
        void Gate(ZoneGate gate, string name, string sub)
        {
            // An open gate shows the door icon and a shut one the gate icon. Both sit in the Ways
            // group.
            Add(gate.portcullis != null ? gate.portcullis.position : gate.transform.position,
                gate.IsOpen ? MapIcon.Door : MapIcon.GateShut, Color.white,
                24f, Group.Ways, name, sub);
        }
        static string VendorTier(Rarity tier)
        {
            // Any tier below Rare, or any rarity not listed, reads as common.
            switch (tier)
            {
                case Rarity.Legendary: return "legendary vendor";
                case Rarity.Epic: return "epic vendor";
                case Rarity.Rare: return "rare vendor";
                default: return "common vendor";
            }
        }

        /// <summary>
        /// The alpha factor for a marker on a given level: 0 when its group is hidden, 1 on that
        /// level, 0.5 for pinned markers on another level, 0 otherwise. For example, a holding seal
        /// in the crypts seen from the ground gets 0.5.
        /// </summary>
        float Shown(in Marker m, int levelShown)
        {
            if (hidden[(int)m.Group]) return 0f;
            if (LevelOf(m.Pos) == levelShown) return 1f;
            return m.Pinned ? 0.5f : 0f;
        }
        /// <summary>
        /// w is the screen width in GUI units. The disc's centre sits at (w − 148, 178), since 22 +
        /// 108 + 18 = 148 and 52 + 108 + 18 = 178. Only Repaint events draw, so the layout events
        /// pass straight through.
        /// </summary>
        public void DrawMinimap(Player player, float w)
        {
            if (Event.current.type != EventType.Repaint) return;
            using var _minimap = MinimapMarker.Auto();
            Gather();
            float radius = MiniRadius;
            Vector2 c = new(w - 22f - radius - Rim, 52f + radius + Rim);
            // Rebuilds the frame images only when the UI scale changed since the last build.
            EnsureFrame(radius, UIKit.Scale);
            float yaw = ViewYaw();
            // rimHalf = 108 + 18 + 8 = 134, so the frame textures fill a 268 px square around the
            // centre.
            float rimHalf = radius + Rim + 8f;
            Rect miniFrame = new Rect(c.x - rimHalf, c.y - rimHalf, rimHalf * 2f, rimHalf * 2f);
            GUI.DrawTexture(miniFrame, frameBack);
            // The minimap always shows the player's own level, whatever the full map is set to.
            int shown = LevelOf(player.Position);
            // Without a level map or render texture, a plain paper square 0.7 radius wide stands
            // in for the ground.
            if (level != null && mini != null)
                GUI.DrawTexture(new Rect(c.x - radius, c.y - radius, radius * 2f, radius * 2f), mini);
            else
                UIKit.Fill(new Rect(c.x - radius * 0.7f, c.y - radius * 0.7f, radius * 1.4f, radius * 1.4f), MapPainter.Paper);
            // The front rim is drawn over the ground, and the ticks are turned by the view yaw so
            // they rotate with the map. Markers drawn afterwards lie over all three frame images.
            GUI.DrawTexture(miniFrame, frameFront);
            Matrix4x4 saved = GUI.matrix;
            if (yaw != 0f) GUI.matrix = saved * CollectorCards.Turn(-yaw, c);
            GUI.DrawTexture(miniFrame, ticks);
            GUI.matrix = saved;
            EnsureStyles();
            // When the map turns with the camera, the camera always faces up and the cone points
            // straight up. North-up mode turns the cone by the camera's yaw instead.
            Cone(c, radius * 0.95f, Rotating ? 0f : (Camera.main != null ? Camera.main.transform.eulerAngles.y : 0f), 0.20f);
            // Pixels per metre. At the default 45 m range this is 108 / 45 = 2.4.
            float scale = radius / RangeMetres;
            float ang = yaw * Mathf.Deg2Rad;
            float cos = Mathf.Cos(ang), sin = Mathf.Sin(ang);
            // Rotates the player-relative offset by the view yaw and flips z so that north is up
            // on screen. With yaw 0 and a 45 m range, a point 10 m north lands 24 px above the
            // centre.
            Vector2 ToMini(Vector3 p)
            {
                float dx = p.x - player.Position.x, dz = p.z - player.Position.z;
                return c + new Vector2(dx * cos - dz * sin, -(dx * sin + dz * cos)) * scale;
            }
            // Enemies below the larger markers, so a boss or a pinned marker is never buried
            // under the horde.
            for (int pass = 0; pass < 2; pass++) foreach (Marker marker in markers)
            {
                // Pass 0 draws enemy dots only, pass 1 everything else, so larger markers are
                // painted over the horde.
                if ((marker.Group == Group.Enemies) != (pass == 0)) continue;
                float fade = Shown(marker, shown);
                if (fade <= 0f) continue;
                Vector2 at = ToMini(marker.Pos);
                Vector2 delta = at - c;
                float size = marker.Size * (marker.Group == Group.Enemies ? 0.75f : 0.78f);
                // An icon is drawn inside the disc only while it stays clear of the rim. For a 22
                // px marker shrunk to 17.16 px, the limit is 108 − 5 − 5.15 ≈ 97.9 px from the
                // centre. Beyond it only pinned markers appear, through RimPin.
                float feather = ((radius - 5f) - size * 0.30f);
                if (delta.magnitude <= feather)
                {
                    if (marker.Glow) UIKit.Glow(new Rect(at.x - size, at.y - size, size * 2f, size * 2f),
                        Glowing(marker.Tint, marker.Icon, 0.4f * fade));
                    Icon(marker.Icon, at, size * (marker.Pulse ? 1f + 0.08f * Mathf.Sin(Time.unscaledTime * 5f) : 1f),
                        Faded(marker.Tint, fade));
                }
                else if (marker.Pinned)
                    RimPin(c, delta, radius, marker.Icon, Faded(marker.Tint, fade), size * 0.85f, MarkerColor(marker));
            }
            // Your friends in coop, pinned to the rim when out of range.
            foreach (var (at, yawDeg, color) in friends)
            {
                Vector2 delta = ToMini(at) - c;
                if (delta.magnitude <= (radius - 10f))
                    Icon(MapIcon.Arrow, c + delta, 17f, color, yawDeg - yaw);
                else
                    RimPin(c, delta, radius, MapIcon.Arrow, color, 14f, color);
            }
            if (Waypoint is Vector3 way)
            {
                // Hiding the Waypoint group hides the pin on both maps but keeps the waypoint
                // itself.
                bool shortcut = !hidden[(int)Group.Waypoint];
                Vector2 at = ToMini(way);
                // Out of range, the waypoint is pinned to the rim in its direction.
                Vector2 delta = at - c;
                // Inside the disc the pin is drawn 8 px above the point. Outside radius − 12 it is
                // clamped to the rim.
                if (shortcut && (delta.magnitude <= (radius - 12f)))
                    Icon(MapIcon.Pin, c + delta + new Vector2(0f, -8f), 20f, PinRed);
                else if (shortcut)
                    RimPin(c, delta, radius, MapIcon.Pin, PinRed, 16f, PinRed);
            }
            // You, then the compass letters around the rim.
            Icon(MapIcon.Arrow, c, 22f, You, player.transform.eulerAngles.y - yaw);
            // Counts down from W to N, so the red N disc is painted last and on top. The bearing
            // is b × 90° − yaw on a 117.5 px circle, with 0° up and 90° right. For example, at yaw
            // 90 north sits on the left.
            for (int b = 3; b >= 0; b--)
            {
                float bearing = (b * 90f - yaw) * Mathf.Deg2Rad;
                Vector2 glyphAt = c + new Vector2(Mathf.Sin(bearing), -Mathf.Cos(bearing)) * (radius + Rim * 0.5f + 0.5f);
                if (b == 0)
                {
                    ComicTheme.InkDisc(glyphAt, 12f, ComicTheme.CatchRed, 2.5f);
                    ComicTheme.Label(new Rect(glyphAt.x - 12f, glyphAt.y - 13f, 24f, 26f), "N", northStyle, Paper);
                }
                else
                    ComicTheme.Label(new Rect(glyphAt.x - 10f, glyphAt.y - 11f, 20f, 22f), b == 1 ? "E" : b == 2 ? "S" : "W", letterStyle, Ink);
            }
            // The caption under the mat: the place name.
            StageDirector stage = StageDirector.Current;
            // The player's zone name when the stage has zones, else a fixed "OPEN FIELD".
            string region = stage != null && stage.zones.Count > 0 ? stage.PlayerZone.name : "OPEN FIELD";
            // The caption straddles the bottom of the frame. Its level argument adds the BELOW or
            // DEEP stamp.
            Caption(new Rect(c.x - radius - 6f, c.y + radius + Rim - 12f, (radius + 6f) * 2f, 34f), region, shown);
        }
        /// <summary>A marker beyond the minimap's edge: a pointer on the rim and the icon just inside it.</summary>
        static void RimPin(Vector2 c, Vector2 delta, float radius, MapIcon icon, Color tint, float size, Color pointer)
        {
            Vector2 dir = delta.normalized;
            float angle = Mathf.Atan2(dir.x, -dir.y) * Mathf.Rad2Deg;
            Icon(MapIcon.Arrow, c + dir * (radius + 2f), 13f, new Color(pointer.r, pointer.g, pointer.b, tint.a), angle);
            Icon(icon, c + dir * (radius - size * 0.5f - 5f), size, tint);
        }
        /// <summary>Builds the icons, the cone and the frame ahead of the first draw.</summary>
        public void Warm()
        {
            for (int i = 0; i < 22; i++) MapIcons.Get((MapIcon)i);
            _ = MapIcons.Cone;
            EnsureFrame(MiniRadius, Screen.height / 1080f);
        }
        void EnsureFrame(float radius, float scale)
        {
            // Rebuilds only when no frame exists yet or the scale has changed. The old textures
            // are destroyed before new ones replace them.
            if (frameBack != null && Mathf.Approximately(frameScale, scale)) return;
            frameScale = scale;
            Destroy(frameBack); Destroy(frameFront); Destroy(ticks);
            // The texture side in real pixels is ceil(268 × scale), clamped to 64–1400. At scale 1
            // this is 268, at scale 2 it is 536.
            int size = Mathf.Clamp(Mathf.CeilToInt((radius + Rim + 8f) * 2f * scale), 64, 1400);
            frameBack = FrameTexture(MapIcons.Frame(size, radius, Rim, false), size, "Minimap frame");
            frameFront = FrameTexture(MapIcons.Frame(size, radius, Rim, true), size, "Minimap rim");
            ticks = FrameTexture(MapIcons.Ticks(size, radius, Rim), size, "Minimap ticks");
        }
        static Texture2D FrameTexture(Color32[] px, int size, string name)
        {
            Texture2D t = new(size, size, TextureFormat.RGBA32, false) { name = name };
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            t.hideFlags = HideFlags.HideAndDontSave;
            t.SetPixels32(px);
            // The second argument makes the texture unreadable and frees its CPU-side copy after
            // the upload. The frames are never written again; a rebuild creates new ones.
            t.Apply(false, true);
            return t;
        }
        /// <summary>Minimap mode from the settings: 0 turns the map with the camera, anything
        /// else keeps north up.</summary>
        static bool Rotating => GameSettings.MinimapMode == 0;
        /// <summary>How far the map shows, in metres.</summary>
        static float RangeMetres
        {
            // Setting 0 gives 30 m, setting 2 gives 70 m, and any other value 45 m. This is the
            // distance from the centre to the disc's edge.
            get { return GameSettings.MinimapZoom == 0 ? 30f : GameSettings.MinimapZoom == 2 ? 70f : 45f; }
        }
        /// <summary>How the drawing turns: with the camera when rotating, else not at all.</summary>
        static float ViewYaw()
        {
            // Also 0 without a main camera, which leaves the minimap north-up.
            return Rotating && Camera.main != null
                ? Camera.main.transform.eulerAngles.y
                : 0f;
        }

        /// <summary>Draws the small map into its offscreen texture on the GPU, around the player
        /// on the level they stand on.</summary>
        public void RenderMinimap(Player player)
        {
            LevelMap lm = Current;
            if (lm == null || player == null) return;
            // Without a graphics device there is nothing to draw into.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                return;
            // The render target's side is round(216 × UI scale), clamped to 64–1024. It is
            // recreated only when that size changes, and released before it is destroyed.
            int size = Mathf.Clamp(Mathf.RoundToInt(2f * MiniRadius * UIKit.Scale), 64, 1024);
            if (mini == null || mini.width != size)
            {
                if (mini != null) { mini.Release(); Destroy(mini); }
                mini = new RenderTexture(size, size, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
                    { name = "Minimap", filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
                mini.Create();
            }
            // Falls back to the ground level when the player's level has no texture or fog yet.
            int level = lm.LevelOf(player.Position);
            // The local level shadows the field. If the player's level has no ground texture or
            // fog yet, the ground level is drawn instead of a blank disc.
            if (lm.TextureOf(level) == null || fog[level] == null) level = 0;
            Render(mini, lm, lm.TextureOf(level), fog[level],
                player.Position, ViewYaw(), RangeMetres, FogCell, fogW, fogD);
        }

        /// <summary>Parchment underneath, then the fog over what's still unexplored, both in GL: a
        /// fan of 72 triangles on the world's horizontal plane, each vertex's texcoord computed
        /// from its world position through the view's rotation around the centre. The previous
        /// render target is restored afterwards.</summary>
        public void Render(RenderTexture target, LevelMap lm, Texture ground, Texture fog,
            Vector3 centre, float yaw, float range, float fogCell, int fogCols, int fogRows)
        {
            // If the shader cannot be found, Render returns with the target untouched and tries
            // again on the next call.
            if (glMaterial == null)
            {
                Shader shader = Shader.Find("UI/Default");
                if (shader == null) return;
                glMaterial = new Material(shader) { name = "Minimap", hideFlags = HideFlags.HideAndDontSave };
            }
            int size = target.width;
            // The caller's render target is restored at the end, so GUI drawing later in the frame
            // goes to the screen as before.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = target;
            // Clears to transparent so the corners outside the circular fan stay see-through when
            // the texture is drawn as a square.
            GL.Clear(false, true, new Color(0f, 0f, 0f, 0f));
            GL.PushMatrix();
            // Pixel coordinates with y growing downward, matching GUI space, so the fan's top is
            // the top of the minimap.
            GL.LoadPixelMatrix(0, size, size, 0);
            float half = size * 0.5f;
            // With a 45 m range and a 216 px target (half = 108), one pixel spans about 0.42 m.
            float metresPerPixel = range / half;
            float yawRad = yaw * Mathf.Deg2Rad;
            float cos = Mathf.Cos(yawRad), sin = Mathf.Sin(yawRad);
            // 72 triangles of 5° each share the centre vertex, which approximates a circle of
            // radius half. Ground and fog use the same geometry and differ only in texture and UV
            // rectangle.
            void Fan(Texture tex, Rect uvArea)
            {
                glMaterial.mainTexture = tex;
                glMaterial.SetPass(0);
                GL.Begin(GL.TRIANGLES);
                GL.Color(Color.white);
                for (int k = 0; k < 72; k++)
                {
                    Vertex(half, half, uvArea);
                    Vertex(half + Mathf.Cos(k * (2f * Mathf.PI / 72f)) * half,
                           half + Mathf.Sin(k * (2f * Mathf.PI / 72f)) * half, uvArea);
                    Vertex(half + Mathf.Cos((k + 1) * (2f * Mathf.PI / 72f)) * half,
                           half + Mathf.Sin((k + 1) * (2f * Mathf.PI / 72f)) * half, uvArea);
                }
                GL.End();
            }
            // Inverts ToMini's rotation, so the ground lines up with the markers. With yaw 90, a
            // vertex at the right edge (dx = range) maps to wz = centre.z − range, so south lies
            // to the right, matching the markers at that yaw.
            void Vertex(float px, float py, Rect uvArea)
            {
                // +z is toward the top of the map; the view turns around the centre by its yaw.
                float dx = (px - half) * metresPerPixel;
                float dzWorld = (half - py) * metresPerPixel;
                float wx = centre.x + cos * dx + sin * dzWorld;
                float wz = centre.z - sin * dx + cos * dzWorld;
                GL.TexCoord2((wx - uvArea.xMin) / uvArea.width, (wz - uvArea.yMin) / uvArea.height);
                GL.Vertex3(px, py, 0f);
            }
            Rect around = lm.Area;
            // Sized from the fog grid and not from lm.Area, so the fog's UVs match its cells even
            // where the grid does not cover the area exactly.
            Rect fogArea = new Rect(around.xMin, around.yMin, fogCols * fogCell, fogRows * fogCell);
            Fan(ground, around);
            // Drawn second so it darkens the ground beneath it. With no fog texture, the bare
            // ground shows.
            if (fog != null) Fan(fog, fogArea);
            GL.PopMatrix();
            RenderTexture.active = prev;
        }

        /// <summary>
        /// below is the level index. Any nonzero level darkens the plate and takes 58 px of the
        /// width for a stamp, which narrows the space left for the name.
        /// </summary>
        void Caption(Rect r, string text, int below)
        {
            UIKit.Fill(new Rect(r.x + 3f, r.y + 4f, r.width, r.height), new Color(0f, 0f, 0f, 0.45f));
            ComicTheme.Plate(r, below != 0 ? ComicTheme.PaperShadow : Paper, 2.5f);
            ComicTheme.GrainIn(CollectorCards.Inset(r, 2.5f), new Color(Ink.r, Ink.g, Ink.b, 0.07f));
            // Below ground, a stamp in the corner names the level (BELOW / DEEP).
            if (below != 0)
            {
                Rect stamp = new Rect(r.x + 2.5f, r.y + 2.5f, 58f, r.height - 5f);
                UIKit.Fill(stamp, Ink);
                ComicTheme.Label(stamp, below == 2 ? "DEEP" : "BELOW", letterStyle, ComicTheme.PaperShadow);
                r = new Rect(r.x + 58f, r.y, r.width - 58f, r.height);
            }
            // M opens the full map.
            UIKit.KeyCap(r.xMax - RevealRadius, r.y + 5f, 24f, "M", Unexplored);
            r = new Rect(r.x, r.y, r.width - RevealRadius, r.height);
            ComicTheme.Fit(captionStyle, text, r.width - 16f, 19, 11);
            ComicTheme.Label(new Rect(r.x, r.y + 1f, r.width, r.height), text, captionStyle, Ink);
        }
        public void DrawFull(Player player, float w, float h, bool interactive, bool floors = false)
        {
            // Floor keys and tabs act in a non-interactive view only when the caller passes
            // floors.
            floorsLive = !interactive && floors;
            Gather();
            EnsureStyles();
            LevelMap lm = level;
            StageDirector stage = StageDirector.Current;
            OpenStageDirector open = stage as OpenStageDirector;
            int playerLevel = LevelOf(player.Position);
            // A new level map starts the view afresh, since the old look point and zoom belong to
            // a different area.
            if (!ReferenceEquals(viewFor, lm))
            {
                viewFor = lm;
                lookSet = false;
            }
            // The side panel width is (w − 1000) / 2 − 40, clamped to 250–380. At w = 1920 this
            // gives 380, and the sheet spans from x = 444 with a width of 1032.
            float side = Mathf.Clamp((w - 2f * 500f) * 0.5f - 40f, 250f, 380f);
            Rect sheet = new Rect(side + 40f + 24f, 92f, w - 2f * (side + 64f), h - 92f - 92f);
            Rect vp = CollectorCards.Inset(sheet, 12f);
            Rect area = lm != null ? lm.Area : FallbackArea(stage);
            // Pixels per metre at zoom 1: the whole area fits the viewport with a 3% margin.
            float fit = Mathf.Min(vp.width / area.width, vp.height / area.height) * 0.97f;
            Vector2 playerPos = new(player.Position.x, player.Position.z);
            // Runs before the level choice below, so a floor key pressed this event takes effect
            // this frame.
            if (floorsLive) FloorKeys();
            if (!interactive)
            {
                // Follows the player's level unless the player picked a floor themselves.
                if (!floorsLive || !floorPicked) shown = playerLevel;
            }
            else if (!lookSet) { look = playerPos; zoom = StartZoom; shown = playerLevel; lookSet = true; }
            // Guards every lookup into fog and textures by shown, so a level the map lacks reads
            // as ground.
            if (lm == null || !lm.HasLevel(shown)) shown = 0;
            // Input runs before the clamp and the drawing, so a zoom or pan changes this frame's
            // view.
            if (interactive) HandleInput(player, vp, area, fit);
            float zoomShown = interactive ? zoom : StartZoom;
            float scale = fit * zoomShown;
            if (interactive) look = Clamped(look, area, vp, scale);
            // The non-interactive view always centres on the player, clamped to the area.
            Vector2 centre = interactive ? look : Clamped(playerPos, area, vp, scale);
            // World x goes to screen right and world z to screen up around the view centre.
            Vector2 ToScreen(Vector3 p) =>
                new Vector2(vp.center.x + (p.x - centre.x) * scale, vp.center.y - (p.z - centre.y) * scale);
            // Layout and input events only pass through the panels, so their buttons and tabs
            // receive clicks. All drawing happens on Repaint.
            if (Event.current.type != EventType.Repaint)
            {
                DrawPanels(player, w, h, sheet, side, open, stage, interactive);
                return;
            }
            UIKit.Fill(new Rect(0f, 0f, w, h), new Color(0.02f, 0.015f, 0.03f, 0.86f));
            UIKit.Vignette(new Rect(0f, 0f, w, h), new Color(0f, 0f, 0f, 0.6f));
            // The sheet of paper: a drop shadow, the paper, then the level's texture and its fog.
            UIKit.Fill(new Rect(sheet.x + 7f, sheet.y + 10f, sheet.width, sheet.height), new Color(0f, 0f, 0f, 0.55f));
            ComicTheme.Plate(sheet, MapPainter.Paper, 4f);
            if (lm != null)
            {
                Texture2D sheetFog = fog[shown];
                // Ground first, then the shown level's fog, both cropped to the visible part of
                // the area by DrawArea.
                DrawArea(vp, centre, scale, lm.Area, lm.TextureOf(shown));
                if (sheetFog != null)
                    DrawArea(vp, centre, scale,
                        new Rect(lm.Area.xMin, lm.Area.yMin, fogW * FogCell, fogD * FogCell), sheetFog);
            }
            // Grain on the paper, then the wear: darker toward the edges.
            ComicTheme.GrainIn(vp, new Color(Ink.r, Ink.g, Ink.b, 0.08f));
            UIKit.Vignette(CollectorCards.Inset(sheet, 4f), new Color(0.35f, 0.22f, 0.10f, 0.35f));
            // Region names; unexplored ones fade.
            if (stage != null) foreach (StageDirector.Zone zone in stage.zones)
            {
                // A zone without a label point is labelled halfway along its z span at x = 0.
                Vector3 c = zone.label != Vector3.zero ? zone.label : new Vector3(0f, 0f, (zone.startZ + zone.endZ) * 0.5f);
                // With a level map, a zone label appears only on the level LabelLevel assigns it.
                if (lm != null && LabelLevel(c) != shown) continue;
                Vector2 sp = ToScreen(c);
                if (!vp.Contains(sp)) continue;
                // Brightness runs from 0.38 when Explored returns 0 up to 1 when it returns 1.
                float explored = Mathf.Lerp(0.38f, 1f, Explored(c, shown));
                // The font grows with zoom: 15 + 3 × 1.6 gives 20 at the starting zoom, and zoom 5
                // would give 30, which is clamped to 26.
                placeStyle.fontSize = Mathf.RoundToInt(Mathf.Clamp(15f + 3f * zoomShown, 16f, 26f));
                float half = ComicTheme.Width(zone.name, placeStyle) * 0.5f + 6f;
                // Keeps the whole label inside the viewport. The Max covers a label wider than the
                // viewport, which then pins to the left edge.
                float bx = Mathf.Clamp(sp.x, vp.x + half, Mathf.Max(vp.x + half, vp.xMax - half));
                float by = Mathf.Clamp(sp.y, vp.y + 20f, vp.yMax - 20f);
                Lettering(new Rect(bx - half, by - 20f, half * 2f, 40f), zone.name, placeStyle,
                    new Color(Ink.r, Ink.g, Ink.b, explored), new Color(Paper.r, Paper.g, Paper.b, Unexplored * explored), 2f);
            }
            // Markers: enemies drawn beneath the other markers, as on the minimap.
            Marker? hovered = null;
            Vector2 mouse = Event.current.mousePosition;
            // The hover test runs in draw order, so of several overlapping markers the one painted
            // last, which is on top, wins.
            for (int pass = 0; pass < 2; pass++) foreach (Marker marker in markers)
            {
                if ((marker.Group == Group.Enemies) != (pass == 0)) continue;
                float fade = Shown(marker, shown);
                if (fade <= 0f) continue;
                Vector2 at = ToScreen(marker.Pos);
                if (!vp.Contains(at)) continue;
                // Icons grow up to 25% as zoom rises from 1 to 4 and stay at 1.25 above that.
                float size = marker.Size * Mathf.Lerp(1f, 1.25f, Mathf.InverseLerp(1f, 4f, zoomShown));
                if (marker.Glow) UIKit.Glow(new Rect(at.x - size * 1.1f, at.y - size * 1.1f, size * 2.2f, size * 2.2f),
                    Glowing(marker.Tint, marker.Icon, 0.45f * fade));
                Icon(marker.Icon, at, size * (marker.Pulse ? 1f + 0.08f * Mathf.Sin(Time.unscaledTime * 5f) : 1f), Faded(marker.Tint, fade));
                // Only markers with a label can be hovered. The hit circle is half the icon plus 4
                // px.
                if (interactive && marker.Label != null && (mouse - at).sqrMagnitude <= (size * 0.5f + 4f) * (size * 0.5f + 4f))
                    hovered = marker;
            }
            // Friends on the shown floor.
            foreach (var (pos, yawDeg, color) in friends)
            {
                // Without a level map every friend shows, since LevelOf would return 0 for all of
                // them anyway.
                if (lm != null && LevelOf(pos) != shown) continue;
                Vector2 at = ToScreen(pos);
                if (!vp.Contains(at)) continue;
                Icon(MapIcon.Arrow, at, 22f, color, yawDeg);
            }
            if (Waypoint is Vector3 way)
            {
                if (!hidden[(int)Group.Waypoint])
                {
                    Vector2 at = ToScreen(way);
                    if (vp.Contains(at))
                        Icon(MapIcon.Pin, at + new Vector2(0f, -11f), 26f, Faded(PinRed, LevelOf(way) == shown ? 1f : 0.5f));
                }
            }
            // You: the arrow with an expanding ping, on the current level only, with
            // the view cone where the camera points.
            if (playerLevel == shown)
            {
                Vector2 at = ToScreen(player.Position);
                if (vp.Contains(at))
                {
                    // The ping runs from 0 to 1 and then restarts. Over one cycle the halo grows
                    // by 80 px and fades out.
                    float ping = Mathf.Repeat(Time.unscaledTime, StartZoom) / StartZoom;
                    UIKit.Glow(new Rect(at.x - 12f - 40f * ping, at.y - 12f - 40f * ping, 24f + 80f * ping, 24f + 80f * ping),
                        new Color(You.r, You.g, You.b, 0.5f * (1f - ping)));
                    Cone(at, 70f, Camera.main != null ? Camera.main.transform.eulerAngles.y : 0f, 0.22f);
                    Icon(MapIcon.Arrow, at, 28f, You, player.transform.eulerAngles.y);
                }
            }
            ScaleBar(vp, scale);
            Compass(new Vector2(vp.xMax - 44f, vp.yMax - 40f));
            Title(sheet, stage);
            DrawPanels(player, w, h, sheet, side, open, stage, interactive);
            // Drawn last so the tooltip lies over the panels as well.
            if (hovered is Marker h2) Tooltip(mouse, h2);
        }
        static Rect FallbackArea(StageDirector stage)
        {
            // The height is at least 1 so fit never divides by zero on a degenerate world.
            return stage != null && stage.zones.Count > 0
                ? stage.NavigationArea
                : new Rect(-World.HalfSize, World.MinZ, World.HalfSize * 2f, Mathf.Max(1f, World.MaxZ - World.MinZ));
        }
        /// <summary>
        /// ex and ez are how far the centre may move from the area's centre before the view would
        /// pass the area's edge. For example, an area 200 m wide seen through 1000 px at 10 px/m
        /// gives ex = 100 − 50 = 50. When the view is wider than the area, ex is 0 and the centre
        /// is locked.
        /// </summary>
        static Vector2 Clamped(Vector2 c, Rect area, Rect vp, float scale)
        {
            float ex = Mathf.Max(0f, area.width * 0.5f - vp.width * 0.5f / scale);
            float ez = Mathf.Max(0f, area.height * 0.5f - vp.height * 0.5f / scale);
            return new Vector2(
                Mathf.Clamp(c.x, area.center.x - ex, area.center.x + ex),
                Mathf.Clamp(c.y, area.center.y - ez, area.center.y + ez));
        }

        /// <summary>A world-space rectangle into the viewport, cropped to where it overlaps the
        /// viewport.</summary>
        static void DrawArea(Rect vp, Vector2 look, float scale, Rect area, Texture tex)
        {
            // The visible world rectangle, with z measured upward.
            Rect view = new(look.x - vp.width * 0.5f / scale, look.y - vp.height * 0.5f / scale,
                            vp.width / scale, vp.height / scale);
            float l = Mathf.Max(view.xMin, area.xMin), r = Mathf.Min(view.xMax, area.xMax);
            float b = Mathf.Max(view.yMin, area.yMin), t = Mathf.Min(view.yMax, area.yMax);
            if (r <= l || t <= b) return;
            // The world z top t maps to the screen top, since screen y grows downward.
            Rect dst = new(vp.x + (l - view.xMin) * scale, vp.y + (view.yMax - t) * scale,
                           (r - l) * scale, (t - b) * scale);
            // Texture coordinates start at the bottom-left, so v uses the distance from the area's
            // minimum z with no flip.
            Rect uv = new((l - area.xMin) / area.width, (b - area.yMin) / area.height,
                          (r - l) / area.width, (t - b) / area.height);
            GUI.DrawTextureWithTexCoords(dst, tex, uv, true);
        }
        void HandleInput(Player player, Rect vp, Rect area, float fit)
        {
            // Reads zoom on each call, so the positions before and after the zoom step below use
            // different scales.
            Vector2 ToWorld(Vector2 s)
            {
                float scale = fit * zoom;
                return new Vector2(look.x + (s.x - vp.center.x) / scale, look.y - (s.y - vp.center.y) / scale);
            }
            Event e = Event.current;
            switch (e.type)
            {
                case EventType.ScrollWheel when vp.Contains(e.mousePosition):
                    {
                        Vector2 before = ToWorld(e.mousePosition);
                        // Scrolling down zooms out and scrolling up zooms in, by 1.2 per notch,
                        // within 1–5. The look shift by before − after keeps the world point under
                        // the cursor fixed.
                        zoom = Mathf.Clamp(zoom * (e.delta.y > 0f ? 1f / 1.2f : 1.2f), 1f, 5f);
                        Vector2 after = ToWorld(e.mousePosition);
                        look += before - after;
                        e.Use();
                        break;
                    }
                case EventType.MouseDown when vp.Contains(e.mousePosition) &&
                                              (e.button == 0 || e.button == 1):
                    dragging = e.button == 0;
                    dragged = false;
                    dragFrom = e.mousePosition;
                    if (e.button == 1) DropPin(ToWorld(e.mousePosition), fit * zoom);
                    e.Use();
                    break;
                case EventType.MouseDrag when dragging:
                    {
                        Vector2 delta = e.mousePosition - dragFrom;
                        // Panning starts only after the pointer moves more than 4 px (16 squared).
                        // From then on every move pans, and dragFrom is updated each time, so each
                        // step moves only by its own delta.
                        if (dragged || delta.sqrMagnitude > 16f)
                        {
                            dragged = true;
                            float scale = fit * zoom;
                            look += new Vector2(-delta.x / scale, delta.y / scale);
                            dragFrom = e.mousePosition;
                        }
                        e.Use();
                        break;
                    }
                case EventType.MouseUp when dragging:
                    // A left press released without panning counts as a click and drops or removes
                    // the pin.
                    if (!dragged && vp.Contains(e.mousePosition))
                        DropPin(ToWorld(e.mousePosition), fit * zoom);
                    dragging = false;
                    e.Use();
                    break;
                case EventType.KeyDown:
                    switch (e.keyCode)
                    {
                        case KeyCode.Space:
                        case KeyCode.C:
                            look = new Vector2(player.Position.x, player.Position.z);
                            // Recentres on the player, zooms in to at least 2, and switches to the
                            // player's floor.
                            zoom = Mathf.Max(zoom, 2f);
                            // follow the player to wherever they are standing
                            shown = LevelOf(player.Position);
                            e.Use();
                            break;
                        case KeyCode.Equals:
                        case KeyCode.KeypadPlus:
                            zoom = Mathf.Min(5f, zoom * 1.2f);
                            e.Use();
                            break;
                        case KeyCode.Minus:
                        case KeyCode.KeypadMinus:
                            zoom = Mathf.Max(1f, zoom / 1.2f);
                            e.Use();
                            break;
                        case KeyCode.Alpha1: case KeyCode.Keypad1: // ground
                            shown = 0;
                            e.Use();
                            break;
                        // The key is used up even when the map lacks that level, and shown stays
                        // as it was.
                        case KeyCode.Alpha2: case KeyCode.Keypad2: // crypts
                            if (level != null && level.HasCrypts) shown = 1;
                            e.Use();
                            break;
                        case KeyCode.Alpha3: case KeyCode.Keypad3: // deep
                            if (level != null && level.HasDeep) shown = 2;
                            e.Use();
                            break;
                        case KeyCode.Backspace:
                        case KeyCode.Delete:
                            if (Waypoint != null) { Waypoint = null; Sfx.Play(SfxId.Click, 0.5f, 1f); }
                            e.Use();
                            break;
                    }
                    break;
            }
        }
        /// <summary>The floor keys alone, for a view that is not interactive but may pick floors.</summary>
        void FloorKeys()
        {
            Event e = Event.current;
            if (e.type != EventType.KeyDown || level == null) return;
            // Keys 1–3 map to levels 0–2. Any other key leaves the event for other handlers.
            int pick = e.keyCode == KeyCode.Alpha1 || e.keyCode == KeyCode.Keypad1 ? 0
                : e.keyCode == KeyCode.Alpha2 || e.keyCode == KeyCode.Keypad2 ? 1
                : e.keyCode == KeyCode.Alpha3 || e.keyCode == KeyCode.Keypad3 ? 2 : -1;
            if (pick < 0 || !level.HasLevel(pick)) return;
            // The click sound plays only on an actual change, but floorPicked is set either way,
            // which stops the view following the player until FollowFloor.
            if (pick != shown) Sfx.Play(SfxId.Click, 0.6f, 1f);
            shown = pick;
            floorPicked = true;
            e.Use();
        }
        /// <summary>Back to following the player's level after a floor was picked.</summary>
        public void FollowFloor() { floorPicked = false; }

        /// <summary>Drop or remove a pin at the fullscreen cursor. The pin takes the height of the
        /// shown floor's top there, else a fixed height per level (0, -10, -22).</summary>
        void DropPin(Vector2 world, float scale)
        {
            // A click within 16 screen pixels of the current pin removes it. The world distance is
            // scaled into pixels by the current scale.
            if (Waypoint is Vector3 pin && (new Vector2(pin.x - world.x, pin.z - world.y).magnitude * scale) < 16f)
            {
                Waypoint = null;
                Sfx.Play(SfxId.Click, 0.5f, 0.8f);
                return;
            }
            float floor = 0f;
            if (level != null)
            {
                int column = level.Column(world.x, world.y);
                // No column, or short.MinValue from TopOf, means no known floor at that spot.
                short top = column < 0 ? short.MinValue : level.TopOf(shown)[column];
                float crypt = shown == 2 ? -22f : shown == 1 ? -10f : 0f;
                // With no known top, the fixed height per level applies. Otherwise the pin sits at
                // (top + 1) × 0.5, so a top of 3 gives 2.0.
                floor = top == short.MinValue ? crypt : (top + 1) * 0.5f;
            }
            Waypoint = new Vector3(world.x, floor, world.y);
            Sfx.Play(SfxId.Click, 0.6f, 1.2f);
        }
        /// <summary>Stick-pan of the fullscreen view, slower the further in it is zoomed.</summary>
        public void Pan(Vector2 move)
        {
            if (move.sqrMagnitude < 0.01f || level == null) return;
            // World metres per second at full deflection is 220 / zoom, so at zoom 2 it is 110.
            // The look point is not clamped here; the next interactive DrawFull clamps it.
            look += move * (Time.unscaledDeltaTime * 220f / zoom);
        }
        /// <summary>
        /// Called on every event type from DrawFull, so the buttons inside these panels can react
        /// to mouse events before Repaint.
        /// </summary>
        void DrawPanels(Player player, float w, float h, Rect sheet, float side,
                        OpenStageDirector open, StageDirector stage, bool interactive)
        {
            Objectives(new Rect(40f, sheet.y, side, sheet.height), open, stage);
            Legend(new Rect(w - 40f - side, sheet.y, side, sheet.height), interactive);
            Tabs(sheet, interactive);
            Hints(new Rect(sheet.x, sheet.yMax + 22f, sheet.width, 40f), interactive);
        }
        void Title(Rect sheet, StageDirector stage)
        {
            string region = stage != null ? stage.RegionName.ToUpperInvariant() : "OPEN FIELD";
            // A plate of the accent colour behind the word, with posts at its ends, centred
            // on the sheet.
            ComicTheme.Fit(panelTitle, region, 520f, 30, 18);
            float width = ComicTheme.Width(region, panelTitle) + 70f;
            Rect plate = new Rect(sheet.center.x - width * 0.5f, sheet.y - 34f, width, 52f);
            // Draws a darker post at each end, s = −1 on the left and 1 on the right, before the
            // plate so the plate overlaps them.
            for (int s = -1; s <= 1; s += 2)
                ComicTheme.Plate(new Rect(s < 0 ? plate.x - 26f : plate.xMax - 8f, plate.y + 14f, 34f, 40f),
                    new Color(ComicTheme.CatchRed.r * 0.62f, ComicTheme.CatchRed.g * 0.62f, ComicTheme.CatchRed.b * 0.62f), 3f);
            UIKit.Fill(new Rect(plate.x + 5f, plate.y + 7f, plate.width, plate.height), new Color(0f, 0f, 0f, 0.5f));
            ComicTheme.Plate(plate, ComicTheme.CatchRed, 3f);
            UIKit.Fill(new Rect(plate.x + 3f, plate.y + 3f, plate.width - 6f, 3f), new Color(1f, 1f, 1f, 0.18f));
            Lettering(new Rect(plate.x, plate.y - 1f, plate.width, plate.height), region, panelTitle,
                Paper, Ink, 2.5f);
        }
        /// <summary>The level tabs (GROUND / CRYPTS / DEEP) above the sheet's right corner, shown
        /// only where the level map has more than the ground.</summary>
        void Tabs(Rect sheet, bool interactive)
        {
            // Nothing to switch between when the map has only the ground level.
            if (level == null || !level.HasCrypts && !level.HasDeep) return;
            int count = 0;
            for (int i = 0; i < Levels; i++) if (level.HasLevel(i)) count++;
            int slot = 0;
            for (int t = 0; t < Levels; t++)
            {
                if (!level.HasLevel(t)) continue;
                bool selected = t == shown;
                // Tabs are right-aligned at a 140 px pitch. With three levels the first starts 430
                // px left of the sheet's right edge. The selected tab is 8 px taller and raised 6
                // px.
                Rect bar = new(sheet.xMax - (count * 140f + 10f) + slot++ * 140f,
                               sheet.y - (selected ? 34f : 28f), 132f, selected ? 38f : 30f);
                ComicTheme.Plate(bar, selected ? MapPainter.Paper : ComicTheme.PaperShadow, 3f);
                // The selected tab drapes over the sheet's top edge, like a bookmark.
                if (selected) UIKit.Fill(new Rect(bar.x + 3f, bar.yMax - 4f, bar.width - 6f, 6f), MapPainter.Paper);
                UIKit.KeyCap(bar.x + 8f, bar.y + (bar.height - 24f) * 0.5f, 24f, (t + 1).ToString(),
                    selected ? 1f : 0.7f);
                ComicTheme.Label(new Rect(bar.x + 36f, bar.y, bar.width - 40f, bar.height), TabNames[t],
                    tabStyle, selected ? Ink : ComicTheme.A(Ink, 0.6f));
                // The invisible button covers the whole tab. GUI.Button is evaluated before
                // !selected, so clicking the selected tab is still handled but changes nothing.
                if ((interactive || floorsLive) && GUI.Button(bar, GUIContent.none, GUIStyle.none) && !selected)
                {
                    shown = t; floorPicked = true; Sfx.Play(SfxId.Click, 0.6f, 1f);
                }
            }
        }
        /// <summary>A scale bar: the first of 10/25/50/100/200 m that is at least 70 px long.</summary>
        static readonly float[] ScaleSteps = { 10f, 25f, 50f, 100f, 200f };
        static readonly string[] ScaleLabels = { "10 m", "25 m", "50 m", "100 m", "200 m" };
        /// <summary>
        /// Takes the first step at least 70 px long, else the last. At 2 px/m, 10 m gives 20 px and
        /// 25 m gives 50 px, so 50 m at 100 px is chosen.
        /// </summary>
        void ScaleBar(Rect vp, float scale)
        {
            int step = 0;
            while (step < ScaleSteps.Length - 1 && ScaleSteps[step] * scale < 70f) step++;
            float len = ScaleSteps[step] * scale;
            float x = vp.x + 26f, y = vp.yMax - 30f;
            // The backing chip is at least 60 px plus padding wide, even when the bar is shorter.
            Rect chip = new(x - 12f, y - 32f, Mathf.Max(len, 60f) + 24f, 48f);
            UIKit.Fill(new Rect(chip.x + 3f, chip.y + 4f, chip.width, chip.height), new Color(0f, 0f, 0f, 0.3f));
            ComicTheme.Plate(chip, ComicTheme.Paper, 2.5f);
            UIKit.Fill(new Rect(x - 2f, y - 2f, len + 4f, 10f), Ink);
            UIKit.Fill(new Rect(x, y, len * 0.5f, 6f), MapPainter.Paper);
            UIKit.Fill(new Rect(x + len * 0.5f, y, len * 0.5f, 6f), Ink);
            ComicTheme.Label(new Rect(x, y - 26f, 200f, 22f), ScaleLabels[step], scaleStyle, Ink);
        }
        /// <summary>
        /// The full map never rotates, so its compass always points up.
        /// </summary>
        void Compass(Vector2 c)
        {
            ComicTheme.InkDisc(c, 28f, ComicTheme.Paper, 2.5f);
            Icon(MapIcon.Arrow, c + new Vector2(0f, 3f), 32f, ComicTheme.CatchRed);
            Vector2 n = c + new Vector2(0f, -34f);
            ComicTheme.InkDisc(n, 13f, ComicTheme.CatchRed, 2.5f);
            ComicTheme.Label(new Rect(n.x - 12f, n.y - 13f, 24f, 26f), "N", northStyle, Paper);
        }
        void Objectives(Rect r, OpenStageDirector open, StageDirector stage)
        {
            float y = r.y;
            y = PanelHeading(r.x, y, r.width, "OBJECTIVE");
            // A missing stage shows a plain default line.
            string objective = stage != null ? stage.Objective : "Survive";
            float oh = ComicTheme.Height(objective, panelText, r.width - 28f);
            Rect box = new(r.x, y, r.width, oh + 22f);
            ComicTheme.Plate(box, Paper, 3f);
            ComicTheme.Label(new Rect(box.x + 14f, box.y + 10f, box.width - 28f, oh), objective, panelText, Ink);
            y = box.yMax + 18f;
            if (open == null) return;
            int found = 0;
            // Counts broken seals against the total for the heading.
            foreach (OpenStageDirector.Seal s in open.seals) if (s.broken) found++;
            y = PanelHeading(r.x, y, r.width, "BLOOD SEALS  " + found + " / " + open.seals.Count);
            // The box height is fixed ahead of drawing: 14 + 48 per seal, 34 + 48 per warden when
            // there are any, and 48 for the gate row. This has to match the rows drawn below.
            box = new Rect(r.x, y, r.width, 14f + open.seals.Count * 48f +
                          (open.wardens.Count > 0 ? 34f + open.wardens.Count * 48f : 0f) + 48f);
            ComicTheme.Plate(box, Paper, 3f);
            float at = box.y + 8f;
            foreach (OpenStageDirector.Seal seal in open.seals)
            {
                // An unfound seal shows a faded broken icon.
                Icon(seal.found ? seal.broken ? MapIcon.SealBroken : MapIcon.Seal : MapIcon.SealBroken,
                    new Vector2(box.x + 26f, at + 20f), 30f, seal.found ? Color.white : new Color(1f, 1f, 1f, 0.35f));
                ComicTheme.Label(new Rect(box.x + 50f, at + 2f, box.width - 58f, 22f), seal.name, panelSmall, Ink);
                string sub = seal.broken ? "broken" : seal.found ? "holding  ·  " + seal.where : "not found yet  ·  " + seal.where;
                ComicTheme.Label(new Rect(box.x + 50f, at + 22f, box.width - 58f, 20f), sub, legendText,
                    ComicTheme.A(Ink, seal.broken ? 0.55f : 0.8f));
                at += 48f;
            }
            if (open.wardens.Count > 0)
            {
                UIKit.Fill(new Rect(box.x + 12f, at + 4f, box.width - 24f, 2f), ComicTheme.A(Ink, 0.2f));
                ComicTheme.Label(new Rect(box.x + 14f, at + 8f, box.width - 28f, 22f), "THE WAYS IN", panelSmall, ComicTheme.CatchRed);
                at += 34f;
                foreach (OpenStageDirector.Warden warden in open.wardens)
                {
                    Icon(MapIcon.Horned, new Vector2(box.x + 26f, at + 20f), 28f, warden.slain ? Grey : Gold);
                    ComicTheme.Label(new Rect(box.x + 50f, at + 2f, box.width - 58f, 22f), warden.name, panelSmall, Ink);
                    string sub = warden.slain ? "slain  ·  its gate is open" :
                                 warden.GateOpen ? "its gate stands open" : "holds the gate  ·  " + warden.where;
                    ComicTheme.Label(new Rect(box.x + 50f, at + 22f, box.width - 58f, 20f), sub, legendText,
                        ComicTheme.A(Ink, warden.slain ? 0.55f : 0.8f));
                    at += 48f;
                }
            }
            // The Demon Gate: sealed until every Blood Seal breaks.
            Icon(open.FinalOpen ? MapIcon.Door : MapIcon.GateShut, new Vector2(box.x + 26f, at + 20f), 28f, Color.white);
            ComicTheme.Label(new Rect(box.x + 50f, at + 2f, box.width - 58f, 22f), "The Demon Gate", panelSmall, Ink);
            ComicTheme.Label(new Rect(box.x + 50f, at + 22f, box.width - 58f, 20f),
                open.FinalOpen ? "open  ·  the boss waits below" : "sealed  ·  in the crypts' drain", legendText,
                ComicTheme.A(Ink, 0.8f));
            y = box.yMax + 18f;
            // The hunt: torches lit and demi-boss camps slain, out of all of them.
            int torchTotal = 0, torchLit = 0, camps = 0, campsSlain = 0;
            foreach (ChargeTorch torch in ChargeTorch.All)
                if (torch != null) { torchTotal++; if (torch.Lit) torchLit++; }
            foreach (DemiBossCamp camp in DemiBossCamp.All)
                if (camp != null) { camps++; if (camp.Slain) campsSlain++; }
            // The hunt box is skipped when there are no torches or camps, or when less than 100 px
            // of the panel remains.
            if (torchTotal + camps == 0 || y + 100f > r.yMax) return;
            y = PanelHeading(r.x, y, r.width, "THE HUNT");
            box = new Rect(r.x, y, r.width, 92f);
            ComicTheme.Plate(box, Paper, 3f);
            Icon(MapIcon.Flame, new Vector2(box.x + 26f, box.y + 26f), 26f, new Color(1f, 0.6f, 0.2f));
            ComicTheme.Label(new Rect(box.x + 50f, box.y + 14f, box.width - 58f, 24f), "Torches lit  " + torchLit + " / " + torchTotal, panelSmall, Ink);
            Icon(MapIcon.Skull, new Vector2(box.x + 26f, box.y + 66f), 26f, new Color(0.75f, 0.45f, 1f));
            ComicTheme.Label(new Rect(box.x + 50f, box.y + 54f, box.width - 58f, 24f), "Demi-bosses slain  " + campsSlain + " / " + camps, panelSmall, Ink);
        }
        /// <summary>A panel heading: a plaque of the accent colour with outlined lettering.</summary>
        float PanelHeading(float x, float y, float width, string text)
        {
            ComicTheme.Fit(panelTitle, text, width - 30f, 22, 14);
            // The plaque is as wide as the text plus 30 px, but never wider than the panel.
            float w = Mathf.Min(width, ComicTheme.Width(text, panelTitle) + 30f);
            Rect r = new(x - 6f, y, w, 34f);
            UIKit.Fill(new Rect(r.x + 3f, r.y + 4f, r.width, r.height), new Color(0f, 0f, 0f, 0.45f));
            ComicTheme.Plate(r, ComicTheme.CatchRed, 3f);
            Lettering(r, text, panelTitle, Paper, Ink, 2f);
            return r.yMax + 6f;
        }
        /// <summary>
        /// Toggling a row here changes hidden, which Shown and the waypoint checks read on both
        /// maps.
        /// </summary>
        void Legend(Rect r, bool interactive)
        {
            float y = PanelHeading(r.x, r.y, r.width, "LEGEND");
            float rh = 50f;
            // Height is 70 px for the player row and padding, 50 px per row, and one or two footer
            // lines.
            Rect box = new(r.x, y, r.width, 70f + Rows.Length * rh + (interactive ? 50f : 26f));
            ComicTheme.Plate(box, Paper, 3f);
            float at = box.y + 8f;
            Icon(MapIcon.Arrow, new Vector2(box.x + 26f, at + 22f), 26f, You);
            ComicTheme.Label(new Rect(box.x + 64f, at + 4f, box.width - 70f, 22f),
                Coop.Active ? "You  ·  Your Friends" : "You", panelSmall, Ink);
            ComicTheme.Label(new Rect(box.x + 64f, at + 24f, box.width - 70f, 20f), "and the way the camera looks", legendText, ComicTheme.A(Ink, 0.75f));
            at += 56f;
            foreach (var row in Rows)
            {
                Rect hit = new(box.x + 4f, at, box.width - 8f, rh - 2f);
                bool off = hidden[(int)row.group];
                if (interactive && hit.Contains(Event.current.mousePosition)) UIKit.Fill(hit, ComicTheme.A(Ink, 0.07f));
                float alpha = off ? 0.3f : 1f;
                // Uses fixed sample colours from LegendTint, since real markers are tinted per
                // object.
                Icon(row.icon, new Vector2(box.x + 24f, at + 24f), row.group == Group.Enemies ? 14f : 26f, Faded(LegendTint(row.icon), alpha));
                if (row.variant != MapIcon.Count) Icon(row.variant, new Vector2(box.x + 46f, at + 30f), 20f, Faded(LegendTint(row.variant), alpha));
                ComicTheme.Label(new Rect(box.x + 64f, at + 4f, box.width - 70f, 22f), row.name, panelSmall, ComicTheme.A(Ink, alpha));
                if (row.sub != null) ComicTheme.Label(new Rect(box.x + 64f, at + 24f, box.width - 70f, 20f),
                    off ? "hidden" : row.sub, legendText, ComicTheme.A(Ink, 0.7f * alpha));
                // A hidden row's name is struck through in red as wide as its text.
                if (off) UIKit.Fill(new Rect(box.x + 62f, at + 15f,
                    Mathf.Min(box.width - 70f, ComicTheme.Width(row.name, panelSmall) + 4f), 2f),
                    ComicTheme.A(ComicTheme.CatchRed, 0.8f));
                if (interactive && GUI.Button(hit, GUIContent.none, GUIStyle.none))
                {
                    // hidden is set to the opposite of off, which flips the row.
                    hidden[(int)row.group] = !off;
                    Sfx.Play(SfxId.Click, 0.5f, off ? 1.1f : 0.9f);
                }
                at += rh;
            }
            ComicTheme.Label(new Rect(box.x + 14f, at + 2f, box.width - 28f, 20f), "Blank parchment: ground you haven't explored", legendText, ComicTheme.A(Ink, 0.6f));
            if (interactive) ComicTheme.Label(new Rect(box.x + 14f, at + 24f, box.width - 28f, 20f), "Click a row to hide or show it", legendText, ComicTheme.A(Ink, 0.6f));
        }
        /// <summary>
        /// Colours for the legend's sample icons only. Other icons draw white.
        /// </summary>
        static Color LegendTint(MapIcon icon)
        {
            switch (icon)
            {
                case MapIcon.Horned: return BossRed;
                case MapIcon.Skull: return new Color(0.75f, 0.45f, 1f);
                case MapIcon.Hat: return VendorWizard.TierColor(Rarity.Rare);
                case MapIcon.Flame: return new Color(1f, 0.6f, 0.2f);
                case MapIcon.Torch: return ColdTorch;
                case MapIcon.Dot: return EnemyRed;
                case MapIcon.Pin: return PinRed;
                default: return Color.white;
            }
        }

        /// <summary>
        /// x advances after each hint, so the hints run left to right in call order.
        /// </summary>
        void Hints(Rect r, bool interactive)
        {
            float x = r.x, y = r.y;
            // A key in its cap, then what it does, one hint per input.
            void Hint(string label, params string[] caps)
            {
                foreach (string cap in caps) x = UIKit.KeyCap(x, y, RevealRadius, cap) + 5f;
                x += 3f;
                UIKit.Shadow(new Rect(x, y - 2f, 300f, 32f), label, keyHint, new Color(1f, 1f, 1f, 0.85f));
                x += ComicTheme.Width(label, keyHint) + 26f;
            }
            if (interactive)
            {
                Hint("Zoom", "Wheel");
                Hint("Pan", "Drag");
                Hint("Waypoint", "Click");
                Hint("Find me", "Space");
                if (level != null && level.HasDeep) Hint("Ground / Crypts / Deep", "1", "2", "3");
                else if (level != null && level.HasCrypts) Hint("Ground / Crypts", "1", "2");
                Hint("Close", "M");
            }
            else if (floorsLive)
            {
                if (level != null && level.HasDeep) Hint("Ground / Crypts / Deep", "1", "2", "3");
                else if (level != null && level.HasCrypts) Hint("Ground / Crypts", "1", "2");
                Hint("Close", "M");
            }
            else
            {
                Hint("Release to close", "M");
                Hint("Tap to open it (zoom, pan, waypoints)", "M");
            }
        }
        void Tooltip(Vector2 mouse, Marker m)
        {
            // As wide as the longer of label and subtitle plus 24 px. The tooltip is placed right
            // and below the cursor and is not kept on screen.
            float w = Mathf.Max(ComicTheme.Width(m.Label, tipTitle),
                m.Sub != null ? ComicTheme.Width(m.Sub, tipText) : 0f) + 24f;
            Rect r = new(mouse.x + 18f, mouse.y + 8f, w, m.Sub != null ? 56f : 34f);
            UIKit.Fill(new Rect(r.x + 3f, r.y + 4f, r.width, r.height), new Color(0f, 0f, 0f, 0.45f));
            ComicTheme.Plate(r, Paper, 2.5f);
            ComicTheme.Label(new Rect(r.x + 12f, r.y + 5f, r.width - 20f, 24f), m.Label, tipTitle, Ink);
            if (m.Sub != null) ComicTheme.Label(new Rect(r.x + 12f, r.y + 29f, r.width - 20f, 22f), m.Sub, tipText,
                ComicTheme.A(Ink, 0.75f));
        }
        /// <summary>
        /// The icon is drawn at its centre. Any rotation turns around that centre, and GUI.color
        /// and GUI.matrix are restored afterwards.
        /// </summary>
        static void Icon(MapIcon icon, Vector2 at, float size, Color tint, float angle = 0f)
        {
            Rect rect = new(at.x - size * 0.5f, at.y - size * 0.5f, size, size);
            Color old = GUI.color;
            GUI.color = tint;
            if (angle != 0f)
            {
                Matrix4x4 saved = GUI.matrix;
                GUI.matrix = saved * CollectorCards.Turn(angle, at);
                GUI.DrawTexture(rect, MapIcons.Get(icon));
                GUI.matrix = saved;
            }
            else GUI.DrawTexture(rect, MapIcons.Get(icon));
            if (icon == MapIcon.Flame)
            {
                // The flame's core on top, without the tint so it stays bright.
                GUI.color = new Color(1f, 1f, 1f, tint.a);
                GUI.DrawTexture(rect, MapIcons.Get(MapIcon.FlameCore));
            }
            GUI.color = old;
        }

        /// <summary>
        /// The cone texture is turned by yaw around the given point and drawn in a warm tint at the
        /// given alpha.
        /// </summary>
        static void Cone(Vector2 at, float length, float yaw, float alpha)
        {
            Matrix4x4 saved = GUI.matrix;
            GUI.matrix = saved * CollectorCards.Turn(yaw, at);
            Color old = GUI.color;
            GUI.color = new Color(1f, 0.97f, 0.88f, alpha);
            GUI.DrawTexture(new Rect(at.x - length, at.y - length, length * 2f, length * 2f), MapIcons.Cone);
            GUI.color = old;
            GUI.matrix = saved;
        }
        /// <summary>
        /// Multiplies the alpha, so a marker that is already translucent stays proportionally so.
        /// </summary>
        static Color Faded(Color c, float a) { return new Color(c.r, c.g, c.b, c.a * a); }
        /// <summary>Stroke behind fill for plate lettering.</summary>
        static void Lettering(Rect r, string text, GUIStyle style, Color fill, Color stroke, float width)
        {
            UIKit.OutlinedBack(r, text, style, 0f, stroke, width);
            UIKit.OutlinedFront(r, text, style, fill);
        }
        /// <summary>
        /// Colour for a rim pointer: the marker's tint where the icon takes tint, else a fixed
        /// colour by icon, gold by default.
        /// </summary>
        static Color MarkerColor(in Marker m)
        {
            if (MapIcons.Tinted(m.Icon)) return m.Tint;
            switch (m.Icon)
            {
                case MapIcon.Seal: return new Color(0.85f, 0.16f, 0.12f);
                case MapIcon.Alert: return new Color(1f, 0.30f, 0.24f);
                case MapIcon.Portal: return new Color(0.63f, 0.42f, 1f);
                default: return Gold;
            }
        }
        /// <summary>
        /// Like MarkerColor, but gives the halo colour with the given alpha.
        /// </summary>
        static Color Glowing(Color tint, MapIcon icon, float a)
        {
            Color c = MapIcons.Tinted(icon) ? tint
                : icon == MapIcon.Portal ? new Color(0.6f, 0.4f, 1f)
                : icon == MapIcon.Seal ? new Color(1f, 0.15f, 0.1f)
                : new Color(1f, 0.85f, 0.35f);
            return new Color(c.r, c.g, c.b, a);
        }
        void EnsureStyles()
        {
            // ComicTheme's styles are ensured on every call, because the styles below are copies
            // of them. The local styles are built only once.
            ComicTheme.EnsureStyles();
            if (placeStyle != null) return;
            placeStyle = GameFonts.In(new GUIStyle(ComicTheme.Ribbon)
                { alignment = TextAnchor.MiddleCenter, fontSize = 18 }, GameFonts.Map);
            captionStyle = GameFonts.In(new GUIStyle(ComicTheme.Ribbon)
                { alignment = TextAnchor.MiddleCenter, fontSize = 19 }, GameFonts.Map);
            letterStyle = new GUIStyle(ComicTheme.BadgeSmall) { fontSize = 14 };
            northStyle = new GUIStyle(ComicTheme.Badge) { fontSize = 17 };
            panelTitle = new GUIStyle(ComicTheme.Ribbon)
                { alignment = TextAnchor.MiddleCenter, fontSize = 22 };
            panelText = new GUIStyle(ComicTheme.Text) { fontSize = 19, richText = false };
            panelSmall = new GUIStyle(ComicTheme.Text)
                { fontSize = 17, fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Clip };
            legendText = new GUIStyle(ComicTheme.Small)
                { fontSize = 14, wordWrap = false, clipping = TextClipping.Clip };
            tipTitle = new GUIStyle(ComicTheme.Text)
                { fontSize = 18, fontStyle = FontStyle.Bold, wordWrap = false };
            tipText = new GUIStyle(ComicTheme.Small) { fontSize = 15, wordWrap = false };
            tabStyle = new GUIStyle(ComicTheme.Tab) { fontSize = 17 };
            keyHint = new GUIStyle(UIKit.Label) { fontSize = 19, wordWrap = false, alignment = TextAnchor.MiddleLeft };
            scaleStyle = new GUIStyle(UIKit.Small)
                { fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.LowerLeft, wordWrap = false };
        }

        /// <summary>The next open of the full map re-centres on the player at the starting zoom.</summary>
        public void ResetView() { lookSet = false; }
    }
}
