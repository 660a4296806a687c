using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // Get back up. Once per run, the moment you would lose, the arena stops: if you want, the toy
    // finds its feet with a slice of health, a breath of immunity and an expanding blast of pale
    // light that throws every enemy off it.
    //
    // It is a choice, not a cliff: stay down and the run ends as it always did. A key press or a
    // click gets up; waiting out the prompt gets up too.
    public sealed class SecondWind : MonoBehaviour
    {
        public static SecondWind Instance { get; private set; }

        [Tooltip("Real seconds to choose before it gets you up anyway.")]
        public float decideSeconds = 8f;
        // Health you wake up on - a slice, not a heal.
        [Range(0.05f, 1f)] public float healthShare = 0.3f;
        [Tooltip("Seconds untouchable once you're up.")]
        public float graceSeconds = 2.5f;
        [Tooltip("The blast throws every enemy within this many metres off you...")]
        public float blastRadius = 14f;
        [Tooltip("...and ordinary enemies within this many lose blastShare of their health (bosses, elites and hunters bossShare).")]
        public float hurtRadius = 8f;
        [Range(0f, 1f)] public float blastShare = 0.6f;
        [Range(0f, 1f)] public float bossShare = 0.04f;

        private static readonly List<Enemy> caught = new List<Enemy>();
        private static readonly Color Gold = new Color(1f, 0.86f, 0.3f);
        private static readonly Color Pale = new Color(1f, 0.96f, 0.85f);

        private PlayerHealth health;
        private float shownAt;
        private float waited;
        private bool wasInvulnerable;
        private bool wasVisible;
        private CursorLockMode wasLock;

        public bool Used { get; private set; }          // this run's one get-up is spent
        public bool Declined { get; private set; }      // you chose to stay down - the run ends
        public bool Prompting { get; private set; }     // the moment is showing (time stopped)

        private void Awake()
        {
            // The last one to wake becomes the instance; OnDestroy clears it only if it is still
            // this one.
            Instance = this;
        }

        private void OnDestroy()
        {
            // Destroyed mid-prompt, it gives back the invulnerability and cursor it took.
            if (Prompting) Release();
            if (Instance == this) Instance = null;
        }

        // Called the instant your health would run out. True means the run is NOT over - the
        // moment was offered, and won't be judged again while it's showing.
        public static bool Offer(PlayerHealth h)
        {
            SecondWind s = Instance;
            if (s == null) return false;
            // While prompting, further lethal hits keep answering true, so the player can't die
            // again under the prompt.
            if (s.Prompting) return true;
            GameManager gm = GameManager.Instance;
            // Off when the setting is off, and off online or under bot input: the moment stops time.
            if (s.Used || s.Declined || !GameSettings.SecondWind || Coop.Active || BotInput.Active
                || gm == null || gm.State != GameState.Playing) return false;
            // Time is not stopped here; Update stops it from the next frame.
            s.Begin(h);
            return true;
        }

        private void Begin(PlayerHealth h)
        {
            health = h;
            Prompting = true;
            shownAt = Time.unscaledTime;
            waited = 0f;
            // Untouchable while the choice is open; the cursor is restored afterwards.
            wasInvulnerable = h.Invulnerable;
            // The previous invulnerability is saved so Release can put it back, not just turn it
            // off.
            h.Invulnerable = true;
            wasLock = Cursor.lockState;
            wasVisible = Cursor.visible;
            Sfx.Play(SfxId.Heartbeat, 0.8f, 0.8f, 0f);
            Sfx.Play(SfxId.AlarmBell, 0.25f, 0.6f, 0f);
        }

        private void Update()
        {
            if (!Prompting) return;
            GameManager gm = GameManager.Instance;
            // Prompting ends without restoring timeScale, invulnerability or the cursor.
            if (gm == null || health == null) { Prompting = false; return; } // the run went anyway
            // Only while Playing does the prompt stop time or take input; in other states it just
            // waits, and the timer doesn't run.
            if (gm.State != GameState.Playing) return;                        // a debug screen's turn
            // Held every frame, so time stays stopped while the choice is open.
            Time.timeScale = 0f;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // Each frame adds at most 0.1s, so a hitch can't burn through the timer.
            waited += Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            // Input is ignored for the first 0.4 real seconds so a press already under way doesn't
            // decide for the player.
            if (Time.unscaledTime - shownAt < 0.4f) return; // the reaction and the fanfare get the room first
            if (GameInput.InteractPressed || GameInput.ConfirmPressed) { Accept(); return; }
            if (GameInput.SkipPressed) { Decline(); return; }
            // Running out of time counts as getting back up, not as staying down.
            if (waited >= decideSeconds) Accept();
        }

        private void Release()
        {
            Prompting = false;
            // Invulnerability goes back to what it was before the prompt; on Accept the grace
            // period is then granted on top.
            if (health != null) health.Invulnerable = wasInvulnerable;
            Cursor.lockState = wasLock;
            Cursor.visible = wasVisible;
        }

        // Get up: the slice of health, a moment of grace and the blast.
        public void Accept()
        {
            if (!Prompting) return;
            Release();
            Used = true;
            // timeScale is set to 1, not back to whatever it was before the prompt.
            Time.timeScale = 1f;
            health.SetFraction(healthShare);
            health.GrantInvulnerability(graceSeconds);

            Blast();
            Debug.Log("[SecondWind] got back up");
        }

        // You stayed down: the run ends as it always did.
        public void Decline()
        {
            if (!Prompting) return;
            Release();
            Declined = true;
            Debug.Log("[SecondWind] stayed down");
            // Declined also makes Offer refuse the rest of the run.
            health.FinishDeath();
        }

        // The pale blast: a wide flat ring across the floor, thrown enemies, hurt ones, light and sparks.
        private void Blast()
        {
            Player p = Player.Instance;
            if (p == null) return;
            Vector3 c = p.Position;

            EnemyRegistry.Query(c, blastRadius, caught, true);
            foreach (Enemy e in caught)
            {
                // The query writes into a shared static list, which is always cleared afterwards
                // so the next blast starts empty.
                if (e == null || !e.IsAlive || e.Dormant || e.IsPuppet) continue;
                Vector3 away = e.Position - c;
                away.y = 0f;
                float d = away.magnitude;
                // An enemy standing right on the player is thrown along world forward rather than
                // a zero direction.
                away = d > 0.01f ? away / d : Vector3.forward;
                bool tough = e.IsBoss || e.IsElite || e.NoLoot;
                // Damage is a share of the enemy's own max health: with blastShare 0.6, a 50-HP
                // enemy loses 30, while bosses, elites and NoLoot enemies lose only bossShare.
                if (d < hurtRadius) e.TakeDamage(e.MaxHealth * (tough ? bossShare : blastShare), true, away * 22f, EquipmentDamage.Other);
                else e.Push(away * 18f);
            }
            caught.Clear();

            Vector3 foot = World.Standing(c, 60f) + Vector3.down;
            Fx.Ring(foot + Vector3.up * 0.2f, Pale, blastRadius, 48, 0.8f);
            Fx.Ring(foot + Vector3.up * 0.3f, Gold, hurtRadius, 32, 0.6f);
            Fx.Burst(FxKind.Spark, c + Vector3.up * 0.8f, Pale, 90, 18f, 0.3f, 0.8f, 0.6f);
            Fx.Burst(FxKind.Spark, c + Vector3.up * 0.8f, Gold, 60, 10f, 0.35f, 1f, 0.8f);
            ThirdPersonCamera.Shake(0.7f);
            Sfx.Play(SfxId.FireballBoom, 0.6f, 1.3f, 0f);
            Sfx.Play(SfxId.WinFanfare, 0.45f, 1.2f, 0f);
            DamagePopups.Spawn(c + Vector3.up * 3.4f, "SECOND WIND!", Gold, 1.9f);
        }

        private void OnGUI()
        {
            if (!Prompting || health == null) return;
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.State != GameState.Playing) return;
            GUI.depth = -12;
            float sw = UIKit.Begin();
            float H = 1080f;
            float t = Time.unscaledTime - shownAt;
            float a = Mathf.Clamp01(t / 0.25f);
            bool still = GameSettings.ReducedMotion;

            Rect all = new Rect(0f, 0f, sw, H);
            UIKit.Fill(all, new Color(0.03f, 0f, 0.01f, 0.62f * a));
            UIKit.Vignette(all, new Color(0.5f, 0f, 0.02f, 0.8f * a));

            // The title: shrinking into place over a beat, easing out as it settles.
            float span = H * 0.3f;
            float p = Mathf.Clamp01(t / 0.3f);
            // A cubic ease-out shrinks the scale from 1.5 to 1 over 0.3s; ReducedMotion shows it
            // at 1 straight away.
            float drop = still ? 1f : Mathf.LerpUnclamped(1.5f, 1f, 1f - (1f - p) * (1f - p) * (1f - p));
            Rect title = new Rect(0f, span, sw, 110f);
            Matrix4x4 untouched = GUI.matrix;
            // The scale is applied around the title's centre, and the old matrix is put back right
            // after so later widgets aren't scaled.
            if (!still)
                GUI.matrix = untouched
                             * Matrix4x4.TRS((Vector3)title.center, Quaternion.identity, new Vector3(drop, drop, 1f))
                             * Matrix4x4.TRS((Vector3)(-title.center), Quaternion.identity, Vector3.one);
            HudKit.Letter(title, "SECOND WIND?", HudKit.Display(96), HudKit.A(Gold, a));
            GUI.matrix = untouched;

            span += 112f;
            UIKit.Shadow(new Rect(sw * 0.5f - 420f, span, 840f, 60f),
                         "Once a run you can get back up: " + Mathf.RoundToInt(healthShare * 100f)
                         + "% health and a blast that throws them off you. A run that does is marked on the high scores. Stay down and it ends DEATHLESS.",
                         HudKit.Body(20, TextAnchor.UpperCenter, true), new Color(1f, 0.96f, 0.88f, 0.92f * a));

            span += 84f;
            float bw = 330f, bh = 64f, by = span;
            float bx = Mathf.Round((sw - bw * 2f - 26f) * 0.5f);
            if (UIKit.Button(new Rect(bx, by, bw, bh), "GET BACK UP", Gold, true,
                              KeyBindings.Prompt(GameAction.Interact, "?")))
            { Accept(); return; }
            if (UIKit.Button(new Rect(bx + bw + 26f, by, bw, bh), "STAY DOWN", new Color(1f, 0.45f, 0.4f), false,
                              KeyBindings.Prompt(GameAction.Skip, "?")))
            { Decline(); return; }

            // How long you've got - it drains, and running out gets you up.
            span += 82f;
            // The bar shows the time left, full at the start and empty when the player is got up
            // anyway.
            HudKit.Gauge(new Rect(bx, span, bw * 2f + 26f, 12f), 1f - Mathf.Clamp01(waited / decideSeconds),
                         Gold, 2.5f, 0f, a);
        }
    }
}
