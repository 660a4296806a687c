using UnityEngine;

namespace BrateNo
{
    // the map overlay. the map key opens it, and the pause menu can swap to it.
    // movement input pans while it's open.
    [DefaultExecutionOrder(1000)]
    public sealed class MapHUD : MonoBehaviour
    {
        private static MapHUD instance;
        private bool open;
        private readonly WorldMap map = new WorldMap();

        // the map key's a hold-to-peek while playing. tap it and the map holds open,
        // no need to keep the key down. tap it again to close.
        private const float TapTime = 0.25f;
        private bool fromPause;         // came from the pause menu, so closing returns to it
        private bool peeking;           // just for the time the key's held
        private bool pinned;            // tapped the key in co-op, the next press closes
        private bool wasHeld;
        private float pressedAt;

        // second press, closes the pinned map. GameInput.MapHeld's a held
        // state not a press, so every close watches for the positive edge.
        public static bool Unpin()
        {
            if (instance == null || !instance.pinned) return false;
            instance.pinned = instance.peeking = false;
            Sfx.Play(SfxId.Click, 0.5f, 0.85f, 0.06f);
            return true;
        }

        public static bool IsOpen => instance != null && instance.open;
        public static bool Peeking => instance != null && instance.peeking;

        // something else plugging in next to the mouse cursor should ask whether any map is up
        // and leave the corner to it a frame before the map draws over what it placed
        public static bool Showing => IsOpen || Peeking;

        // where the waypoint was last left, for anything that wants to reach for the same place
        public static Vector3? Waypoint => instance != null ? instance.map.Waypoint : null;
        public static void ClearWaypoint() { if (instance != null) instance.map.ClearWaypoint(); }

        private void Awake() => instance = this;
        private void Start() => map.Warm();   // warm at scene load so building the first map doesn't hitch
        private void OnDestroy()
        {
            if (instance == this) instance = null;
            // drop the map's cached textures on a level change or scene reload
            map.Dispose();
        }

        // pause menu stays up with the map on
        public static void OpenFromPause()
        {
            GameManager gm = GameManager.Instance;
            if (instance == null || gm == null || gm.State != GameState.Paused) return;
            instance.Show(true);
        }

        // bool tells the caller the map was the top of the stack and is now gone
        public static bool Close()
        {
            if (!IsOpen) return false;
            instance.open = false;
            Sfx.Play(SfxId.Click, 0.5f, 0.85f, 0.06f);
            // Only resumes when the map paused the game itself; opened from the pause menu it
            // falls back to that menu.
            if (!instance.fromPause) GameManager.Instance?.Resume();
            return true;
        }

        // not a toggle, closes the map and tells whether it was opened from the pause menu
        public static bool Hide()
        {
            // Read before clearing open so the caller learns where to return without the click or
            // resume Close does.
            bool was = instance != null && instance.fromPause;
            if (instance != null) instance.open = false;
            return was;
        }

        private void Show(bool fromPauseMenu)
        {
            open = true;
            peeking = false;
            fromPause = fromPauseMenu;
            map.ResetView();
            Sfx.Play(SfxId.Click, 0.6f, 1.1f, 0.06f);
        }

        private void Update()
        {
            GameManager gm = GameManager.Instance;
            Player player = Player.Instance;
            bool held = GameInput.MapHeld;

            // With no game manager or player every map state is cleared, and wasHeld still tracks
            // the key so a key held across this doesn't count as a fresh press afterwards.
            if (gm == null || player == null) { open = peeking = pinned = false; wasHeld = held; return; }

            map.Tick(player);

            if (open)
            {
                // anything over the map going away takes it with it, time again, settings,
                // the inventory
                if (gm.State != GameState.Paused || HUD.SettingsOpen || InventoryPanel.IsOpen) { open = false; }
                else if (held && !wasHeld) Close();
                else map.Pan(GameInput.Move);
            }
            else if (gm.IsPlaying || DownedInCoop(gm))
            {
                // either hold the key to peek or tap it so it stays. tapping pauses if you're
                // alone, but in co-op the map just stays pinned where you left it instead
                if (pinned)
                {
                    // While pinned, only a fresh press closes it; releasing the key does nothing,
                    // so the tap that pinned it can't immediately unpin it.
                    if (held && !wasHeld) Unpin();
                }
                else if (held && !wasHeld) { peeking = true; pressedAt = Time.unscaledTime; }
                else if (!held && peeking)
                {
                    peeking = false;
                    // Measured on unscaled time so a paused or slowed timescale can't stretch a
                    // tap into a hold. Released before 0.25s is a tap, later it was just a peek.
                    if (Time.unscaledTime - pressedAt < TapTime)
                    {
                        // Pinning keeps peeking true, because OnGUI only draws the overlay while
                        // peeking; pinned only changes how it's drawn.
                        if (Coop.Active) { pinned = peeking = true; map.FollowFloor(); Sfx.Play(SfxId.Click, 0.6f, 1.1f, 0.06f); }
                        else
                        {
                            gm.PauseForMap();
                            // PauseForMap may refuse, so the map only opens if the game actually
                            // reached the paused state.
                            if (gm.State == GameState.Paused) Show(false);
                        }
                    }
                }
            }
            else
            {
                peeking = pinned = false;
                // From the pause menu a fresh press opens the map on top of it, but not over
                // settings or the inventory.
                if (held && !wasHeld && gm.State == GameState.Paused && !HUD.SettingsOpen && !InventoryPanel.IsOpen) Show(true);
            }

            // Updated on every path that reaches here so the next frame's edge check compares
            // against this frame's key state.
            wasHeld = held;
        }

        private static bool DownedInCoop(GameManager gm) => gm.State == GameState.Playing && Coop.LocalDowned && !CoopPause.Frozen;

        // late, after the frame's updates, so the minimap shows where everything ended up
        private void LateUpdate()
        {
            GameManager gm = GameManager.Instance;
            Player player = Player.Instance;
            if (gm == null || player == null || !MinimapShown(gm)) return;
            map.RenderMinimap(player);
        }

        /// <summary>
        /// Hidden whenever the full map or a peek is up, so the two never draw together.
        /// </summary>
        private static bool MinimapShown(GameManager gm) => GameSettings.MinimapMode != 2
            && gm.IsPlaying && !GameInput.StatsHeld && !Showing;

        private void OnGUI()
        {
            GameManager gm = GameManager.Instance;
            Player player = Player.Instance;
            if (gm == null || player == null || gm.State == GameState.Transition) return;
            // Negative depth draws this GUI above the ones with higher depth.
            GUI.depth = -7;
            float s = UIKit.Begin();
            float H = 1080f;

            if (open) map.DrawFull(player, s, H, true, false);
            else if (peeking) map.DrawFull(player, s, H, false, pinned);
            else if (MinimapShown(gm) && !BuildMoments.Cinematic) map.DrawMinimap(player, s);
        }
    }
}
