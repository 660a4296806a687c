/*
 * Connects the running game to Progression and VaultDrop. One persistent watcher is installed
 * after the first scene load and follows GameManager.Instance: a new manager starts a Progression
 * run, and losing it flushes the run. While a run lasts, it reports stats twice a second, reports
 * GameOver once and flushes on Victory. Enemy kill events roll vault drops for bosses, whoever
 * killed them, and occasionally for a demi-boss's kin. OnGUI takes Progression's queued notices
 * one at a time and shows each as a sliding panel for ToastTime seconds.
 */
using System;
using UnityEngine;

namespace BrateNo
{
    public sealed class ProgressionWatcher : MonoBehaviour
    {
        /// <summary>
        /// Seconds of unscaled time between stat polls, so Observe keeps its pace even when the
        /// game is paused or slowed.
        /// </summary>
        const float PollEvery = 0.5f;

        /// <summary>
        /// Seconds each notice stays on screen, counting its slide in and fade out.
        /// </summary>
        const float ToastTime = 5f;

        /// <summary>
        /// Lets Install return early if a watcher already exists.
        /// </summary>
        static ProgressionWatcher instance;

        /// <summary>
        /// The manager found on the previous Update; a change means a run has started or ended.
        /// </summary>
        GameManager seen;

        /// <summary>
        /// Latches once Died has been reported for the current manager, so a GameOver that lasts
        /// many frames is reported only once.
        /// </summary>
        bool died;

        float nextPoll;

        Progression.Notice toast;

        /// <summary>
        /// Starts far in the past so the first OnGUI finds no toast showing and is free to take
        /// one.
        /// </summary>
        float toastAt = -100f;

        GUIStyle labelStyle, nameStyle, subStyle;

        /// <summary>
        /// toastFor is the Name string last uppercased; it is compared by reference so
        /// ToUpperInvariant runs only when a new notice arrives.
        /// </summary>
        string toastFor, toastName;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install()
        {
            if (instance)
            {
                return;
            }
            var go = new GameObject("Progression Watcher");
            // Keeps the watcher across scene loads so it sees runs begin and end.
            DontDestroyOnLoad(go);
            instance = go.AddComponent<ProgressionWatcher>();
        }

        void OnEnable()
        {
            // Subscribing here and unsubscribing in OnDisable keeps the static events from calling
            // a disabled watcher.
            Enemy.Killed += Killed;
            Enemy.KilledByTeammate += KilledByTeammate;
        }

        void OnDisable()
        {
            Enemy.Killed -= Killed;
            Enemy.KilledByTeammate -= KilledByTeammate;
        }

        void OnApplicationQuit()
        {
            // Writes out a run still in progress when the application closes.
            Progression.Flush();
        }

        void Update()
        {
            var gm = GameManager.Instance;
            if (gm != seen)
            {
                seen = gm;
                // A fresh manager clears the death latch so the new run can report its own
                // GameOver.
                died = false;
                if (gm)
                {
                    Progression.BeginRun(gm.RunId);
                }
                else
                {
                    // Left the run: write out what it recorded.
                    Progression.Flush();
                }
            }
            if (!gm)
            {
                return;
            }

            if (Time.unscaledTime >= nextPoll)
            {
                nextPoll = Time.unscaledTime + PollEvery;
                var player = Player.Instance;
                var econ = RunEconomy.Instance;
                // Observe waits until the player and its Experience exist; with no RunEconomy,
                // cash and chests are reported as zero.
                if (player && player.Experience != null)
                {
                    Progression.Observe(
                        gm.RunTime,
                        gm.Kills,
                        player.Experience.Level,
                        econ ? econ.Wallet.Earned : 0,
                        econ ? econ.ChestsOpened : 0);
                }
            }

            // Victory has no latch like died, so Flush is called on every frame the Victory state
            // lasts.
            if (gm.State == GameState.GameOver && !died)
            {
                died = true;
                Progression.Died();
            }
            else if (gm.State == GameState.Victory)
            {
                Progression.Flush();
            }
        }

        void Killed(Enemy e)
        {
            // Kills outside a run and enemies flagged EquipmentNoReward give no drop and no boss
            // note.
            if (GameManager.Instance == null || e == null || e.EquipmentNoReward)
            {
                return;
            }
            if (!e.IsBoss)
            {
                // A demi-boss's kin rarely drops a vault item; rewardless
                // enemies are skipped above.
                if (UnityEngine.Random.value < VaultDrop.KinChance && IsDemiBossKin(e))
                {
                    VaultDrop.Roll(e.FeetPosition, 1f, VaultSource.Hunt, "VERY RARE DROP!");
                }
                return;
            }
            BossDown(e);
        }

        void KilledByTeammate(Enemy e)
        {
            // Teammate kills matter only for bosses; kin drops come only through Killed.
            if (GameManager.Instance == null || e == null || e.EquipmentNoReward || !e.IsBoss)
            {
                return;
            }
            BossDown(e);
        }

        /// <summary>
        /// A boss is down, by anyone's hand. The kill is noted and its vault
        /// drop is rolled a little to the left of the corpse.
        /// </summary>
        static void BossDown(Enemy e)
        {
            Progression.BossSlain(e.Definition.model);
            // Wardens roll at WardenChance and other bosses at BossChance, 2.5 units left of the
            // feet.
            VaultDrop.Roll(e.FeetPosition + Vector3.left * 2.5f,
                e.IsWarden ? VaultDrop.WardenChance : VaultDrop.BossChance,
                VaultSource.Boss, "RARE DROP!");
        }

        /// <summary>
        /// Whether the kill is another kind sitting in a demi-boss's encounter:
        /// the guards share its model, but carry their own definitions.
        /// </summary>
        static bool IsDemiBossKin(Enemy e)
        {
            foreach (var camp in DemiBossCamp.All)
            {
                // A match needs the same model but a different definition object. Example: a camp
                // boss with model M and definition D; a guard with model M and definition G
                // counts, while the boss itself, holding D, does not.
                if (camp != null && camp.Boss != null && camp.Boss.model == e.Definition.model
                    && !ReferenceEquals(camp.Boss.definition, e.Definition))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A demi-boss is down: note it and roll its vault drop a little to
        /// the left of where it fell.
        /// </summary>
        public static void DemiBossSlain(Vector3 feet)
        {
            Progression.DemiBossSlain();
            VaultDrop.Roll(feet + Vector3.left * 2.5f, VaultDrop.DemiBossChance,
                VaultSource.Hunt, "RARE DROP!");
        }

        void OnGUI()
        {
            // With no run the notice queue is emptied, so stale notices do not pop up when the
            // next run starts.
            if (GameManager.Instance == null)
            {
                Progression.Notices.Clear();
                return;
            }
            var state = GameManager.Instance.State;
            if (state == GameState.GameOver || state == GameState.Victory)
            {
                // Notices raised at the end of a run are thrown away rather than shown later.
                Progression.Notices.Clear();
                // Drop any note still on screen when the run ends.
                toastAt = -1000f;
                return;
            }
            // t is the number of seconds since the current toast appeared; ToastTime or more means
            // no toast is showing.
            var t = Time.unscaledTime - toastAt;
            if (t >= ToastTime)
            {
                // A new toast is taken only on a Layout event, so that event and the Repaint after
                // it in the same frame draw the same toast.
                if (Progression.Notices.Count == 0 || Event.current.type != EventType.Layout)
                {
                    return;
                }
                toast = Progression.Notices.Dequeue();
                toastAt = Time.unscaledTime;
                // Resets t so the new toast begins its slide on this same call.
                t = 0f;
                Sfx.Play(SfxId.WinFanfare, 0.5f, 1.1f, 0f);
            }

            GUI.depth = -20;
            var s = UIKit.Begin();
            EnsureStyles();

            // Slides in from the left with an ease-out, holds, then fades and
            // slides back out.
            const float W = 520f, Top = 210f;
            // up rises from 0 to 1 over the first 0.35 s and dn falls from 1 to 0 over the last
            // 0.4 s. Example: at t = 0.175, up = 0.5 and ease = 0.75; at t = 4.8, dn = 0.5.
            float up = Mathf.Clamp01(t / 0.35f);
            float dn = Mathf.Clamp01((ToastTime - t) / 0.4f);
            float ease = 1f - (1f - up) * (1f - up);
            float alpha = Mathf.Min(ease, dn);
            // With ease times dn at 0, the panel sits W + 64 = 584 px left of x = 24, fully off
            // screen; at 1 it rests at x = 24.
            var r = new Rect(24f - (1f - ease * dn) * (W + 64f), Top, W, 108f);
            var wash = toast.Color;
            UIKit.Glow(HudKit.Inset(r, -36f), HudKit.A(wash, 0.25f * alpha));
            var body = HudKit.Panel(r, HudKit.Slab, 3f, alpha);
            // The sine pulse moves the left fade's strength between 0.08 and 0.24, times alpha.
            UIKit.Fade(body, UIKit.Side.Left, HudKit.A(wash, (0.16f + 0.08f * Mathf.Sin(t * 6f)) * alpha));
            UIKit.Fill(new Rect(body.x, body.y, body.width, 5f), HudKit.A(wash, alpha));

            float tx = body.x + 18f;
            float tw = body.width - 30f;
            HudKit.Letter(new Rect(tx, body.y + 10f, tw, 22f), toast.Label, labelStyle,
                HudKit.A(HudKit.Gold, alpha), 1.5f);
            // Long names shrink to fit rather than grow the panel.
            if (!ReferenceEquals(toast.Name, toastFor))
            {
                toastFor = toast.Name;
                toastName = toast.Name.ToUpperInvariant();
            }
            ComicTheme.Fit(nameStyle, toastName, tw, 34, 18);
            HudKit.Letter(new Rect(tx, body.y + 32f, tw, 38f), toastName, nameStyle,
                HudKit.A(wash, alpha), 2f);
            ComicTheme.Fit(subStyle, toast.Sub, tw, 16, 12);
            UIKit.Shadow(new Rect(tx, body.y + 72f, tw, 24f), toast.Sub, subStyle,
                new Color(1f, 0.96f, 0.88f, 0.85f * alpha));
        }

        /// <summary>
        /// Built lazily, on the first OnGUI call that needs them.
        /// </summary>
        void EnsureStyles()
        {
            // labelStyle serves as the built flag, since all three styles are assigned together.
            if (labelStyle != null)
            {
                return;
            }
            labelStyle = HudKit.Display(18, TextAnchor.MiddleLeft);
            // The name and sub styles are new GUIStyle copies, so they can be adjusted without
            // changing what Display and Body return.
            nameStyle = new GUIStyle(HudKit.Display(34, TextAnchor.MiddleLeft));
            subStyle = new GUIStyle(HudKit.Body(16, TextAnchor.MiddleLeft, false)) { clipping = TextClipping.Clip };
        }
    }
}
