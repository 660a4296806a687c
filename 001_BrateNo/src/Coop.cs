using System.Text;
using UnityEngine;
using VelraLia.Net;

namespace BrateNo
{
    /// Co-op rules shared by host and clients: player scaling, downed/revive timing,
    /// menu courtesy, player names, slot colors and spawn fan-out.
    public static class Coop
    {
        /// <summary>
        /// Part of VersionKey, so changing it stops peers on the old value from pairing.
        /// </summary>
        public const int ProtocolVersion = 3;
        public const int MaxPlayers = 4;

        // Scaling, per extra player.
        public const float HordePerExtraPlayer = 0.60f;
        /// <summary>
        /// Enemy health grows linearly with player count, so four players give 1 + 0.3 * 3 = 1.9
        /// times the health.
        /// </summary>
        public const float HealthPerExtraPlayer = 0.30f;
        /// <summary>
        /// Boss health grows twice as fast, so four players give 2.8 times the health.
        /// </summary>
        public const float BossHealthPerExtraPlayer = 0.60f;

        /// ---- downed / respawn ----
        public const float ReviveSeconds = 4f;
        public const float ReviveRadius = 3.5f;
        /// Revived players come back at 40% HP.
        public const float ReviveHealth = 0.4f;
        public const float ReviveDrain = 0.10f;
        public const float ReviveGrace = 3f;
        public const float ReviveShoveRadius = 5f;
        public const float ReviveShove = 24f;
        public const float KnockdownRadius = 8f;
        public const float KnockdownShove = 36f;
        public const float ReviverDamage = 0.5f;
        public const float WardPush = 6f;
        /// Respawn clock: 30s, plus 15s per down.
        public const float RespawnSeconds = 30f;
        public const float RespawnPerDown = 15f;
        /// Everyone comes back at full health.
        public const float RespawnHealth = 1f;

        /// ---- shop-card votes ----
        public const float CardSeconds = 20f;

        /// ---- pause & upgrade-menu courtesy ----
        public const float MenuShieldSeconds = 15f;  // per menu.
        public const float MenuRejoinSeconds = 5f;
        public const float MenuGrace = 1.5f;
        public const float MenuGraceAfter = 0.75f;
        public const float MenuGraceCooldown = 6f;
        public const float MenuShoveRadius = 4f;
        public const float MenuShove = 18f;

        public static CoopSession Session => CoopSession.Instance;

        /// Routes the netcode's log output to the Unity console.
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void HookNetLog()
        {
            VelraLia.Net.NetLog.Info = UnityEngine.Debug.Log;
            VelraLia.Net.NetLog.Warn = UnityEngine.Debug.LogWarning;
        }
        public static bool Active => CoopSession.RunActive;
        public static bool IsHost => CoopSession.RunIsHost;
        public static bool IsClient => CoopSession.RunActive && !CoopSession.RunIsHost;
        public static int Seed => Session != null ? Session.Seed : 0;
        /// <summary>
        /// Reads 1 when not in a run, and never below 1 even if the session reports zero players.
        /// </summary>
        public static int PlayerCount => Active ? Mathf.Max(1, Session.PlayerCount) : 1;

        /// Everything that must MATCH between peers to share a run: protocol and game version.
        /// Dev builds (any editor run, or a build with a "local" commit stamp) carry a /dev
        /// suffix and the build version, so they only pair with other dev builds.
        public static string VersionKey
        {
            get
            {
                // Dev peers key on BuildInfo.Version, release peers on Application.version, so a
                // dev build never matches a release build.
                bool dev = Application.isEditor || BuildInfo.Commit == "local";
                return dev
                    ? $"{ProtocolVersion}|{BuildInfo.Version}|dev"
                    : $"{ProtocolVersion}|{Application.version}";
            }
        }

        /// Per-player scale applied at enemy spawn. 1 solo.
        public static float HordeScale => 1f + HordePerExtraPlayer * (PlayerCount - 1);
        /// The same scale, counting only the players currently fighting.
        public static float FightingHordeScale => 1f + HordePerExtraPlayer * (FightingCount - 1);
        /// <summary>
        /// XP is divided by the fighting horde scale, so with 2 of 4 players fighting each kill
        /// gives 1 / 1.6 = 0.625 of its XP.
        /// </summary>
        public static float XpScale => Active ? 1f / FightingHordeScale : 1f;

        /// <summary>
        /// Caches the fighting count per frame, so PlayerTargets.All is walked at most once a
        /// frame.
        /// </summary>
        private static int fightingFrame = -1, fighting = 1;
        public static int FightingCount
        {
            get
            {
                if (!Active) return 1;
                if (fightingFrame == Time.frameCount) return fighting;
                fightingFrame = Time.frameCount;
                int n = 0;
                foreach (var t in PlayerTargets.All)
                    if (t.Valid && t.Fighting) n++;
                // Clamped to at least 1, so the horde scale never drops below solo even when
                // everyone is downed or in a menu.
                return fighting = Mathf.Clamp(n, 1, PlayerCount);
            }
        }
        /// Per-player enemy health scale.
        public static float HealthScale => 1f + HealthPerExtraPlayer * (PlayerCount - 1);
        public static float BossHealthScale => 1f + BossHealthPerExtraPlayer * (PlayerCount - 1);

        /// ---- shared local-state queries ----
        public static bool LocalDowned => Active && Session.LocalDowned;
        /// Whether the local player is currently shielded from the horde while in a menu.
        public static bool LocalShielded
        {
            get
            {
                if (!Active) return false;
                // A frozen game simulates nothing, so the shield holds for the whole pause.
                if (CoopPause.Frozen) return true;
                GameManager gm = GameManager.Instance;
                if (gm == null) return false;
                switch (gm.State)
                {
                    // Level-up picks and transitions hold you until you answer.
                    case GameState.LevelUp:
                    case GameState.Transition:
                        return true;
                    // Your own menu: spent time per menu.
                    case GameState.Paused:
                    case GameState.Shopping:
                    case GameState.Jackpot:
                        // Pause, shop and jackpot each have their own remaining shield time, and
                        // the shield drops once that menu's time is used up.
                        return CoopMenus.ShieldLeft(gm.State) > 0f;
                    default:
                        return false;
                }
            }
        }

        /// You're in a menu.
        public static bool LocalInMenu => Active && GameManager.Instance != null
            && CoopMenus.IsMenu(GameManager.Instance.State);

        /// Per-player lobby name, persisted in PlayerPrefs.
        public static string PlayerName
        {
            get
            {
                // An empty or whitespace name is replaced by a random Player100 to Player999,
                // which is saved so it stays the same across sessions.
                string n = PlayerPrefs.GetString("bonk.coop.name", "");
                if (string.IsNullOrWhiteSpace(n))
                {
                    n = "Player" + Random.Range(100, 1000);
                    PlayerPrefs.SetString("bonk.coop.name", n);
                }
                return n;
            }
            set => PlayerPrefs.SetString("bonk.coop.name", Clean(value, 16, "Player"));
        }

        /// Names are shown in label markup, so control characters and angle brackets are
        /// stripped and the length is capped.
        public static string Clean(string s, int max, string fallback = "")
        {
            if (string.IsNullOrEmpty(s)) return fallback;
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                // Characters are filtered before the length cap, so stripped characters do not
                // count toward max. Trimming after the cap can leave a result shorter than max.
                if (char.IsControl(c) || c == '<' || c == '>') continue;
                sb.Append(c);
                if (sb.Length >= max) break;
            }
            string t = sb.ToString().Trim();
            // Input that is only stripped characters or whitespace gives the fallback.
            return t.Length > 0 ? t : fallback;
        }

        /// Player tints, by slot: gold, then blue, lime and pink.
        public static Color SlotColor(int id) =>
            id == 0 ? new Color(1f, 0.82f, 0.30f) :
            id == 1 ? new Color(0.40f, 0.80f, 1f) :
            id == 2 ? new Color(0.55f, 1f, 0.45f) :
                      new Color(1f, 0.50f, 0.85f);

        /// Spawn fan-out so co-op starts don't stack all players on one point.
        public static Vector3 StartOffset(int id)
        {
            if (!Active || id <= 0) return Vector3.zero;
            // Quarter turns at radius 2.2: id 1 goes to +Z, id 2 to -X and id 3 to -Z. Slot 0
            // stays on the spawn point.
            float ang = id * Mathf.PI * 0.5f;
            return new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 2.2f;
        }
    }
}
