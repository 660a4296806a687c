/*
 * Builds and caches colored Unity materials and primitive objects, supplies springs, easing
 * curves, a two-bone limb solver and a looping foot path for procedural animation, and keeps
 * persistent unlock progress. Prims copies every lit material from one template, caching lit, glow
 * and unlit variants per color, and Make hands those shared materials to new primitives.
 * Progression loads its save on first use and records run bests, boss kills, deaths, vault
 * discoveries and relics. It rechecks hero goals after stat changes, queues a notice for each
 * unlock and writes the whole save to progress.json. While Tracking is false, gating queries
 * report content as available and nothing is written to disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// Lit, glow and unlit materials are cached per exact Color value, so asking twice for one
    /// color returns the same instance, and changing that material changes every object using it.
    /// Checker and textured materials are built fresh on every call.
    /// </summary>
    public static class Prims
    {
        /// <summary>
        /// Base material that lit, checker and textured materials are copied from; filled lazily by
        /// the Template property.
        /// </summary>
        private static Material template;

        /// <summary>
        /// Color keys compare their float components exactly, so two colors that differ only by
        /// rounding get separate materials.
        /// </summary>
        private static readonly Dictionary<Color, Material> litCache = new Dictionary<Color, Material>();
        private static readonly Dictionary<Color, Material> glowCache = new Dictionary<Color, Material>();
        private static readonly Dictionary<Color, Material> unlitCache = new Dictionary<Color, Material>();

        /// <summary>
        /// Runs at play start before any scene loads, so materials and the template from an earlier
        /// play session are dropped even when the editor keeps static fields between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            litCache.Clear();
            glowCache.Clear();
            unlitCache.Clear();
            template = null;
        }

        private static Material Template
        {
            get
            {
                // First choice is the material stored as BonkLit in a Resources folder.
                if (template == null)
                {
                    template = Resources.Load<Material>("BonkLit");
                }
                // Without that asset, the default material of a freshly created cube is borrowed
                // and the cube is removed; the material reference is kept after the cube is gone.
                if (template == null)
                {
                    GameObject probe = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    template = probe.GetComponent<Renderer>().sharedMaterial;
                    // Destroy is deferred and only allowed while playing, so in edit mode the cube
                    // is removed immediately instead.
                    if (Application.isPlaying)
                    {
                        UnityEngine.Object.Destroy(probe);
                    }
                    else
                    {
                        UnityEngine.Object.DestroyImmediate(probe);
                    }
                }
                return template;
            }
        }

        /// <summary>
        /// Writes the color to both _BaseColor and _Color, whichever the shader exposes, so one
        /// call works with either naming.
        /// </summary>
        private static void SetColor(Material m, Color c)
        {
            if (m.HasProperty("_BaseColor"))
            {
                m.SetColor("_BaseColor", c);
            }
            if (m.HasProperty("_Color"))
            {
                m.SetColor("_Color", c);
            }
        }

        /// <summary>
        /// Returns the cached lit material for the color, or copies the template, tints it, lowers
        /// smoothness to 0.2 and caches it.
        /// </summary>
        public static Material Mat(Color c)
        {
            Material mat;
            // The null test uses Unity's destroyed-object check, so a cached material that was
            // destroyed is rebuilt and overwrites its entry.
            if (litCache.TryGetValue(c, out mat) && mat != null)
            {
                return mat;
            }
            mat = new Material(Template) { name = "Lit " + c.ToString() };
            SetColor(mat, c);
            if (mat.HasProperty("_Smoothness"))
            {
                mat.SetFloat("_Smoothness", 0.2f);
            }
            if (mat.HasProperty("_Glossiness"))
            {
                mat.SetFloat("_Glossiness", 0.2f);
            }
            litCache[c] = mat;
            return mat;
        }

        /// <summary>
        /// Copies the lit material for the same color, creating and caching that one too if needed,
        /// then turns on emission.
        /// </summary>
        public static Material GlowMat(Color c)
        {
            Material mat;
            if (glowCache.TryGetValue(c, out mat) && mat != null)
            {
                return mat;
            }
            mat = new Material(Mat(c)) { name = "Glow " + c.ToString() };
            mat.EnableKeyword("_EMISSION");
            if (mat.HasProperty("_EmissionColor"))
            {
                // Emission is the color scaled by 1.5 in every channel, alpha included: (0.4, 0.2,
                // 0, 1) becomes (0.6, 0.3, 0, 1.5).
                mat.SetColor("_EmissionColor", c * 1.5f);
            }
            glowCache[c] = mat;
            return mat;
        }

        /// <summary>
        /// Prefers the Sprites/Default shader, which ignores scene lighting.
        /// </summary>
        public static Material UnlitMat(Color c)
        {
            Material mat;
            if (unlitCache.TryGetValue(c, out mat) && mat != null)
            {
                return mat;
            }
            Shader shader = Shader.Find("Sprites/Default");
            if (shader != null)
            {
                mat = new Material(shader) { name = "Unlit " + c.ToString(), color = c };
            }
            else
            {
                // Without that shader the glow material is used and also stored under the unlit
                // key, so both caches hold the same instance for this color.
                mat = GlowMat(c);
            }
            unlitCache[c] = mat;
            return mat;
        }

        /// <summary>
        /// Each call allocates a new 2×2 texture and a new material; nothing is cached.
        /// </summary>
        public static Material CheckerMat(Color a, Color b, float tiling)
        {
            Texture2D tex = new Texture2D(2, 2);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Repeat;
            // SetPixels fills rows from the bottom, so the rows read a,b then b,a and form a
            // checker; point filtering keeps the squares hard-edged and repeat wrapping tiles
            // them.
            tex.SetPixels(new Color[] { a, b, b, a });
            tex.Apply();
            // A tiling of t repeats the 2-pixel texture t times across the UV range, giving 2t
            // squares per side, so tiling 4 gives an 8×8 board. White base color leaves the
            // texture colors untinted.
            Material mat = new Material(Template)
            {
                name = "Checker",
                mainTexture = tex,
                mainTextureScale = new Vector2(tiling, tiling)
            };
            SetColor(mat, Color.white);
            return mat;
        }

        /// <summary>
        /// Copies the template with the given texture and tint and smoothness 0.1; tex must be
        /// non-null because its name is read. Not cached.
        /// </summary>
        public static Material TexturedMat(Texture2D tex, Color tint)
        {
            Material mat = new Material(Template) { name = "Textured " + tex.name, mainTexture = tex };
            SetColor(mat, tint);
            if (mat.HasProperty("_Smoothness"))
            {
                mat.SetFloat("_Smoothness", 0.1f);
            }
            if (mat.HasProperty("_Glossiness"))
            {
                mat.SetFloat("_Glossiness", 0.1f);
            }
            return mat;
        }

        /// <summary>
        /// Creates a primitive, optionally renamed and parented, and gives it the cached lit or
        /// glow material for the color.
        /// </summary>
        public static GameObject Make(PrimitiveType type, Color color, Transform parent = null, string name = null, bool keepCollider = false, bool glow = false)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            // The collider is destroyed immediately rather than at frame end, so it is already
            // gone when this method returns; pass keepCollider to keep it.
            if (!keepCollider)
            {
                UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>());
            }
            if (name != null)
            {
                go.name = name;
            }
            if (parent != null)
            {
                // worldPositionStays is false, so the primitive's default local position, rotation
                // and scale apply relative to the parent.
                go.transform.SetParent(parent, false);
            }
            // sharedMaterial assigns the cached instance without making a per-renderer copy.
            go.GetComponent<Renderer>().sharedMaterial = glow ? GlowMat(color) : Mat(color);
            return go;
        }
    }

    /// <summary>
    /// Damped spring whose state is a value and its velocity; call Step once per frame with that
    /// frame's target and time step.
    /// </summary>
    public struct Spring
    {
        public float Value;
        public float Velocity;

        /// <summary>
        /// Integrates implicitly: the new velocity is solved with spring and drag taken at the end
        /// of the step, which stays stable for large dt or stiff springs. frequency is in cycles
        /// per second and damping 1 is critical. Example: Value 0, Velocity 0, target 1, frequency
        /// 1, damping 1, dt 0.1 gives stiffness 39.48, drag 12.57, velocity 3.948 / 2.651 = 1.489
        /// and Value 0.149.
        /// </summary>
        public float Step(float target, float frequency, float damping, float dt)
        {
            float omega = frequency * 2f * Mathf.PI;
            float stiffness = omega * omega;
            float drag = 2f * damping * omega;
            Velocity = (Velocity + stiffness * dt * (target - Value)) / (1f + drag * dt + stiffness * dt * dt);
            Value += Velocity * dt;
            return Value;
        }

        /// <summary>
        /// Adds an impulse to the velocity; the next Step carries it into Value and the spring
        /// pulls it back.
        /// </summary>
        public void Kick(float velocity)
        {
            Velocity += velocity;
        }
    }

    /// <summary>
    /// Stateless curve helpers and limb posing for procedural animation.
    /// </summary>
    public static class ProcAnim
    {
        /// <summary>
        /// Full turn in radians, 2π.
        /// </summary>
        public const float Tau = 6.2831855f;

        /// <summary>
        /// Fractional part, in [0,1) even for negative input: Frac(-0.25) is 0.75.
        /// </summary>
        public static float Frac(float x)
        {
            return x - Mathf.Floor(x);
        }

        /// <summary>
        /// Smoothstep of x clamped to 0..1: zero slope at both ends and 0.5 at x = 0.5.
        /// </summary>
        public static float Smooth01(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// For a &lt; b, gives 0 at or below a, 1 at or above b and a smoothstep between.
        /// </summary>
        public static float SmoothRange(float a, float b, float x)
        {
            return Smooth01((x - a) / (b - a));
        }

        /// <summary>
        /// Goes from 0 at x = 0 to 1 at x = 1 but rises above 1 before settling; a larger overshoot
        /// gives a bigger bulge. With the default 1.6, x = 0 maps to 1 + 1 × (−2.6 + 1.6) = 0.
        /// </summary>
        public static float EaseOutBack(float x, float overshoot = 1.6f)
        {
            x = Mathf.Clamp01(x) - 1f;
            return 1f + x * x * ((overshoot + 1f) * x + overshoot);
        }

        /// <summary>
        /// Half a sine wave: 0 at both ends of 0..1 and 1 at x = 0.5.
        /// </summary>
        public static float Bump(float x)
        {
            return Mathf.Sin(Mathf.Clamp01(x) * Mathf.PI);
        }

        /// <summary>
        /// Exponential approach that does not depend on frame rate: the remaining gap shrinks by
        /// exp(−rate·dt) each call. With rate 10 and dt 0.1 the value moves about 63% of the way.
        /// </summary>
        public static float Damp(float current, float target, float rate, float dt)
        {
            return Mathf.Lerp(current, target, 1f - Mathf.Exp(-rate * dt));
        }

        /// <summary>
        /// Same exponential smoothing applied to all three components at once.
        /// </summary>
        public static Vector3 Damp(Vector3 current, Vector3 target, float rate, float dt)
        {
            return Vector3.Lerp(current, target, 1f - Mathf.Exp(-rate * dt));
        }

        /// <summary>
        /// Sum of three sines with unrelated frequencies; the weights 0.5, 0.3 and 0.2 keep the
        /// result within −1..1, and the seed shifts each sine's phase so different seeds wobble
        /// differently.
        /// </summary>
        public static float Wobble(float t, float seed)
        {
            return Mathf.Sin(t * 1.13f + seed) * 0.5f + Mathf.Sin(t * 2.71f + seed * 1.7f) * 0.3f + Mathf.Sin(t * 5.37f + seed * 2.3f) * 0.2f;
        }

        /// <summary>
        /// Two-bone IK: rotates upper and lower so the chain reaches toward target in world space,
        /// and returns reach over full limb length unclamped, so a result above 1 means the target
        /// was out of reach. upper must have a parent, because the target is converted into the
        /// parent's space.
        /// </summary>
        public static float SolveLimb(Transform upper, Transform lower, Transform end, Vector3 target, float yaw, float bend, float upperLen, float lowerLen, Quaternion? endRotation = null)
        {
            // Offset from the upper joint to the target in the parent's space, then un-yawed so
            // the solve works in the limb's own facing.
            Vector3 local = upper.parent.InverseTransformPoint(target) - upper.localPosition;
            Quaternion yawRot = Quaternion.Euler(0f, yaw, 0f);
            local = Quaternion.Inverse(yawRot) * local;
            float down = -local.y;
            float side = local.x;
            // Sideways and downward parts fold into one signed distance in the bending plane, and
            // roll tilts that plane toward the side offset, limited to ±75°.
            float sideDown = Mathf.Sqrt(side * side + down * down);
            float roll = Mathf.Atan2(down >= 0f ? side : -side, Mathf.Abs(down) + 0.0001f) * Mathf.Rad2Deg;
            roll = Mathf.Clamp(roll, -75f, 75f);
            float planeY = down >= 0f ? -sideDown : sideDown;
            float planeZ = local.z;
            // Reach is clamped just inside full extension and just outside full fold, so the
            // cosine terms below stay in range and the knee never locks straight.
            float maxReach = (upperLen + lowerLen) * 0.999f;
            float minReach = Mathf.Abs(upperLen - lowerLen) + 0.001f;
            float reach = Mathf.Sqrt(planeY * planeY + planeZ * planeZ);
            float clamped = Mathf.Clamp(reach, minReach, maxReach);
            float aim = Mathf.Atan2(-planeZ, -planeY);
            // Law of cosines for the angles at the upper joint and the knee. Example: both bones 1
            // long and target 1 away give cos 0.5 for both, so 60° at each joint, a knee pitch of
            // bend × 120° and a return value of 0.5.
            float cosUpper = (upperLen * upperLen + clamped * clamped - lowerLen * lowerLen) / (2f * upperLen * clamped);
            float cosKnee = (upperLen * upperLen + lowerLen * lowerLen - clamped * clamped) / (2f * upperLen * lowerLen);
            float upperAngle = Mathf.Acos(Mathf.Clamp(cosUpper, -1f, 1f));
            float kneeAngle = Mathf.Acos(Mathf.Clamp(cosKnee, -1f, 1f));
            // bend scales both angles and chooses which way the knee folds: 1 and −1 mirror the
            // pose, and 0 keeps the limb straight along the aim line.
            float upperPitch = (aim - bend * upperAngle) * Mathf.Rad2Deg;
            float lowerPitch = bend * (Mathf.PI - kneeAngle) * Mathf.Rad2Deg;
            // Order matters: yaw first, then roll of the plane, then pitch within it.
            upper.localRotation = yawRot * Quaternion.Euler(0f, 0f, roll) * Quaternion.Euler(upperPitch, 0f, 0f);
            lower.localRotation = Quaternion.Euler(lowerPitch, 0f, 0f);
            // endRotation is a world rotation, applied only when both it and end are given, so the
            // end piece keeps that orientation whatever the limb pose.
            if (end != null && endRotation.HasValue)
            {
                end.rotation = endRotation.Value;
            }
            return reach / (upperLen + lowerLen);
        }

        /// <summary>
        /// Foot offset along a looping gait, with u in cycles wrapped by Frac. The first duty
        /// fraction is stance, where the foot stays at ground height and slides from +amplitude to
        /// −amplitude in z; the rest is swing, where it lifts and returns. pitch receives the
        /// foot's tilt in degrees.
        /// </summary>
        public static Vector3 FootPath(float u, float duty, float amplitude, float lift, out float pitch, float kickBack = 0f)
        {
            u = Frac(u);
            if (u < duty)
            {
                float stance = u / duty;
                // Stance pitch eases from −14° to flat over the first 20%, stays flat, then rises
                // to 32° over the last 35%.
                pitch = stance < 0.2f ? Mathf.Lerp(-14f, 0f, stance / 0.2f) : stance > 0.65f ? Mathf.Lerp(0f, 32f, (stance - 0.65f) / 0.35f) : 0f;
                return new Vector3(0f, 0f, amplitude * (1f - 2f * stance));
            }
            float swing = (u - duty) / (1f - duty);
            float eased = Smooth01(swing);
            // The 0.75 power moves the highest point earlier in the swing. Example with duty 0.6
            // and u 0.8: swing 0.5, height ≈ 0.956 × lift, forward −0.5 × kickBack, pitch lerp(32,
            // −14, 0.784) ≈ −4°.
            float height = lift * Mathf.Sin(Mathf.Pow(swing, 0.75f) * Mathf.PI);
            // kickBack pulls the foot backward early in the swing; the term is zero at both ends,
            // so swing joins stance without a jump.
            float forward = -amplitude + 2f * amplitude * eased - kickBack * Mathf.Sin(swing * Mathf.PI) * (1f - swing);
            pitch = Mathf.Lerp(32f, -14f, Smooth01(swing * 1.4f));
            return new Vector3(0f, height, forward);
        }

        /// <summary>
        /// True when the phase wrapped since the previous call, which is where a new stance starts
        /// at u = 0; also true if u moved backward within a cycle.
        /// </summary>
        public static bool Planted(float prevU, float u)
        {
            return Frac(u) < Frac(prevU);
        }
    }

    /// <summary>
    /// Unlock rule for one hero: goal kind, number to reach, text shown for it and, for Slay goals,
    /// the bosses any one of which satisfies it.
    /// </summary>
    public sealed class HeroUnlock
    {
        public readonly string Hero;
        public readonly UnlockGoal Goal;
        public readonly long Target;
        public readonly string Text;
        public readonly EnemyModel[] Bosses;

        public HeroUnlock(string hero, UnlockGoal goal, long target, string text, params EnemyModel[] bosses)
        {
            Hero = hero;
            Goal = goal;
            Target = target;
            Text = text;
            Bosses = bosses;
        }

        /// <summary>
        /// Starter heroes count as unlocked and are never recorded in the save.
        /// </summary>
        public bool Starter
        {
            get { return Goal == UnlockGoal.Starter; }
        }
    }

    /// <summary>
    /// Persistent unlock progress held in one SaveData, loaded on first access and written whole by
    /// Save.
    /// </summary>
    public static class Progression
    {
        /// <summary>
        /// Null until Load runs; methods that read it load it first, except Save, which skips
        /// writing while it is still null.
        /// </summary>
        private static SaveData data;
        /// <summary>
        /// Set when run bests improve without an immediate save so Flush knows to write; every Save
        /// clears it.
        /// </summary>
        private static bool dirty;

        /// <summary>
        /// Order matters: For returns the first match and CheckHeroes unlocks and queues notices in
        /// this order. The mascot target of 15 equals the number of other entries.
        /// </summary>
        public static readonly HeroUnlock[] Heroes = new HeroUnlock[]
        {
            new HeroUnlock("ropeboy", UnlockGoal.Starter, 0L, ""),
            new HeroUnlock("drunkunc", UnlockGoal.Starter, 0L, ""),
            new HeroUnlock("major", UnlockGoal.Starter, 0L, ""),
            new HeroUnlock("trashwizard", UnlockGoal.Starter, 0L, ""),
            new HeroUnlock("janitor", UnlockGoal.RunSeconds, 600L, "Survive 10:00 in one run"),
            new HeroUnlock("lunchlady", UnlockGoal.RunKills, 750L, "Kill 750 enemies in one run"),
            new HeroUnlock("repoman", UnlockGoal.RunGold, 1000L, "Earn $1,000 in one run"),
            new HeroUnlock("clown", UnlockGoal.RunChests, 6L, "Open 6 chests in one run"),
            new HeroUnlock("crossingguard", UnlockGoal.Slay, 1L, "Kill a gate warden: the Gaoler or the Gatehound", EnemyModel.Gaoler, EnemyModel.Gatehound),
            new HeroUnlock("beekeeper", UnlockGoal.RunLevel, 25L, "Reach level 25 in one run"),
            new HeroUnlock("fisherman", UnlockGoal.DemiBosses, 3L, "Slay 3 demi-bosses"),
            new HeroUnlock("gravedigger", UnlockGoal.Deaths, 5L, "Die 5 times"),
            new HeroUnlock("photographer", UnlockGoal.Discoveries, 5L, "Discover 5 vault items"),
            new HeroUnlock("exterminator", UnlockGoal.Slay, 1L, "Kill the Rat King", EnemyModel.RatKing),
            new HeroUnlock("insomniac", UnlockGoal.RunSeconds, 1200L, "Survive 20:00 in one run"),
            new HeroUnlock("mascot", UnlockGoal.Heroes, 15L, "Unlock every other hero")
        };

        /// <summary>
        /// Receives one notice per hero unlock, item discovery or relic unlock, in the order they
        /// happen.
        /// </summary>
        public static readonly Queue<Notice> Notices = new Queue<Notice>();
        /// <summary>
        /// Display names of everything unlocked since the last BeginRun.
        /// </summary>
        public static readonly List<string> RunUnlocks = new List<string>();

        /// <summary>
        /// Legendary items come from bosses; rare items that are bargains or tied to exactly one
        /// character (a non-empty list with no comma) are hunted; other rare items come from
        /// bosses. Everything else, including null or not-ready definitions, stays out of the
        /// vault.
        /// </summary>
        public static VaultSource Source(EquipmentDefinition d)
        {
            if (d == null || !d.Ready)
            {
                return VaultSource.None;
            }
            if (d.Tier == Rarity.Legendary)
            {
                return VaultSource.Boss;
            }
            if (d.Tier != Rarity.Rare)
            {
                return VaultSource.None;
            }
            bool singleCharacter = d.Characters.Length > 0 && d.Characters.IndexOf(',') < 0;
            if (!(d.Bargain | singleCharacter))
            {
                return VaultSource.Boss;
            }
            return VaultSource.Hunt;
        }

        public static bool InVault(EquipmentDefinition d)
        {
            return Source(d) != VaultSource.None;
        }

        /// <summary>
        /// Id of the current run, set by BeginRun.
        /// </summary>
        public static string RunId { get; private set; }

        private static string FilePath
        {
            get { return Path.Combine(Application.persistentDataPath, "progress.json"); }
        }

        /// <summary>
        /// When false, Save does nothing and the recording methods return early.
        /// </summary>
        public static bool Tracking
        {
            get { return !BotInput.Active && !Application.isBatchMode && !RunFastForward.InFastForwardedRun; }
        }

        /// <summary>
        /// Drops in-memory progress at play start so the next access reloads from disk.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            data = null;
            dirty = false;
            Notices.Clear();
            RunUnlocks.Clear();
            RunId = null;
        }

        private static void Load()
        {
            if (data != null)
            {
                return;
            }
            // A null load result falls back to an empty save, and lists missing from the file are
            // replaced so later Contains and Add calls never meet null.
            data = SafeJsonFile.Load<SaveData>(FilePath, "[Progression]") ?? new SaveData();
            if (data.Heroes == null)
            {
                data.Heroes = new List<string>();
            }
            if (data.UnseenHeroes == null)
            {
                data.UnseenHeroes = new List<string>();
            }
            if (data.Items == null)
            {
                data.Items = new List<int>();
            }
            if (data.UnseenItems == null)
            {
                data.UnseenItems = new List<int>();
            }
            if (data.BossesSlain == null)
            {
                data.BossesSlain = new List<string>();
            }
            if (data.Relics == null)
            {
                data.Relics = new List<string>();
            }
        }

        /// <summary>
        /// Writes only while tracking and once the data has been loaded or created.
        /// </summary>
        public static void Save()
        {
            if (!Tracking || data == null)
            {
                return;
            }
            dirty = false;
            SafeJsonFile.Save(FilePath, data, "[Progression]");
        }

        /// <summary>
        /// Saves only if run bests changed since the last save.
        /// </summary>
        public static void Flush()
        {
            if (dirty)
            {
                Save();
            }
        }

        /// <summary>
        /// Linear search of the unlock table; null for a hero with no entry.
        /// </summary>
        public static HeroUnlock For(string hero)
        {
            foreach (HeroUnlock unlock in Heroes)
            {
                if (unlock.Hero == hero)
                {
                    return unlock;
                }
            }
            return null;
        }

        /// <summary>
        /// Looks the hero up in the character roster by id; null when absent.
        /// </summary>
        public static CharacterDefinition Hero(string id)
        {
            foreach (CharacterDefinition def in CharacterRoster.All)
            {
                if (def.Id == id)
                {
                    return def;
                }
            }
            return null;
        }

        public static bool Unlocked(CharacterDefinition def)
        {
            return def != null && Unlocked(def.Id);
        }

        /// <summary>
        /// Heroes with no table entry count as unlocked, as do starters, and every hero does while
        /// tracking is off.
        /// </summary>
        public static bool Unlocked(string hero)
        {
            if (!Tracking)
            {
                return true;
            }
            HeroUnlock unlock = For(hero);
            if (unlock == null || unlock.Starter)
            {
                return true;
            }
            Load();
            return data.Heroes.Contains(hero);
        }

        /// <summary>
        /// Counts over the roster, so only heroes present there are counted.
        /// </summary>
        public static int HeroesUnlocked
        {
            get
            {
                int count = 0;
                foreach (CharacterDefinition def in CharacterRoster.All)
                {
                    if (Unlocked(def))
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        public static bool IsNew(string hero)
        {
            if (!Tracking)
            {
                return false;
            }
            Load();
            return data.UnseenHeroes.Contains(hero);
        }

        /// <summary>
        /// Saves only if the hero was actually marked unseen.
        /// </summary>
        public static void MarkSeen(string hero)
        {
            Load();
            if (data.UnseenHeroes.Remove(hero))
            {
                Save();
            }
        }

        /// <summary>
        /// Current progress toward a goal. Run goals use the best single-run values, with seconds
        /// truncated, so 599.9 reads as 599 and misses a 600 target. Goals with no case, such as
        /// Starter, report their own target and so count as met.
        /// </summary>
        public static long Value(HeroUnlock u)
        {
            Load();
            switch (u.Goal)
            {
                case UnlockGoal.RunSeconds:
                    return (long)data.BestSeconds;
                case UnlockGoal.RunKills:
                    return data.BestKills;
                case UnlockGoal.RunLevel:
                    return data.BestLevel;
                case UnlockGoal.RunGold:
                    return data.BestGold;
                case UnlockGoal.RunChests:
                    return data.BestChests;
                case UnlockGoal.DemiBosses:
                    return data.DemiBosses;
                case UnlockGoal.Discoveries:
                    return data.Items.Count;
                case UnlockGoal.Deaths:
                    return data.Deaths;
                // Reads 1 once any listed boss has been killed.
                case UnlockGoal.Slay:
                    foreach (EnemyModel boss in u.Bosses)
                    {
                        if (data.BossesSlain.Contains(boss.ToString()))
                        {
                            return 1L;
                        }
                    }
                    return 0L;
                // Counts every other table entry that is a starter or recorded as unlocked,
                // without checking the roster.
                case UnlockGoal.Heroes:
                    int count = 0;
                    foreach (HeroUnlock other in Heroes)
                    {
                        if (other.Hero != u.Hero && (other.Starter || data.Heroes.Contains(other.Hero)))
                        {
                            count++;
                        }
                    }
                    return count;
                default:
                    return u.Target;
            }
        }

        /// <summary>
        /// Progress in 0..1; a goal with no positive target counts as complete. Example: 375 of 750
        /// kills gives 0.5.
        /// </summary>
        public static float Fraction(HeroUnlock u)
        {
            if (u.Target > 0L)
            {
                return Mathf.Clamp01((float)Value(u) / u.Target);
            }
            return 1f;
        }

        public static string ProgressText(HeroUnlock u)
        {
            // Clamped to the target, so a best of 900 kills still shows 750 / 750.
            long value = Math.Min(Value(u), u.Target);
            switch (u.Goal)
            {
                case UnlockGoal.RunSeconds:
                    return "Best " + HighScores.Clock(value) + " / " + HighScores.Clock(u.Target);
                case UnlockGoal.RunKills:
                    return string.Format("Best {0:N0} / {1:N0} kills", value, u.Target);
                case UnlockGoal.RunLevel:
                    return string.Format("Best LV {0} / {1}", value, u.Target);
                case UnlockGoal.RunGold:
                    return string.Format("Best ${0:N0} / ${1:N0}", value, u.Target);
                case UnlockGoal.RunChests:
                    return string.Format("Best {0} / {1} chests", value, u.Target);
                case UnlockGoal.DemiBosses:
                    return string.Format("{0} / {1} slain", value, u.Target);
                case UnlockGoal.Discoveries:
                    return string.Format("{0} / {1} discovered", value, u.Target);
                case UnlockGoal.Deaths:
                    return string.Format("{0} / {1} deaths", value, u.Target);
                case UnlockGoal.Heroes:
                    return string.Format("{0} / {1} heroes", value, u.Target);
                case UnlockGoal.Slay:
                    return value <= 0L ? "Not yet" : "Done";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Unlocks each hero whose goal is now met and who exists in the roster, recording them as
        /// unlocked and unseen, queueing a notice and saving after each one.
        /// </summary>
        private static void CheckHeroes()
        {
            if (!Tracking)
            {
                return;
            }
            Load();
            // Two passes let a goal that counts unlocked heroes see heroes unlocked after it in
            // the first pass; the second pass skips everything already recorded.
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (HeroUnlock unlock in Heroes)
                {
                    if (unlock.Starter || data.Heroes.Contains(unlock.Hero) || Value(unlock) < unlock.Target)
                    {
                        continue;
                    }
                    CharacterDefinition def = Hero(unlock.Hero);
                    // A met goal for a hero absent from the roster stays unrecorded and is checked
                    // again on later calls.
                    if (def == null)
                    {
                        continue;
                    }
                    data.Heroes.Add(unlock.Hero);
                    if (!data.UnseenHeroes.Contains(unlock.Hero))
                    {
                        data.UnseenHeroes.Add(unlock.Hero);
                    }
                    RunUnlocks.Add(def.Name);
                    Notices.Enqueue(new Notice
                    {
                        Label = "NEW HERO UNLOCKED",
                        Name = def.Name,
                        Sub = unlock.Text + "  ·  pick them in character select",
                        Color = def.Accent
                    });
                    Debug.Log("[Progression] unlocked " + def.Name + " (" + unlock.Text + ")");
                    // This save also clears dirty, so pending run bests are written along with the
                    // unlock.
                    Save();
                }
            }
        }

        /// <summary>
        /// Items outside the vault are always available; vault items only once discovered, or
        /// whenever tracking is off.
        /// </summary>
        public static bool Available(EquipmentDefinition d)
        {
            return d != null && (!InVault(d) || Discovered(d.Id));
        }

        public static bool Discovered(int item)
        {
            if (!Tracking)
            {
                return true;
            }
            Load();
            return data.Items.Contains(item);
        }

        /// <summary>
        /// Number of catalog items that belong to the vault.
        /// </summary>
        public static int VaultSize
        {
            get
            {
                int count = 0;
                foreach (EquipmentDefinition d in EquipmentCatalog.All)
                {
                    if (InVault(d))
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Vault items discovered so far; equals VaultSize while tracking is off.
        /// </summary>
        public static int VaultFound
        {
            get
            {
                int count = 0;
                foreach (EquipmentDefinition d in EquipmentCatalog.All)
                {
                    if (InVault(d) && Discovered(d.Id))
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        public static bool IsNewItem(int item)
        {
            if (!Tracking)
            {
                return false;
            }
            Load();
            return data.UnseenItems.Contains(item);
        }

        /// <summary>
        /// Clears every unseen item at once, saving only if there was any.
        /// </summary>
        public static void MarkItemsSeen()
        {
            Load();
            if (data.UnseenItems.Count > 0)
            {
                data.UnseenItems.Clear();
                Save();
            }
        }

        /// <summary>
        /// Records a first discovery of a vault item and returns true; returns false while
        /// untracked, for items outside the vault and for repeats.
        /// </summary>
        public static bool Discover(int item)
        {
            EquipmentDefinition def = EquipmentCatalog.Get(item);
            if (!Tracking || !InVault(def))
            {
                return false;
            }
            Load();
            if (data.Items.Contains(item))
            {
                return false;
            }
            data.Items.Add(item);
            data.UnseenItems.Add(item);
            RunUnlocks.Add(def.Name);
            Notices.Enqueue(new Notice
            {
                Label = "VAULT ITEM DISCOVERED",
                Name = def.Name,
                Sub = "From now on it can turn up in chests and vendor stock",
                Color = def.TierColor
            });
            Debug.Log("[Progression] discovered " + def.Name);
            Save();
            // Discoveries feed a hero goal, so goals are rechecked after saving.
            CheckHeroes();
            return true;
        }

        /// <summary>
        /// Only warden relics can be unlocked; any other region reports false even while tracking
        /// is off.
        /// </summary>
        public static bool RelicUnlocked(string region)
        {
            if (!GodRelicCatalog.IsWardenRelic(region))
            {
                return false;
            }
            if (!Tracking)
            {
                return true;
            }
            Load();
            return data.Relics.Contains(region);
        }

        public static int RelicsUnlocked
        {
            get
            {
                int count = 0;
                foreach (string region in GodRelicCatalog.WardenRelics)
                {
                    if (RelicUnlocked(region))
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Records a warden relic for the region and queues a notice; false while untracked, for an
        /// unknown or non-warden region or if already unlocked. Relics keep no unseen list.
        /// </summary>
        public static bool UnlockRelic(string region)
        {
            GodRelicDefinition relic = GodRelicCatalog.ForRegion(region);
            if (!Tracking || relic == null || !GodRelicCatalog.IsWardenRelic(region))
            {
                return false;
            }
            Load();
            if (data.Relics.Contains(region))
            {
                return false;
            }
            data.Relics.Add(region);
            RunUnlocks.Add(relic.Name);
            Notices.Enqueue(new Notice
            {
                Label = "GOD RELIC UNLOCKED",
                Name = relic.Name,
                Sub = "From now on vendors and chests may offer it",
                Color = relic.Color
            });
            Debug.Log("[Progression] unlocked the relic " + relic.Name);
            Save();
            return true;
        }

        /// <summary>
        /// Writes pending bests from the previous run before switching id and clearing the per-run
        /// unlock list.
        /// </summary>
        public static void BeginRun(string runId)
        {
            Flush();
            RunId = runId;
            RunUnlocks.Clear();
        }

        /// <summary>
        /// Raises each stored best this run beats. Seconds must beat the best by more than half a
        /// second, so a best of 600 is only replaced above 600.5. Improvements mark the save dirty
        /// rather than saving, leaving the write to Flush or the next Save; hero goals are
        /// rechecked at once.
        /// </summary>
        public static void Observe(float seconds, int kills, int level, long gold, int chests)
        {
            if (!Tracking)
            {
                return;
            }
            Load();
            bool improved = false;
            if (seconds > data.BestSeconds + 0.5f)
            {
                data.BestSeconds = seconds;
                improved = true;
            }
            if (kills > data.BestKills)
            {
                data.BestKills = kills;
                improved = true;
            }
            if (level > data.BestLevel)
            {
                data.BestLevel = level;
                improved = true;
            }
            if (gold > data.BestGold)
            {
                data.BestGold = gold;
                improved = true;
            }
            if (chests > data.BestChests)
            {
                data.BestChests = chests;
                improved = true;
            }
            if (!improved)
            {
                return;
            }
            dirty = true;
            CheckHeroes();
        }

        /// <summary>
        /// Records each boss kind once, keyed by its enum name, then rechecks goals.
        /// </summary>
        public static void BossSlain(EnemyModel model)
        {
            if (!Tracking)
            {
                return;
            }
            Load();
            string key = model.ToString();
            if (data.BossesSlain.Contains(key))
            {
                return;
            }
            data.BossesSlain.Add(key);
            Save();
            CheckHeroes();
        }

        /// <summary>
        /// Every demi-boss kill is counted, saved and followed by a goal recheck.
        /// </summary>
        public static void DemiBossSlain()
        {
            if (!Tracking)
            {
                return;
            }
            Load();
            data.DemiBosses++;
            Save();
            CheckHeroes();
        }

        /// <summary>
        /// Every death is counted, saved and followed by a goal recheck.
        /// </summary>
        public static void Died()
        {
            if (!Tracking)
            {
                return;
            }
            Load();
            data.Deaths++;
            Save();
            CheckHeroes();
        }

        /// <summary>
        /// Marks every non-starter hero and vault item as unlocked and unseen and every warden
        /// relic as unlocked. It does not check Tracking, queue notices or fill RunUnlocks; the
        /// write still happens only while tracking.
        /// </summary>
        public static void UnlockEverything()
        {
            Load();
            foreach (HeroUnlock unlock in Heroes)
            {
                if (!unlock.Starter && !data.Heroes.Contains(unlock.Hero))
                {
                    data.Heroes.Add(unlock.Hero);
                    data.UnseenHeroes.Add(unlock.Hero);
                }
            }
            foreach (EquipmentDefinition d in EquipmentCatalog.All)
            {
                if (InVault(d) && !data.Items.Contains(d.Id))
                {
                    data.Items.Add(d.Id);
                    data.UnseenItems.Add(d.Id);
                }
            }
            foreach (string region in GodRelicCatalog.WardenRelics)
            {
                if (!data.Relics.Contains(region))
                {
                    data.Relics.Add(region);
                }
            }
            Save();
        }

        /// <summary>
        /// Replaces all progress with an empty save; while tracking is off the reset exists only in
        /// memory.
        /// </summary>
        public static void ResetAll()
        {
            data = new SaveData();
            Save();
        }

        [Serializable]
        private class SaveData
        {
            public int Deaths;
            public int DemiBosses;
            public float BestSeconds;
            public int BestKills;
            public int BestLevel;
            public int BestChests;
            public long BestGold;
            public int Version = 1;
            public List<string> Heroes = new List<string>();
            public List<string> UnseenHeroes = new List<string>();
            /// <summary>
            /// Ids of discovered vault items; their count is the Discoveries goal value.
            /// </summary>
            public List<int> Items = new List<int>();
            public List<int> UnseenItems = new List<int>();
            /// <summary>
            /// Boss enum names, each stored once.
            /// </summary>
            public List<string> BossesSlain = new List<string>();
            public List<string> Relics = new List<string>();
        }

        /// <summary>
        /// One queued announcement: a heading, the unlocked thing's name, a sub-line and an accent
        /// color.
        /// </summary>
        public struct Notice
        {
            public string Label;
            public string Name;
            public string Sub;
            public Color Color;
        }
    }
}
