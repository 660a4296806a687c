using UnityEngine;

namespace BrateNo
{
    // The exterminator's fog blaster. A misty cone of toxin that damages every enemy inside it
    // and gives each one a dose of infestation. Level raises damage, dose and reach; the kit's
    // "pilot" and "nozzle" ranks change damage, reach and cone width.
    // The spray wears the active lines: Fire adds flame, Electric adds UV sparks, and Hazmat
    // fogs the spray while it falls inside the quarantine.
    public class SprayWeapon : Weapon
    {
        private SprayStream stream;
        private ExterminatorKit kit;

        protected override float BaseCooldown => 0.22f;

        /// <summary>
        /// Level 1 with no pilot rank deals 2.4; level 3 with pilot rank 1 deals (2.4 + 1.4) * 1.4
        /// = 5.32.
        /// </summary>
        private float Damage => (2.4f + 0.7f * (Level - 1)) * (1f + 0.4f * Pilot);
        /// <summary>
        /// Pilot shortens the reach that Nozzle lengthens: nozzle 1 and pilot 1 at level 1 give 5.5
        /// * 1.3 * 0.85 = 6.08. Area counts through its square root, so doubling area stretches
        /// reach by about 1.41.
        /// </summary>
        private float Range => 5.5f * (1f + 0.3f * Nozzle) * (1f - 0.15f * Pilot)
                             * Mathf.Sqrt(AreaMultiplier) * (1f + 0.03f * (Level - 1));
        /// <summary>
        /// This is the full angle; TryFire halves it. Each extra projectile widens the cone by 6
        /// degrees.
        /// </summary>
        private float Cone => 55f * (1f + 0.3f * Nozzle) + 6f * ExtraProjectiles;
        private float Dose => 0.09f * (1f + 0.05f * (Level - 1));

        public override string NextLevelDescription => "+0.7 damage, stronger dose, longer spray";

        // The kit's ranks for the sprayer.
        private int Pilot => kit != null ? kit.Rank("pilot") : 0;
        private int Nozzle => kit != null ? kit.Rank("nozzle") : 0;

        protected override void Awake()
        {
            base.Awake();
            kit = GetComponentInParent<ExterminatorKit>();
        }

        protected override bool TryFire()
        {
            float range = Range;
            // With no enemy in reach the volley does not count as fired, and no effects play.
            var target = AreaHits.Nearest(Owner.position, range);
            if (target == null) return false;

            // The cone points at the nearest enemy on the flat plane, so height differences never
            // narrow it.
            Vector3 dir = Flat(target.Position - Owner.position);
            float half = Cone * 0.5f;
            float dose = Dose;
            AreaHits.ForEach(Owner.position, range, e =>
            {
                Vector3 to = e.Position - Owner.position; to.y = 0f;
                // Enemies within about 0.71 units of the owner are always hit whatever their
                // angle, because the angle to a near-zero vector is unreliable.
                if (to.sqrMagnitude > 0.5f && Vector3.Angle(dir, to) > half) return;
                // Damage is read again for each enemy hit; only range and dose are taken once per
                // volley.
                DealDamage(e, Damage, dir * 0.5f);
                if (kit != null) kit.Infest(e, dose);
            });

            // Mist cone fanning out from the barrel.
            var rig = kit != null ? kit.ModelRig : null;
            // Without a rig the mist starts at the owner instead of the barrel.
            Vector3 tip = rig != null ? rig.PointPosition("Nozzle") : Owner.position;
            Color c = Pilot > 0 ? ExterminatorKit.Flame : ExterminatorKit.Toxic;
            for (int i = 1; i <= 4; i++)
            {
                float dist = range * i / 4f;
                // The 0.8 keeps the puffs a little inside the cone's edge.
                Vector3 at = tip + Quaternion.Euler(0f, Random.Range(-half, half) * 0.8f, 0f) * dir * dist;
                // Puffs sink from nozzle height to 0.3 below the owner, reaching the floor at the
                // far end.
                at.y = Mathf.Lerp(tip.y, Owner.position.y - 0.3f, i / 4f);
                Fx.Burst(Pilot > 0 ? FxKind.Spark : FxKind.Puff, at, new Color(c.r, c.g, c.b, 0.55f),
                         1, 0.8f, 0.25f + 0.12f * i, 0.35f, 0.15f * i);
            }

            SprayLooks(tip, dir, range, half);
            Sfx.Play(SfxId.Spray, 0.15f, Pilot > 0 ? 0.7f : 1.1f, 0.15f);
            if (kit != null && kit.ModelAnimator != null)
            {
                kit.ModelAnimator.AimArm(true, dir + Vector3.down * 0.25f, 0.3f, 14f, 1.5f, -12f);
                kit.ModelAnimator.Face(dir, 0.3f, 0.5f, 1f, 70f);
                if (Random.value < 0.3f) kit.ModelAnimator.Recoil(Pilot > 0 ? 1.5f : 0.8f);
            }
            return true;
        }

        // A volley's lines in the cone: flame, lightning's sparks, and the decon fog while
        // the spray falls inside the quarantine.
        private void SprayLooks(Vector3 tip, Vector3 dir, float range, float half)
        {
            if (kit == null) return;
            kit.Sprayed(dir);
            if (kit.FireLevel > 0) SprayFire(tip, dir, range, half, kit.FireLevel);
            if (kit.ZapLevel > 0) SprayZap(tip, dir, range, half, PestLooks.Tier(kit.ZapLevel));
            // Only the midpoint of the spray is tested, so fog shows when the middle of the cone
            // is inside the quarantine.
            if (kit.HazmatLevel > 0 && kit.Quarantine != null && kit.Quarantine.Covers(Owner.position + dir * range * 0.5f))
                SprayFog(tip, dir, range, half, PestLooks.Tier(kit.HazmatLevel));
        }

        // A point inside the cone at fraction u, sinking toward the floor as it goes out.
        private Vector3 InCone(Vector3 tip, Vector3 dir, float range, float half, float u)
        {
            var at = tip + Quaternion.Euler(0f, Random.Range(-half, half) * 0.8f, 0f) * dir * (range * u);
            at.y = Mathf.Lerp(tip.y, Owner.position.y - 0.3f, u);
            return at;
        }

        // The nozzle's stream, made once; null if the model has no nozzle yet.
        private SprayStream Stream()
        {
            if (stream != null) return stream;
            // Stream is only called once kit has been checked for null.
            var nozzle = kit.ModelRig != null ? kit.ModelRig.Point("Nozzle") : null;
            // When the nozzle is missing nothing is stored, so later calls try again until the
            // model has one.
            if (nozzle != null) stream = SprayStream.Make(kit.LooksRoot, nozzle, Owner);
            return stream;
        }

        // The fire line: the stream as a flame jet or burning mist, flame puffs along the
        // cone, and at the highest tier a smoke puff above it.
        private void SprayFire(Vector3 tip, Vector3 dir, float range, float half, int level)
        {
            bool pilot = Pilot > 0;
            var line = Stream();
            if (line != null) line.Spray(dir, range, pilot, level);
            FireRopeLook f = FireRopeLooks.For(level);
            int tier = PestLooks.Tier(level);
            // Without pilot, flame puffs start at 1 - Reach of the fire look, so a short reach
            // keeps them near the tip; the 0.15 floor keeps them off the barrel.
            float start = pilot ? 0.15f : Mathf.Max(0.15f, 1f - f.Reach);
            for (int i = 0; i < 1 + tier; i++)
            {
                float u = Random.Range(start, 1f);
                // The cone is narrowed by u, so puffs near the tip stay close to the centre line.
                Fx.Burst(FxKind.Puff, InCone(tip, dir, range, half * u, u),
                         (i % 2 == 0) ? f.Outer : f.Core, 1, 1.2f,
                         0.25f + 0.07f * tier + 0.2f * u, 0.3f, 0.15f);
            }
            if (tier >= 4 && Random.value < 0.4f)
                Fx.Burst(FxKind.Puff, InCone(tip, dir, range, half, 0.8f) + Vector3.up * 0.8f,
                         f.SmokeColor, 1, 0.5f, 0.5f, 0.8f, 0.3f);
        }

        // The roar: the stream turns to a flame jet toward the given point, a little longer
        // than the spray's reach.
        public void Roar(Vector3 toward, int level)
        {
            if (kit == null) return;
            var line = Stream();
            if (line == null) return;
            Vector3 flat = toward - Owner.position; flat.y = 0f;
            // When the target point sits on the owner, the last spray direction is used instead.
            if (flat.sqrMagnitude < 0.01f) flat = kit.SprayDir;
            line.Roar(flat.normalized, Range * 1.2f, level);
        }

        // The electric line: arcs snapping across the cone, a crackle of sparks and now and
        // then a zap sound.
        private void SprayZap(Vector3 tip, Vector3 dir, float range, float half, int tier)
        {
            Color u = PestLooks.UV(tier);
            // Integer division: tiers 0-1 give one arc, tiers 2-3 give two.
            for (int i = 0; i < 1 + tier / 2; i++)
                ZapArc.Play(tip, InCone(tip, dir, range, half, Random.Range(0.35f, 1f)),
                            u, 0.06f + 0.01f * tier, 0.02f + 0.006f * tier);
            Fx.Burst(FxKind.Spark, InCone(tip, dir, range, half * 0.5f, 0.5f), u, 1 + tier, 2.5f, 0.05f, 0.2f, range * 0.2f);
            if (Random.value < 0.25f)
                Sfx.Play(SfxId.Zap, 0.04f + 0.01f * tier, Random.Range(1.6f, 2f), 0.06f);
        }

        // The decon line fogs the spray itself: a cloud of puffs along the cone.
        private void SprayFog(Vector3 tip, Vector3 dir, float range, float half, int tier)
        {
            for (int i = 0; i < 1 + tier; i++)
                Fx.Burst(FxKind.Puff, InCone(tip, dir, range, half, Random.Range(0.3f, 1f)),
                         PestLooks.Decon, 1, 0.4f, 0.45f + 0.1f * tier, 0.9f, 0.2f);
        }
    }

    // The visible stream from the nozzle: a thin wavering mist line, or a flame jet while the
    // pilot light is on or a roar runs. It holds briefly after each volley, then fades.
    public sealed class SprayStream : MonoBehaviour
    {
        private const int Points = 12;

        private const float Hold = 0.25f;    // the stream rests after the volley
        private const float FadeTime = 0.15f;
        private const float MistWidth = 0.08f;
        private const float JetWidth = 0.12f;
        private const float RoarTime = 0.45f; // how long a roar keeps the jet up

        private static readonly Color MistColor = new Color(
            ExterminatorKit.Toxic.r, ExterminatorKit.Toxic.g, ExterminatorKit.Toxic.b, 0.3f);
        private static readonly Color JetColor = new Color(1f, 0.55f, 0.15f, 0.55f);
        /// <summary>
        /// The point buffer is static and shared by every stream. It is refilled and handed to the
        /// renderer inside each LateUpdate, so no two streams use it at once.
        /// </summary>
        private static readonly Vector3[] pts = new Vector3[Points];

        private LineRenderer mist;
        private LineRenderer jet;
        private RopeFire mistFire;
        private RopeFire jetFire;
        private Transform nozzle;
        private Transform owner;
        private float seed;
        private bool flamer;           // last volley's line: flame jet over mist
        private int level;
        private Vector3 dir = Vector3.forward;
        private float range = 5f;
        /// <summary>
        /// Starting far in the past makes the first LateUpdate find the hold already faded, so
        /// nothing is drawn before the first volley.
        /// </summary>
        private float last = -9f;
        private float roarUntil = -9f;

        public static SprayStream Make(Transform parent, Transform nozzle, Transform owner)
        {
            var go = new GameObject("Spray Stream");
            go.transform.SetParent(parent, false);
            var s = go.AddComponent<SprayStream>();
            s.nozzle = nozzle;
            s.owner = owner;
            s.seed = Random.value * 10f;

            GameObject mistGo;
            s.mist = Line(go.transform, "Mist", MistColor, out mistGo);
            // Mist and jet each get their own fire, so switching lines only resets the fire on the
            // line that is hidden.
            s.mistFire = RopeFire.On(mistGo.transform).Cord(s.mist, false, 1.25f, 0f);
            GameObject jetGo;
            s.jet = Line(go.transform, "Jet", JetColor, out jetGo);
            s.jetFire = RopeFire.On(jetGo.transform).Cord(s.jet, true, 1.6f, 0f);

            AttackFx.Tag(go);
            return s;
        }

        private static LineRenderer Line(Transform parent, string name, Color color, out GameObject go)
        {
            go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.positionCount = Points;
            line.numCapVertices = 2;
            line.textureMode = LineTextureMode.Stretch;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            var shader = Shader.Find("Sprites/Default");
            var material = shader != null ? new Material(shader) : new Material(Prims.UnlitMat(Color.white));
            material.name = "Spray Stream " + name;
            material.mainTexture = BladeShapes.Beam;
            // 3000 is the transparent queue, so the stream draws after opaque geometry.
            material.renderQueue = 3000;
            line.sharedMaterial = material;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(color, 0f), new GradientColorKey(color, 1f) },
                new[] { new GradientAlphaKey(color.a, 0f), new GradientAlphaKey(color.a * 0.6f, 0.6f),
                        new GradientAlphaKey(0f, 1f) });
            line.colorGradient = gradient;
            line.enabled = false;
            return line;
        }

        public void Spray(Vector3 d, float r, bool pilotLight, int lvl)
        {
            // The fire is reset only after a gap of more than 0.4 s or a change between mist and
            // jet, so steady spraying does not restart it every volley.
            bool fresh = Time.time - last > 0.4f || pilotLight != flamer;
            Aim(d, r);
            flamer = pilotLight;
            level = lvl;
            last = Time.time;
            if (fresh) Catch();
        }

        public void Roar(Vector3 d, float r, int lvl)
        {
            // A roar always ends up on the jet; it counts as fresh whenever the mist was showing
            // before.
            bool fresh = Time.time - last > 0.4f || !flamer;
            Aim(d, r);
            flamer = true;
            level = lvl;
            last = Time.time;
            roarUntil = Time.time + RoarTime;
            if (fresh) Catch();
            using (AttackFx.Begin())
            {
                for (int i = 1; i <= 4; i++)
                    RopeFire.Burst(nozzle.position + dir * (range * i / 4f), level, 0.6f + 0.15f * i);
            }
        }

        private void Aim(Vector3 d, float r)
        {
            d.y = 0f;
            if (d.sqrMagnitude > 0.0001f) dir = d.normalized;
            // Reach never drops below 1 unit, so the line never folds up at the nozzle.
            range = Mathf.Max(1f, r);
        }

        private void Catch()
        {
            (flamer ? jetFire : mistFire).Set(level, Time.time < roarUntil);
        }

        private void LateUpdate()
        {
            float elapsed = Time.time - last;
            // Full width for 0.25 s, then a straight fade over 0.15 s. At 0.325 s the width is
            // half.
            float hold = elapsed < Hold ? 1f : 1f - (elapsed - Hold) / FadeTime;
            // The roar shows at full strength.
            if (Time.time < roarUntil) hold = 1f;

            LineRenderer shown = flamer ? jet : mist;
            LineRenderer hidden = flamer ? mist : jet;
            // The line not drawn this frame is put away.
            if (hidden.enabled)
            {
                hidden.enabled = false;
                (flamer ? mistFire : jetFire).Level = 0;
            }
            // A hidden or missing nozzle hides the stream, even in the middle of a roar.
            if (hold <= 0f || nozzle == null || !nozzle.gameObject.activeInHierarchy)
            {
                if (shown.enabled)
                {
                    shown.enabled = false;
                    (flamer ? jetFire : mistFire).Level = 0;
                }
                return;
            }

            RopeFire fire = flamer ? jetFire : mistFire;
            if (fire.Level != level) fire.Level = level;
            fire.Fused = Time.time < roarUntil;
            shown.enabled = true;

            Vector3 root = nozzle.position;
            Vector3 right = new Vector3(-dir.z, 0f, dir.x);
            float floorY = owner != null ? owner.position.y - 0.3f : root.y - 0.4f;
            float time = Time.time;
            for (int i = 0; i < Points; i++)
            {
                float u = i / (Points - 1f);
                Vector3 p = root + dir * (range * u) + right * (MistWidth * u * Mathf.Sin(time * 11f + u * 6f + seed));
                // Squaring u keeps the stream near nozzle height at first and then dips it to the
                // floor.
                p.y = Mathf.Lerp(root.y, floorY, u * u);
                // The jet fills its points in reverse, so its first point sits at the far end of
                // the stream.
                pts[flamer ? Points - 1 - i : i] = p;
            }
            shown.SetPositions(pts);
            shown.widthMultiplier = (flamer ? JetWidth : MistWidth) * Mathf.Clamp01(hold);
        }
    }
}
