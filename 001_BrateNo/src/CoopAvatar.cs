using System;
using VelraLia.Net;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// One remote player standing in our world: their model, animated by a WalkAnimator from the state they
    /// reported. Position comes from a short buffer of samples, drawn 0.12 seconds behind the host clock. If the
    /// buffer runs dry, the avatar keeps moving along their last velocity for up to <see cref="MaxLead"/>.
    ///
    /// The avatar sits on the Ignore Raycast layer.
    /// </summary>
    public sealed class CoopAvatar : MonoBehaviour
    {
        /// <summary>
        /// Remote co-op player as shown locally, with buffered interpolation.
        /// </summary>
        public CoopPlayer Owner { get; private set; }
        public WalkAnimator Animator => anim;
        public CharacterRig Rig => rig;
        private WalkAnimator anim;
        private CharacterRig rig;
        private float hiddenUntil;      // unscaled time at which the hidden model comes back
        private int count;
        /// <summary>
        /// Holds up to six samples, oldest first; when full, the oldest is dropped.
        /// </summary>
        private readonly Sample[] samples = new Sample[6];
        /// <summary>
        /// Extrapolation is capped at 0.25 seconds or 3 metres, whichever is reached first.
        /// </summary>
        private const float MaxLead = 0.25f;
        private const float MaxLeadDistance = 3f;

        /// <summary>Hides the model for a few seconds. The timer is unscaled, so a pause in between doesn't
        /// eat it.</summary>
        public void Vanish(float seconds)
        {
            if (anim == null) return;
            hiddenUntil = Time.unscaledTime + seconds;
            anim.gameObject.SetActive(false);
        }
        /// <summary>
        /// The frame LivePosition was last computed on; -1 means never.
        /// </summary>
        private int liveFrame = -1;
        private Vector3 live;

        /// <summary>The player's state as last shown by the interpolation in Update.</summary>
        public CoopPlayerState Shown { get; private set; }

        /// <summary>Where the player should be right now: the newest sample, led along its velocity by the time
        /// since it was sent plus half the ping, out to <see cref="MaxLead"/> (or 3 metres, whichever comes first).
        /// Downed players are not led. Cached per frame.</summary>
        public Vector3 LivePosition
        {
            get
            {
                if (count == 0) return transform.position;
                // Computed at most once per frame, however many times it is read.
                if (liveFrame == Time.frameCount) return live;
                liveFrame = Time.frameCount;
                Sample last = samples[count - 1];
                if (last.State.IsDowned) return live = last.State.Position;
                float over = (Coop.Session != null ? Coop.Session.HostNow : Time.unscaledTime) - last.Time;
                // PingMs is round-trip time, so × 0.0005 is half of it in seconds: 100 ms gives
                // 0.05 s. With no ping, 0.05 s is assumed.
                float rtt = Owner != null && Owner.PingMs > 0 ? Owner.PingMs * 0.0005f : 0.05f;
                Vector3 v = new Vector3(last.State.Velocity.x, 0f, last.State.Velocity.z);
                // At 8 m/s with 0.1 s since the sample plus 0.05 s of half-ping, the lead is 8 ×
                // 0.15 = 1.2 metres.
                Vector3 lead = v * Mathf.Clamp(over + rtt, 0f, MaxLead);
                if (lead.sqrMagnitude > MaxLeadDistance * MaxLeadDistance) lead = lead.normalized * MaxLeadDistance;
                return live = last.State.Position + lead;
            }
        }

        public static CoopAvatar Create(CoopPlayer p)
        {
            CharacterDefinition def = p.Definition;
            GameObject go = new GameObject("Teammate (" + p.Name + ", " + def.Name + ")");
            go.transform.SetParent(World.Root, false);
            // Layer 2 is Ignore Raycast, which keeps the avatar out of the respawn line and ground
            // checks.
            go.layer = 2;

            Transform model = new GameObject("Model").transform;
            model.SetParent(go.transform, false);
            model.localPosition = Vector3.zero;
            CharacterRig rig = def.BuildModel(model);
            WalkAnimator anim = model.gameObject.AddComponent<WalkAnimator>();
            anim.armAngle = def.ArmSwing;
            anim.armRestL = def.ArmRestL;
            anim.armRestR = def.ArmRestR;
            anim.swayAmount = def.Sway;

            CoopAvatar a = go.AddComponent<CoopAvatar>();
            a.Owner = p;
            a.anim = anim;
            // Falls back to a rig found under the model if BuildModel returned none.
            a.rig = rig != null ? rig : model.GetComponentInChildren<CharacterRig>();

            if (Player.Instance != null) go.transform.position = Player.Instance.Position + Coop.StartOffset(p.Id);
            // Stays inactive until the first state is pushed, so it never shows at the placeholder
            // start offset.
            go.SetActive(false);
            return a;
        }

        /// <summary>A new state, stamped with the host's time. If the move from the previous sample counts as a
        /// jump, the sample is marked as a cut so it isn't interpolated into.</summary>
        internal void Push(float time, CoopPlayerState state)
        {
            // The first state after activation snaps the avatar into place and clears the buffer,
            // so it doesn't slide in from stale samples.
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
                transform.SetPositionAndRotation(state.Position, Quaternion.Euler(0f, state.Yaw, 0f));
                count = 0;
            }
            // A stamp no later than the newest sample never adds a sample; it only overwrites the
            // newest state.
            if (count > 0 && time <= samples[count - 1].Time)
            {
                samples[count - 1].State = state;     // duplicate or out of order: the newer copy wins
                return;
            }
            bool cut = count > 0 && CoopSnapshots.IsJump(samples[count - 1].State.Position, state.Position, time - samples[count - 1].Time);
            if (count == samples.Length)
            {
                // Shifts left to drop the oldest sample and keep the buffer in time order.
                for (int i = 1; i < samples.Length; i++) samples[i - 1] = samples[i];
                count--;
            }
            samples[count++] = new Sample { Time = time, State = state, Cut = cut };
        }

        private void Update()
        {
            if (hiddenUntil > 0f && Time.unscaledTime >= hiddenUntil)
            {
                hiddenUntil = 0f;
                if (anim != null) anim.gameObject.SetActive(true);
            }
            if (count == 0) return;
            // Drawn 0.12 seconds behind the host clock, so there are usually two samples either
            // side to blend between.
            float t = (Coop.Session != null ? Coop.Session.HostNow : Time.unscaledTime) - 0.12f;
            CoopPlayerState cur = samples[count - 1].State;
            Vector3 pos = cur.Position;
            float yaw = cur.Yaw;
            if (count >= 2 && t < samples[count - 1].Time)
            {
                for (int i = count - 1; i > 0; i--)
                {
                    // Walks back to the pair that brackets t. If t is older than every sample, it
                    // stops at the oldest pair and the clamp holds it at the first sample.
                    if (t < samples[i - 1].Time && i > 1) continue;
                    Sample a = samples[i - 1], b = samples[i];
                    float f = Mathf.Clamp01((t - a.Time) / Mathf.Max(0.001f, b.Time - a.Time));
                    // Across a jump the avatar holds the earlier sample until t passes the cut,
                    // then snaps instead of sliding.
                    if (b.Cut) f = 0f;
                    pos = Vector3.Lerp(a.State.Position, b.State.Position, f);
                    yaw = Mathf.LerpAngle(a.State.Yaw, b.State.Yaw, f);
                    // Flags and downed state switch at the midpoint rather than being blended.
                    cur = f < 0.5f ? a.State : b.State;
                    break;
                }
            }
            else if (count >= 1)
            {
                // The buffer ran dry: keep them moving where they were last seen going, for up to MaxLead,
                // instead of standing still.
                float lead = Mathf.Clamp(t - samples[count - 1].Time, 0f, MaxLead);
                pos = pos + new Vector3(cur.Velocity.x, 0f, cur.Velocity.z) * lead;
            }
            Shown = cur;
            transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, yaw, 0f));
            if (anim != null)
            {
                anim.previewGrounded = (cur.Flags & CoopPlayerState.Grounded) != 0;
                anim.previewSliding = (cur.Flags & CoopPlayerState.Sliding) != 0;
                anim.forceDead = cur.IsDowned;
            }
        }

        private struct Sample
        {
            public float Time;
            public CoopPlayerState State;
            public bool Cut;
        }
    }
}
