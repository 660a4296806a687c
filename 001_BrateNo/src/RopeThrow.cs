using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    /// <summary>
    /// A weapon's thrown object: the weight that leaves the hand and flies out along a
    /// straight line, then — depending on its kind — comes BACK to the hand (Throw),
    /// STOPS where it lands and plants a strand (Web), or sweeps in arcs around the
    /// thrower for a number of sweeps (Swing).
    ///
    /// A toothed head painted in the weapon's iron, with a glowing core at its centre,
    /// a halo behind it and a trail in its own colours; a cord trails back to the hand.
    /// </summary>
    public class RopeThrow : MonoBehaviour
    {
        const int MaxStrands = 2;
        const float Whirl = 5f;

        static Material sBeamMat, sHaloMat;
        static readonly List< Enemy > buffer = new List< Enemy >();
        static readonly Color ChainSteel = new Color( 0.5f, 0.52f, 0.56f );

        enum Kind : byte { Throw, Web, Swing }

        readonly LineRenderer[] strands = new LineRenderer[ MaxStrands ];
        readonly Transform[] spikes = new Transform[ 6 ];
        readonly HashSet< Enemy > hitOut = new HashSet< Enemy >();
        readonly HashSet< Enemy > hitBack = new HashSet< Enemy >();

        LineRenderer line;
        Transform weight, core, halo;
        Renderer weightRenderer, ballRenderer;
        TrailRenderer trail;
        Material ownHalo;
        /// <summary>The rope's own fire. Empty (Level 0) on an ordinary weapon.</summary>
        RopeFire fire;
        RopeShock shock;
        RopeHalo holy;

        // Flight state, set by Launch.
        RopeWeapon weapon;
        Transform hand, owner;
        Vector3 dir;
        float reach, speed, travelled;
        float hitRadius;
        float weightSize, sparkDebt;
        bool returning;
        RopeLook look;
        int level;
        int hitFx;
        System.Action< RopeThrow > release;

        // What this flight IS, and how it ends. Re-set by every Launch*, so a
        // returning throw can fire right after a planting one.
        Kind kind;

        // Swing throw: `sweeps` arcs around the owner, each reversing direction.
        float swingYaw, swingArc, swingTime, swingClock, swingRadius;
        int sweeps, sweepsLeft, sweepDir;

        // Whether the hand is currently empty because of this flight.
        bool held, caught;

        // A child of the weight that carries the electric fuse, apart from the fire's.
        Transform liveSpark;

        public bool Swinging => kind == Kind.Swing && gameObject.activeSelf;
        public float BallYaw { get; private set; }
        public Vector3 BallPosition => weight.position;

        /// <summary>
        /// Clearing the cached materials when the subsystem registers keeps stale materials from
        /// surviving a domain reload.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod( UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration )]
        static void ResetStatics( ) { sHaloMat = null; sBeamMat = null; }

        static Material Sprite( Texture2D texture )
        {
            var shader = Shader.Find( "Sprites/Default" );
            var mat = shader != null ? new Material( shader ) : new Material( Prims.UnlitMat( Color.white ) );
            mat.mainTexture = texture;
            return mat;
        }

        // Entirely procedural — no prefab: primitives, line renderers and a trail.
        public static RopeThrow Create()
        {
            if ( sBeamMat == null )
                sBeamMat = Sprite( BladeShapes.Beam );
            var root = new GameObject( "Rope" );
            root.transform.SetParent( World.Root, false );

            var item = root.AddComponent< RopeThrow >( );
            item.line = RopeVisual.MakeLine( root.transform, "Line", 0.06f );
            for ( int i = 0; i < MaxStrands; ++i )
            {
                var strand = RopeVisual.MakeLine( root.transform, "Strand", 0.03f );
                strand.enabled = false;
                item.strands[ i ] = strand;
            }

            var w = Prims.Make( PrimitiveType.Cube, Color.white, root.transform, "Weight", false, false );
            item.weight = w.transform;
            item.weightRenderer = w.GetComponent< Renderer >( );

            var b = Prims.Make( PrimitiveType.Sphere, Color.white, root.transform, "Ball", false, false );
            b.transform.SetParent( item.weight, false );
            b.transform.localScale = Vector3.one * 1.15f;
            item.ballRenderer = b.GetComponent< Renderer >( );

            for ( int i = 0; i < item.spikes.Length; ++i )
            {
                var spike = Prims.Make( PrimitiveType.Cube, Color.white, item.weight, "Stud", false, false );
                spike.GetComponent< Renderer >( ).sharedMaterial = item.weightRenderer.sharedMaterial;
                item.spikes[ i ] = spike.transform;
            }

            var glow = Prims.Make( PrimitiveType.Sphere, Color.white, item.weight, "Core", false, false );
            item.core = glow.transform;

            var h = Prims.Make( PrimitiveType.Quad, Color.white, root.transform, "Halo", false, false );
            var hRenderer = h.GetComponent< Renderer >( );
            item.ownHalo = Sprite( Shapes.SoftDot );
            hRenderer.sharedMaterial = item.ownHalo;
            hRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            hRenderer.receiveShadows = false;
            item.halo = h.transform;

            var trailObj = new GameObject( "Trail" );
            trailObj.transform.SetParent( item.weight, false );
            item.trail = trailObj.AddComponent< TrailRenderer >( );
            item.trail.sharedMaterial = sBeamMat;
            item.trail.textureMode = LineTextureMode.Stretch;
            item.trail.widthCurve = AnimationCurve.EaseInOut( 0f, 1f, 1f, 0f );
            item.trail.minVertexDistance = 0.05f;
            item.trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            item.trail.receiveShadows = false;

            item.fire = RopeFire.On( item ).Cord( item.line, false, 1f, 0f ).Ball( item.weight, 0.55f, 1f );
            item.DressLiveHoly();
            // The rope is built inactive and only shows once a launch turns it on.
            root.SetActive( false );
            return item;
        }

        void DressLiveHoly()
        {
            shock = RopeShock.On( this ).Cord( line, false, 1f ).Ball( weight, 0.55f, 1f );
            holy  = RopeHalo.On( this ).Cord( line, false, 1f ).Ball( weight, 0.55f, 1f );
        }

        void OnDestroy( ) { if ( ownHalo != null ) Destroy( ownHalo ); }

        void OnDisable( )
        {
            // Only a flight that actually took the hand gives it back, so a disable before any
            // launch, or a second disable, does nothing to the weapon.
            if ( !held ) return;
            held = false;
            if ( weapon != null ) weapon.HandHome( hand, caught );
        }

        // Launch the weight along `dir` from `from` (the loop end of the weapon, over
        // the thrower's shoulder). `heavyRank` 2 (the mace) gives it the squat crushing
        // head; 0 or 1 the round one.
        public void Launch( RopeWeapon weapon, Transform hand, Transform owner,
            Vector3 from, Vector3 dir, float reach, float speed, float weightSize,
            int heavyRank, int level, System.Action< RopeThrow > release )
        {
            // A launch while the previous flight still holds the hand sends that hand
            // home first, so the hand is emptied only once per flight.
            if ( held ) weapon.HandHome( this.hand, false );
            // held and caught are consumed by OnDisable, which hands the hand back exactly once,
            // reporting whether the weight reached it.
            held = true; caught = false;
            weapon.HandOut( hand );
            this.weapon = weapon; this.hand = hand; this.owner = owner;
            this.dir = dir; this.reach = reach; this.speed = speed; this.release = release;
            this.level = level;
            this.weightSize = weightSize;
            look = RopeLooks.For( level );
            travelled = 0f; sparkDebt = 0f; returning = false;
            hitOut.Clear( ); hitBack.Clear( );
            // With a weight size of 1 the hit radius is 0.9 + 0.35 = 1.25; a swing overrides it to
            // 1.2 + 0.4 = 1.6.
            hitRadius = weightSize * 0.9f + 0.35f;
            weight.position = from;
            kind = Kind.Throw;

            // Element levels are read from the weapon before ApplyLook, because ApplyLook picks
            // the fire or lightning or holy colouring from them.
            fire.Set( weapon.FireLevel, false );
            shock.Set( weapon.ZapLevel, false );
            holy.Set( weapon.HolyLevel, false );

            ApplyLook( heavyRank, wrecking: false );
            // Clearing the trail stops a streak being drawn from where the last flight ended to
            // the new launch point.
            trail.Clear( );

            // Whatever fuse the last flight carried goes now.
            FuseFlame.Out( weight );
            if ( liveSpark != null ) FuseFlame.Out( liveSpark );
        }

        // Light the weapon: a lit fuse flame on the weight.
        public void Light()
        {
            var flame = FuseFlame.On( weight );
            flame.Lit = flame.Fused = true;
            fire.Fused = true;
        }

        // Charge it with electric: a shock-tinted fuse on its own child of the weight,
        // so it never shares the fire's fuse.
        public void Electrify()
        {
            if ( liveSpark == null )
            {
                liveSpark = new GameObject( "Live" ).transform;
                liveSpark.SetParent( weight, false );
            }

            var flame = FuseFlame.On( liveSpark );
            flame.Tint = StatusTuning.ShockColor;
            flame.Lit = flame.Fused = true;
            shock.Fused = true;
        }

        public void LaunchWeb( RopeWeapon weapon, Transform hand, Transform owner,
            Vector3 from, Vector3 dir, float reach, float speed, float weightSize,
            int heavyRank, int level, System.Action< RopeThrow > release )
        {
            Launch( weapon, hand, owner, from, dir, reach, speed, weightSize, heavyRank, level, release );
            kind = Kind.Web;
        }

        // A swing throw: the weight sweeps in a flat arc around the owner, back and
        // forth `count` times, and releases when done. No reach (the flight is
        // time-boxed to the sweeps).
        public void LaunchSwing( RopeWeapon weapon, Transform hand, Transform owner,
            float yaw, float radius, int count, int firstDir, float arc, float sweepTime,
            float weightSize, int heavyRank, int level, System.Action< RopeThrow > release )
        {
            // A swing reuses Launch with zero speed and the radius as reach; the straight-line
            // flight code never runs for it, since Update hands a swing straight to UpdateSwing.
            Launch( weapon, hand, owner, hand.position, Vector3.forward, radius,
                0f, weightSize, heavyRank, level, release );
            kind = Kind.Swing;
            swingYaw = yaw;
            swingRadius = radius;
            swingArc = arc;
            // The sweep time is floored at 0.1 seconds and the count at 1, so a swing always lasts
            // at least one short sweep and never divides by zero.
            swingTime = Mathf.Max( 0.1f, sweepTime );
            swingClock = 0f;
            sweeps = sweepsLeft = Mathf.Max( 1, count );
            sweepDir = firstDir >= 0 ? 1 : -1;
            hitRadius = weightSize * 1.2f + 0.4f;
            // Starting yaw is half the arc back from the centre, opposite the first direction,
            // matching the yaw the eased sweep gives at t = 0.
            BallYaw = yaw - sweepDir * arc * 0.5f;   // first sweep starts off his shoulder
            ApplyLook( heavyRank, wrecking: true );
        }

        // Wrecking looks alike whatever the weapon: a bigger round head, studs, and a
        // thick steel-tinted chain.
        void ApplyLook( int heavyRank, bool wrecking )
        {
            float size = weightSize * look.Scale * ( wrecking ? 1.5f : 1f );
            bool round = look.Round || wrecking;

            weight.localScale = heavyRank >= 2 && !round
                ? new Vector3( 1.3f, 0.8f, 0.9f ) * size             // mace: a squat crushing head
                : Vector3.one * size;
            var iron = Prims.Mat( look.Weight );
            weightRenderer.sharedMaterial = iron;
            ballRenderer.sharedMaterial   = iron;
            weightRenderer.enabled        = !round;
            ballRenderer.enabled          = round;

            for ( int i = 0; i < spikes.Length; ++i )
            {
                // Only even slots are ever shown, so at most three studs appear; slot i stretches
                // along axis i / 2, giving one stud along each of x, y and z.
                bool show = ( i < look.Spikes || wrecking ) && i % 2 == 0;
                spikes[ i ].gameObject.SetActive( show );
                if ( !show ) continue;
                spikes[ i ].GetComponent< Renderer >( ).sharedMaterial = iron;
                var stretch = new Vector3( 0.22f, 0.22f, 0.22f );
                // Wrecking studs get at least 0.35 of length, so with a zero spike length a stud
                // is still 1 + 0.7 = 1.7 long against 0.22 thick.
                stretch[ i / 2 ] = 1f + 2f * ( wrecking ? Mathf.Max( 0.35f, look.SpikeLength ) : look.SpikeLength );
                spikes[ i ].localScale = stretch;
                spikes[ i ].localRotation = Quaternion.identity;
                spikes[ i ].localPosition = Vector3.zero;
            }

            core.gameObject.SetActive( look.Core > 0f );
            if ( look.Core > 0f )
            {
                core.GetComponent< Renderer >( ).sharedMaterial = Prims.UnlitMat( look.Glow );
                core.localScale = Vector3.one * ( 0.5f + 0.9f * look.Core );
            }

            halo.gameObject.SetActive( look.Halo > 0f );
            if ( look.Halo > 0f )
                ownHalo.color = new Color( look.Glow.r, look.Glow.g, look.Glow.b, look.Halo );

            RopeVisual.Style( line,
                look.RopeWidth * ( wrecking ? 2.6f : 2.2f ),
                wrecking ? Color.Lerp( look.Rope, ChainSteel, 0.65f ) : look.Rope );
            // Strand visibility comes from the look's strand count; DrawCord positions only the
            // strands below that count and the array size.
            for ( int i = 0; i < strands.Length; ++i )
            {
                strands[ i ].enabled = i < look.Strands;
                RopeVisual.Style( strands[ i ], look.RopeWidth * 1.2f, Color.Lerp( look.Rope, look.Glow, 0.5f ) );
            }

            trail.time = look.TrailTime;
            trail.widthMultiplier = look.TrailWidth * size * 1.5f;
            var grad = new Gradient();
            grad.SetKeys(
                new[ ] { new GradientColorKey( look.Glow, 0f ), new GradientColorKey( look.Tail, 1f ) },
                new[ ] { new GradientAlphaKey( look.TrailAlpha, 0f ), new GradientAlphaKey( 0f, 1f ) } );
            trail.colorGradient = grad;
            // A faint trail with alpha at or below 0.3 is not emitted at all unless a fire or
            // element colouring below turns emission on.
            trail.emitting = look.TrailAlpha > 0.3f;

            // A live fire rides OVER whatever the look gave it; otherwise a live
            // lightning or holy element colours it.
            if ( fire.Level > 0 ) Scorch( size );
            else TintLiveHoly( size );
        }

        // A burning weapon's trail, halo and core take the fire's colours.
        void Scorch( float size )
        {
            var flame = FireRopeLooks.For( fire.Level );
            // Each element colouring only lengthens or widens the trail relative to the look,
            // through Mathf.Max, never shortens it.
            trail.time = Mathf.Max( look.TrailTime, 0.08f + 0.03f * fire.Level );
            trail.widthMultiplier = Mathf.Max( look.TrailWidth, 0.45f ) * size * 1.6f;
            var grad = new Gradient();
            grad.SetKeys(
                new[ ] {
                    new GradientColorKey( flame.Core, 0f ),
                    new GradientColorKey( flame.Outer, 0.35f ),
                    new GradientColorKey( flame.OuterTip, 1f )
                },
                new[ ] {
                    new GradientAlphaKey( 0.85f, 0f ),
                    new GradientAlphaKey( 0.6f, 0.35f ),
                    new GradientAlphaKey( 0f, 1f )
                } );
            trail.colorGradient = grad;
            trail.emitting = true;
            if ( look.Halo > 0f )
                ownHalo.color = new Color( flame.Outer.r, flame.Outer.g, flame.Outer.b, look.Halo );
            if ( look.Core > 0f )
                core.GetComponent< Renderer >( ).sharedMaterial = Prims.UnlitMat( flame.Glow > 0f ? flame.GlowColor : flame.Crack );
        }

        // The live colour of a lightning or holy weapon: its streak trades to the
        // element's light, and its halo and core to the element's colour.
        void TintLiveHoly( float size )
        {
            if ( shock.Level > 0 )
            {
                var look = ShockRopeLooks.For( shock.Level );
                Streak( look.ArcHot, look.Arc, look.Glow, 0.06f + 0.025f * shock.Level, size );
                if ( this.look.Halo > 0f )
                    ownHalo.color = new Color( look.Arc.r, look.Arc.g, look.Arc.b, this.look.Halo );
                if ( this.look.Core > 0f )
                    core.GetComponent< Renderer >( ).sharedMaterial = Prims.UnlitMat( look.ArcHot );
            }
            else if ( holy.Level > 0 )
            {
                var look = HolyRopeLooks.For( holy.Level );
                Streak( look.Core, look.Thread, look.Sheath, 0.07f + 0.025f * holy.Level, size );
                if ( this.look.Halo > 0f )
                    ownHalo.color = new Color( look.Sheath.r, look.Sheath.g, look.Sheath.b, this.look.Halo );
                if ( this.look.Core > 0f )
                    core.GetComponent< Renderer >( ).sharedMaterial = Prims.UnlitMat( look.Core );
            }
        }

        void Streak( Color head, Color mid, Color tail, float seconds, float size )
        {
            trail.time = Mathf.Max( look.TrailTime, seconds );
            trail.widthMultiplier = Mathf.Max( look.TrailWidth, 0.4f ) * size * 1.4f;
            var grad = new Gradient();
            grad.SetKeys(
                new[ ] {
                    new GradientColorKey( head, 0f ),
                    new GradientColorKey( mid, 0.35f ),
                    new GradientColorKey( tail, 1f )
                },
                new[ ] {
                    new GradientAlphaKey( 0.8f, 0f ),
                    new GradientAlphaKey( 0.5f, 0.35f ),
                    new GradientAlphaKey( 0f, 1f )
                } );
            trail.colorGradient = grad;
            trail.emitting = true;
        }

        // The lightning and holy burst where the weight turns around.
        void TurnLiveHoly( Vector3 pos )
        {
            if ( shock.Level <= 0 && holy.Level <= 0 ) return;
            // The burst ring grows with the weapon level: at level 5 it is 1.7 times the hit
            // radius.
            float radius = hitRadius * ( 1.2f + 0.1f * level );
            using ( AttackFx.Begin() )
            {
                RopeShock.Burst( pos, shock.Level, 0.6f );
                if ( shock.Level > 0
                  && ( ShockRopeLooks.Tier( shock.Level ) >= 3 || look.Shock ) )
                    RopeShock.Ring( pos, shock.Level, radius );
                RopeHalo.Burst( pos, holy.Level, 0.5f );
                if ( HolyRopeLooks.Tier( holy.Level ) >= 3 ) RopeHalo.Ring( pos, holy.Level, radius );
            }
        }

        void ImpactLiveHoly( Vector3 at )
        {
            if ( shock.Level <= 0 && holy.Level <= 0 ) return;
            // Swing impacts burst at 1.2 scale against 0.8 for throws; Impact uses the same split
            // for fire.
            float scale = kind == Kind.Swing ? 1.2f : 0.8f;
            using ( AttackFx.Begin() )
            {
                RopeShock.Burst( at, shock.Level, scale );
                RopeHalo.Burst( at, holy.Level, scale );
            }
        }

        // Every sweep gets the same ring; the hit still lands only once per target
        // per sweep: this is paint, not payoff.
        void SweepLiveHoly()
        {
            var at = weight.position;
            using ( AttackFx.Begin() )
            {
                if ( ShockRopeLooks.Tier( shock.Level ) >= 2 )
                    RopeShock.Ring( at, shock.Level, hitRadius * 1.6f );
                if ( HolyRopeLooks.Tier( holy.Level ) >= 3 )
                    RopeHalo.Ring( at, holy.Level, hitRadius * 1.6f );
            }
        }

        void Update()
        {
            float dt = Time.deltaTime;
            if ( dt <= 0f ) return;
            // Losing the hand or owner ends the flight at once through the release callback
            // instead of flying toward a destroyed target.
            if ( hand == null || owner == null )
            {
                release?.Invoke( this );
                return;
            }
            if ( kind == Kind.Swing )
            {
                UpdateSwing( dt );
                return;
            }

            var pos = weight.position;
            Vector3 heading;
            if ( !returning )
            {
                // Ease falls linearly from 1 at the launch point to 0.45 at full reach, so the
                // last stretch moves at under half speed; reach is expected to be above zero,
                // since zero gives a NaN ease on the first frame.
                float ease = Mathf.Lerp( 1f, 0.45f, travelled / reach );   // slows toward full reach
                float step = speed * ease * dt;
                heading = dir;
                pos += dir * step;
                travelled += step;
                if ( travelled >= reach )
                {
                    // A web throw that reaches full length plants an empty strand where it stopped
                    // and ends, never turning back.
                    if ( kind == Kind.Web )
                    {
                        weapon.PlantStrand( null, pos, dir );
                        release?.Invoke( this );
                        return;
                    }
                    Turn( pos );
                }
            }
            else
            {
                var toHand = hand.position - pos;
                float step = speed * 1.3f * dt;
                // The 0.4 slack catches the weight a little short of the hand, and adding this
                // frame's step keeps a fast return from overshooting the hand and orbiting it.
                if ( toHand.magnitude <= step + 0.4f )
                {
                    caught = true;
                    release?.Invoke( this );
                    return;
                }
                heading = toHand.normalized;
                pos += heading * step;
            }

            weight.position = pos;
            weapon.Tend( hand, pos, returning );
            weight.Rotate( 600f * dt, 300f * dt, 0f, Space.Self );
            DrawCord( hand.position, pos, returning ? 0.1f : 0.35f );
            Dress( pos, dt );

            // One hit per enemy on the way out and one on the way back.
            EnemyRegistry.Query( pos, hitRadius, buffer, true );
            var hit = returning ? hitBack : hitOut;
            hitFx = 0;
            foreach ( var e in buffer )
            {
                // HashSet.Add returning false means this enemy was already hit on this leg, so it
                // is skipped.
                if ( !e.IsAlive || !hit.Add( e ) ) continue;
                // The push direction is the flight heading flattened onto the ground plane.
                weapon.OnRopeHit( e, new Vector3( heading.x, 0f, heading.z ).normalized, returning );
                // Impact effects are capped at three per frame however many enemies are hit at
                // once; every enemy still takes the hit.
                if ( hitFx++ < 3 ) Impact( pos, e );
                // A web throw sticks to the first live enemy it hits and ends the flight there.
                if ( kind == Kind.Web )
                {
                    weapon.PlantStrand( e, pos, dir );
                    release?.Invoke( this );
                    return;
                }
            }
        }

        void UpdateSwing( float dt )
        {
            swingClock += dt;
            float t = swingClock / swingTime;
            if ( t >= 1f )
            {
                // Each time the clock passes one sweep's length a sweep is spent; the release
                // happens on the frame the last sweep completes, before any position is drawn for
                // that frame.
                if ( --sweepsLeft <= 0 )
                {
                    release?.Invoke( this );
                    return;
                }
                // Carrying the remainder over instead of zeroing it keeps the sweep timing exact
                // when a frame straddles the boundary.
                swingClock -= swingTime;
                t = swingClock / swingTime;
                sweepDir = -sweepDir;
                // Clearing the hit set per sweep is what lets the same enemy be struck once on
                // every sweep, while still only once within a sweep.
                hitOut.Clear();
                Sfx.Play( SfxId.Whoosh, 0.4f, 0.7f + 0.06f * sweepsLeft, 0.06f );
                SweepLiveHoly();
                if ( fire.Level >= 3 )
                    RopeFire.Ring( weight.position, fire.Level, hitRadius * 1.6f );
                else if ( look.Shock )
                    Fx.Ring( weight.position, look.Glow, hitRadius * 1.6f, 20, 0.3f );
                weapon.Heaved();
            }

            // Cosine ease runs 0 to 1 over the sweep, slow at both ends; with an arc of 120 the
            // yaw goes from 60 degrees one side of swingYaw to 60 the other, and sweepDir picks
            // which side it starts from.
            float ease = 0.5f - 0.5f * Mathf.Cos( Mathf.PI * t );
            float yaw = swingYaw + sweepDir * ( ease - 0.5f ) * swingArc;
            BallYaw = yaw;

            // The first sweep reels out from close in; the last reels back in.
            float radius = swingRadius;
            // The first sweep grows from 35% of the radius to full over its first quarter, and the
            // last shrinks back to 35% over its final quarter; with one sweep both apply to the
            // same sweep.
            if ( sweepsLeft == sweeps )
                radius *= Mathf.Lerp( 0.35f, 1f, Mathf.Clamp01( t / 0.25f ) );
            if ( sweepsLeft == 1 )
                radius *= Mathf.Lerp( 1f, 0.35f, Mathf.Clamp01( ( t - 0.75f ) / 0.25f ) );

            float rad = yaw * Mathf.Deg2Rad;
            var outward = new Vector3( Mathf.Sin( rad ), 0f, Mathf.Cos( rad ) );
            // Across is the horizontal tangent of the circle in the direction of travel, flipped
            // with each sweep, and is handed to the hit as the push direction with outward as the
            // second axis.
            var across = new Vector3( outward.z, 0f, -outward.x ) * sweepDir;
            // The weight rides a little below the owner's origin so it reads as a low sweep.
            var pos = owner.position + Vector3.down * 0.25f + outward * radius;
            weight.position = pos;
            weight.Rotate( 0f, 700f * sweepDir * dt, 400f * dt, Space.Self );
            DrawCord( hand.position, pos, 0.03f );
            Dress( pos, dt );

            EnemyRegistry.Query( pos, hitRadius, buffer, true );
            hitFx = 0;
            foreach ( var e in buffer )
            {
                if ( !e.IsAlive || !hitOut.Add( e ) ) continue;
                weapon.OnSwingHit( e, across, outward );
                if ( hitFx++ < 3 ) Impact( pos, e );
            }
        }

        // A thrown weight turns at full reach and comes back to the hand; a burning
        // or shocking weapon bursts where it turns.
        void Turn( Vector3 pos )
        {
            returning = true;
            weapon.Turned( hand, pos );
            TurnLiveHoly( pos );
            if ( fire.Level > 0 )
            {
                RopeFire.Burst( pos, fire.Level, 0.6f );
                if ( fire.Level >= 5 || look.Shock )
                    RopeFire.Ring( pos, fire.Level, hitRadius * ( 1.4f + 0.12f * level ) );
                return;
            }
            if ( !look.Shock ) return;
            Fx.Ring( pos, look.Glow, hitRadius * ( 1.4f + 0.12f * level ), 24 + 2 * level, 0.3f );
            Fx.Burst( FxKind.Spark, pos, look.Glow, 4 + level, 5f, 0.12f, 0.3f, 0.05f );
        }

        void Impact( Vector3 pos, Enemy e )
        {
            // The impact sparks ride the point of contact, leaning toward the enemy,
            // in the weapon's own colours.
            var atImpact = Vector3.Lerp( pos, e.Position, 0.4f );
            Fx.Burst( FxKind.Spark, atImpact, look.Glow, 2 + level, 3f + 0.4f * level, 0.08f + 0.012f * level, 0.22f, 0.05f );
            if ( level >= 8 )
                Fx.Burst( FxKind.Debris, atImpact, look.Tail, 3, 3f, 0.07f, 0.5f, 0.02f );
            if ( fire.Level > 0 ) RopeFire.Burst( atImpact, fire.Level, kind == Kind.Swing ? 1.2f : 0.8f );
            ImpactLiveHoly( atImpact );
        }

        void DrawCord( Vector3 a, Vector3 b, float sag )
        {
            RopeVisual.SetSag( line, a, b, sag );
            var axis = b - a;
            // When the two ends nearly coincide a fixed forward axis stands in, so the cross
            // product never normalises a zero vector.
            var side = Vector3.Cross( axis.sqrMagnitude > 0.001f ? axis.normalized : Vector3.forward, Vector3.up ).normalized;
            var up = Vector3.Cross( side, axis.normalized );
            bool crackle = ( Time.frameCount & 1 ) == 0;   // every other frame — still reads as a flare, half the work
            // Sixteen points are assumed to match the point count the sag routine gives the cord
            // line.
            for ( int i = 0; i < 16; ++i )
            {
                // tilt is zero at both ends and one in the middle, so crackle and strand spirals
                // never move the attachment points.
                float t = i / 15f, tilt = Mathf.Sin( t * Mathf.PI );
                var p = line.GetPosition( i );
                if ( look.Crackle > 0f && crackle ) p += Random.insideUnitSphere * look.Crackle * tilt;
                if ( look.Crackle > 0f && crackle ) line.SetPosition( i, p );

                for ( int s = 0; s < look.Strands && s < strands.Length; ++s )
                {
                    // Whirl sets five turns of spiral along the cord; the second strand is half a
                    // turn out of phase with the first.
                    float a2 = t * Whirl * Mathf.PI * 2f + Time.time * 14f + s * Mathf.PI;
                    var offset = ( side * Mathf.Cos( a2 ) + up * Mathf.Sin( a2 ) ) * look.RopeWidth * ( 1f + 0.25f * s ) * tilt;
                    strands[ s ].SetPosition( i, p + offset );
                }
            }
        }

        void Dress( Vector3 pos, float dt )
        {
            // The halo pulses behind the weight, facing the camera.
            if ( look.Halo > 0f )
            {
                var cam = Camera.main;
                float pulse = 1f + 0.15f * Mathf.Sin( Time.time * 18f );
                halo.localScale = Vector3.one * ( 3.2f * weightSize * look.Scale * pulse );
                var behind = cam != null ? cam.transform.forward * weightSize * 0.6f : Vector3.zero;
                halo.SetPositionAndRotation( pos + behind, cam != null ? cam.transform.rotation : Quaternion.identity );
            }

            // The glowing core flickers out of step with the halo.
            if ( look.Core > 0f )
                core.localScale = Vector3.one * ( ( 0.5f + 0.9f * look.Core )
                                                * ( 1f + 0.12f * Mathf.Sin( Time.time * 22f ) ) );

            if ( look.Sparks <= 0f ) return;
            // Sparks accumulate as a fractional debt, so 30 sparks a second at 60 frames a second
            // gives one spark every other frame.
            sparkDebt += look.Sparks * dt;
            while ( sparkDebt >= 1f )
            {
                sparkDebt -= 1f;
                var at = pos + Random.onUnitSphere * weightSize * look.Scale * 0.6f;
                if ( level >= 8 && Random.value < 0.35f )
                    Fx.Burst( FxKind.Debris, at, look.Tail, 1, 2f, 0.05f, 0.5f, 0.02f ); // old iron flying off it
                else
                    Fx.Burst( FxKind.Spark, at, look.Glow, 1, 1.2f, 0.12f, 0.35f, 0.02f );
            }
        }
    }
}
