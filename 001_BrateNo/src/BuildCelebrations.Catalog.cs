using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrateNo
{
    // The "hype" data, one spec per build: a celebration dance and the pyro choreography that goes with it.
    public static partial class BuildCelebrations
    {
        // Build id -> celebration spec.
        private static Dictionary<string, Spec> Catalog() => new()
        {
            ["shared.cyberpunk"] = new Spec
            {
                Routine = Routine.Ascend, Height = 2.2f, Turns = 1f, Arms = ArmMoves.XBurst, Word = "BZZT-KRAK!", Points = 6, Step = 2, Runes = 12,
                Boom = new[] { SfxId.Zap, SfxId.FireballBoom },
                Layers = () => new CelebrationLayer[]
                {
                    new Hoops { Count = 4, Radius = 1.25f, Speed = 0.8f, Tints = C(Cyan, Neon) },
                    new Bolts { PerBeat = 0, AtClimax = 8, Crackle = 7f, Tint = Cyan },
                    // neon sparks from both hands
                    new Fountain { At = Anchor.Hands, From = 0.5f, Rate = 30f, Velocity = new Vector3(0, 1.5f, 0), Spread = 2f, Size = 0.12f, Life = 0.5f, Tints = C(Neon, Cyan) },
                    new Blast { Count = 100, Tints = C(Cyan, Neon, Fire) },
                },
            },
            ["shared.holysmith"] = new Spec
            {
                Routine = Routine.Hammer, Height = 1.9f, Arms = ArmMoves.Hammer, Word = "KA-CHANG!", Points = 8, Step = 3, Rays = 16,
                Boom = new[] { SfxId.Clang, SfxId.Thud, SfxId.StingHoly },
                Layers = () => new CelebrationLayer[]
                {
                    new Fountain { At = Anchor.HandR, From = 0.6f, Rate = 26f, Velocity = new Vector3(0, 2f, 0), Spread = 1.2f, Size = 0.12f, Life = 0.5f, Tints = C(Ember, Fire) },
                    new Spires { Shape = Piece.Spike, Count = 10, Radius = 3f, Size = 1.1f, From = ClimaxAt, Stagger = 0.025f, Tints = C(Gold, SteelGrey) },
                    new Column { OnlyOnClimax = true, Width = 1.3f, Surge = 3f, Tint = Holy },
                    new Blast { Count = 120, Speed = 13f, Up = 1.1f, Tints = C(Gold, Ember, White) },
                },
            },
            ["shared.thundersaint"] = new Spec
            {
                Routine = Routine.Ascend, Height = 3.4f, Turns = 1f, Arms = ArmMoves.Exalt, Word = "KRA-KA-BOOM!", Points = 8, Step = 3, Runes = 10,
                Boom = new[] { SfxId.Zap, SfxId.FireballBoom, SfxId.StingHoly },
                Layers = () => new CelebrationLayer[]
                {
                    new Halo { Tint = Holy },
                    new Vortex { Base = 7.5f, Radius = 4.2f, Height = 2.4f, Spin = 110f, From = 0.3f, End = VortexEnd.Hold, Embers = 0f, Tint = Storm, Tint2 = Shock },
                    new Column { From = 0.5f, Width = 0.9f, Surge = 4.5f, Tint = Shock },
                    new Bolts { PerBeat = 0, Crackle = 3f, AtClimax = 10, Radius = 5.5f, OnHero = true, Tint = Shock },
                    // holy sparks ringing the feet
                    new Fountain { At = Anchor.Feet, Ring = 1.6f, From = 0.4f, Rate = 26f, Velocity = new Vector3(0, 3, 0), Spread = 0.4f, Size = 0.12f, Life = 1f, Tints = C(Holy, White) },
                    new Blast { Count = 110, Speed = 16f, Tints = C(Shock, Holy, White) },
                },
            },
            ["shared.wildfire"] = new Spec
            {
                Routine = Routine.Whirlwind, Height = 1.3f, Turns = 6f, Arms = ArmMoves.SpinFold, Word = "FWOOOOM!", Points = 7, Step = 3,
                Boom = new[] { SfxId.FireballBoom, SfxId.Zap },
                Layers = () => new CelebrationLayer[]
                {
                    new Vortex { Radius = 1.6f, Height = 6.5f, Spin = 560f, From = 0.4f, Embers = 60f, End = VortexEnd.Explode, Tint = Fire, Tint2 = Ember },
                    new Bolts { PerBeat = 0, Crackle = 4f, AtClimax = 6, Radius = 4f, Tint = Shock },
                    new Fountain { At = Anchor.Feet, Ring = 1.2f, Swirl = 6f, From = 0.5f, Rate = 45f, Velocity = new Vector3(0, 5, 0), Spread = 0.5f, Size = 0.16f, Life = 0.8f, Tints = C(Fire, Holy) },
                    new Blast { Count = 130, Speed = 17f, Tints = C(Fire, Ember, Holy) },
                },
            },
            ["shared.bloodmoon"] = new Spec
            {
                Routine = Routine.Ascend, Height = 2.8f, Turns = 0f, Arms = ArmMoves.Rapture, Word = "SHHHNK!", Points = 5, Step = 2, Rays = 0,
                Boom = new[] { SfxId.Slice, SfxId.Clang },
                Layers = () => new CelebrationLayer[]
                {
                    new Disc { At = DiscAt.Behind, Size = Length, Crisp = true, Burst = false, Pulse = 0.02f, Tint = Blood },
                    new Swarm { Shape = Piece.Blade, Count = 12, Radius = 1.8f, Height = 1f, Speed = 140f, Size = 0.5f, Rise = 1.8f, Trail = 3f, Tints = C(SteelGrey, Blood) },
                    // crimson embers around the feet
                    new Fountain { At = Anchor.Feet, Ring = 2f, From = 0.4f, Rate = 18f, Velocity = new Vector3(0, 1.5f, 0), Spread = 0.3f, Size = 0.14f, Life = 1.2f, Tints = C(Blood) },
                    new Blast { Count = 90, Tints = C(Blood, Red, SteelGrey) },
                },
            },

            // Rope Boy
            ["ropeboy.arcwelder"] = new Spec
            {
                Routine = Routine.Stand, Height = 0.5f, Pose = BodyPose.Twirl, PoseFor = 1.9f, Late = ArmMoves.LassoToss, LateAt = 2.4f,
                Word = "ZZZAP!", Points = 6, Step = 2, Boom = new[] { SfxId.Zap, SfxId.Chain },
                Layers = () => new CelebrationLayer[]
                {
                    new Fountain { At = Anchor.HandR, From = 0.4f, Rate = 60f, Velocity = new Vector3(0, 3, 0), Spread = 4f, Size = 0.09f, Life = 0.6f, Tints = C(White, Shock) },
                    new Bolts { PerBeat = 0, Crackle = 6f, AtClimax = 6, Radius = 4f, Tint = Shock },
                    new Swarm { Shape = Piece.Orb, Count = 6, Radius = 2.2f, Height = 0.9f, Speed = 220f, Size = 0.25f, End = SwarmEnd.Burst, Trail = 3f, Tints = C(Shock, White) },
                    new Blast { Count = 80, Tints = C(Shock, White) },
                },
            },
            ["ropeboy.hellraiser"] = new Spec
            {
                Routine = Routine.Rocket, Height = 4f, Turns = 2f, Arms = ArmMoves.Superhero, Word = "KA-BLAM!", Points = 5, Step = 2,
                Boom = new[] { SfxId.FireballBoom, SfxId.Thud },
                Layers = () => new CelebrationLayer[]
                {
                    new Fountain { At = Anchor.Below, From = 0.45f, Rate = 60f, Velocity = new Vector3(0, -3, 0), Spread = 1.5f, Size = 0.2f, Life = 0.6f, Tints = C(Fire, Ember) },
                    new Spires { Shape = Piece.Flame, Count = 8, Radius = 3.4f, Size = 0.9f, From = ClimaxAt, Stagger = 0.03f, Tints = C(Fire, Flame) },
                    new Blast { Count = 120, Up = 0.4f, Tints = C(Fire, Ember, Flame) },
                },
            },
            ["ropeboy.spidercourt"] = new Spec
            {
                Routine = Routine.Ascend, Height = 2.6f, Turns = 0f, Arms = ArmMoves.Rapture, Word = "THWIPP!", Points = 8, Step = 3, Runes = 0,
                Boom = new[] { SfxId.Slice, SfxId.Clang },
                Layers = () => new CelebrationLayer[]
                {
                    new Strands { Count = 8, Rungs = 3, Radius = 5f, Tint = SteelGrey },
                    new Swarm { Shape = Piece.Blade, Count = 8, Radius = 2.2f, Height = 1f, Speed = 100f, Size = 0.45f, Rise = 1.5f, Tints = C(SteelRed, SteelGrey) },
                    new Blast { Count = 70, Tints = C(SteelGrey, SteelRed) },
                },
            },

            // Drunk Unc
            ["drunkunc.divebar"] = new Spec
            {
                Routine = Routine.Swagger, Pose = BodyPose.Chug, PoseAt = 0.35f, PoseFor = 1.75f, Late = ArmMoves.Breath, LateAt = 2.3f,
                Word = "FWOOSH!", Points = 5, Step = 2, Boom = new[] { SfxId.FireballBoom },
                Sounds = new[] { (0.5f, SfxId.Gulp, 0.8f, 1f), (1.1f, SfxId.Gulp, 0.8f, 0.95f), (2.15f, SfxId.Burp, 0.9f, 0.9f) },
                Layers = () => new CelebrationLayer[]
                {
                    // the big open-mouthed breath, sustained until the burp
                    new Fountain { At = Anchor.Mouth, From = ClimaxAt, To = 3.6f, Rate = 140f, Velocity = new Vector3(0, 0.6f, 13f), Spread = 2.2f, Size = 0.32f, Life = 0.7f, Tints = C(Fire, Ember, Flame) },
                    // ...that thickens into an after-roll of smoke afterwards
                    new Fountain { Kind = FxKind.Puff, At = Anchor.Mouth, From = ClimaxAt, To = 3.7f, Rate = 30f, Velocity = new Vector3(0, 1f, 8f), Spread = 1f, Size = 0.7f, Life = 1f, Tints = C(Smoke) },
                    new Spires { Shape = Piece.Flame, Count = 6, Radius = 2.6f, Size = 0.6f, From = 2.6f, Stagger = 0.05f, Tints = C(Fire, Ember) },
                    // droplets dribbling off the glass
                    new Fountain { At = Anchor.HandR, From = 0.4f, To = 2.2f, Rate = 14f, Velocity = new Vector3(0, 2, 0), Spread = 0.6f, Size = 0.1f, Life = 0.6f, Tints = C(Amber) },
                },
            },
            ["drunkunc.luckyseven"] = new Spec
            {
                Routine = Routine.Roulette, Height = 0.5f, Turns = 5f, Arms = ArmMoves.SpinFold, Word = "JACKPOT!", Points = 7, Step = 3, Runes = 7,
                Boom = new[] { SfxId.Jackpot, SfxId.CoinShower },
                Layers = () => new CelebrationLayer[]
                {
                    new Swarm { Shape = Piece.Card, Count = 7, Radius = 1.6f, Height = 1f, Speed = -200f, Size = 0.36f, End = SwarmEnd.Rise, Tints = C(White, Red) },
                    new Swarm { Shape = Piece.Coin, Count = 10, Rings = 2, Tilt = 25f, Radius = 2.3f, Height = 0.4f, Speed = 150f, Size = 0.3f, Tints = C(Coin) },
                    new Fountain { Kind = FxKind.Debris, At = Anchor.Above, From = ClimaxAt, To = 3.7f, Ring = 2f, Rate = 40f, Velocity = new Vector3(0, -2, 0), Spread = 1.5f, Size = 0.12f, Life = 1.2f, Tints = C(Coin, Gold) },
                    new Blast { Kind = FxKind.Debris, Count = 120, Speed = 10f, Size = 0.12f, Up = 0.8f, Tints = C(Gold, Slime, Red, White) },
                },
            },
            ["drunkunc.lastcalllegion"] = new Spec
            {
                Routine = Routine.Ascend, Height = 1.4f, Turns = 1f, Arms = ArmMoves.Toast, Word = "SMASH!", Points = 7, Step = 2,
                Boom = new[] { SfxId.Shatter, SfxId.Clang },
                Layers = () => new CelebrationLayer[]
                {
                    new Swarm { Shape = Piece.Shard, Count = 14, Rings = 3, Tilt = 30f, Radius = 1.8f, Height = 1f, Speed = 200f, Size = 0.35f, Tumble = true, Trail = 2f, Tints = C(Glass, Slime, Amber) },
                    new Blast { Kind = FxKind.Debris, Count = 80, Speed = 12f, Size = 0.1f, Tints = C(Glass, White) },
                    new Blast { Count = 60, Rings = 1, Tints = C(SteelRed, Glass) },
                },
            },

            // Major
            ["major.fragmarine"] = new Spec
            {
                Routine = Routine.Stomp, Height = 1.2f, Arms = ArmMoves.PowerFlex, Word = "KA-BOOM!", BeatWords = new[] { "STOMP!", "STOMP!" },
                Points = 8, Step = 3, Boom = new[] { SfxId.FireballBoom, SfxId.Thud },
                Layers = () => new CelebrationLayer[]
                {
                    new Rings { Radius = 6f, Tint = SteelRed },
                    new Booms { PerBeat = 3, AtClimax = 8, Radius = 4f, Tints = C(Fire, Ember) },
                    new Swarm { Shape = Piece.Blade, Count = 10, Radius = 1.5f, Height = 0.8f, Speed = 260f, Size = 0.45f, Tints = C(SteelGrey, SteelRed) },
                    new Blast { Count = 90, Tints = C(Fire, SteelGrey) },
                },
            },
            ["major.hotrodsaint"] = new Spec
            {
                Routine = Routine.Ascend, Height = 3.2f, Turns = 1f, Arms = ArmMoves.Exalt, Word = "HOLY VROOM!", Points = 8, Step = 3,
                Boom = new[] { SfxId.StingHoly, SfxId.FireballBoom },
                Layers = () => new CelebrationLayer[]
                {
                    new Fountain { At = Anchor.Below, From = 0.4f, Rate = 70f, Velocity = new Vector3(0, -5, -1), Spread = 1f, Size = 0.22f, Life = 0.5f, Tints = C(Fire, Holy) },
                    new Wings { Fire = true, Span = 2.4f, Tint = Holy, Tint2 = Fire },
                    new Halo { Tint = Holy },
                    new Column { From = 0.6f, Width = 1.2f, Tint = Holy },
                    new Blast { Count = 100, Tints = C(Holy, Fire) },
                },
            },
            ["major.reactorcore"] = new Spec
            {
                Routine = Routine.Powerup, Height = 0.8f, Arms = ArmMoves.PowerFlex, Word = "MELTDOWN!", Points = 6, Step = 2, Runes = 12,
                Boom = new[] { SfxId.Zap, SfxId.FireballBoom },
                // power building in the chest, then the reactor lets go
                Layers = () => new CelebrationLayer[]
                {
                    new Disc { At = DiscAt.Chest, Size = 1.4f, From = 0.4f, Pulse = 0.12f, Tint = Shock },
                    new Bolts { PerBeat = 0, Crackle = 8f, AtClimax = 12, Radius = 7f, Tint = Shock },
                    new Fountain { At = Anchor.Chest, From = 0.5f, Rate = 40f, Velocity = Vector3.zero, Spread = 4f, Size = 0.1f, Life = 0.4f, Tints = C(Shock, White) },
                    new Blast { Count = 130, Speed = 18f, Tints = C(Shock, White, Volt) },
                },
            },

            // Perks
            ["perk:sustain"] = new Spec
            {
                Routine = Routine.Powerup, Height = 0.4f, Arms = ArmMoves.PowerFlex, Word = "HSSSSSS!", Points = 6, Step = 1, Rays = 18,
                Boom = new[] { SfxId.Overheat, SfxId.Clang }, Sounds = new[] { (0.8f, SfxId.Overheat, 0.5f, 1.2f), (1.6f, SfxId.Overheat, 0.6f, 1.1f) },
                // steam venting off the chest
                Layers = () => new CelebrationLayer[]
                {
                    new Fountain { Kind = FxKind.Puff, At = Anchor.Chest, From = 0.4f, To = 4f, Rate = 45f, Velocity = new Vector3(0, 3f, -2f), Spread = 1.5f, Size = 0.6f, Life = 1f, Tints = C(Steam, Glass) },
                    new Hoops { Count = 3, Radius = 1.2f, Speed = -0.5f, Tints = C(Glass, Cyan) },
                    new Blast { Kind = FxKind.Puff, Count = 50, Speed = 8f, Size = 0.8f, Life = 1.2f, Tints = C(Steam, Glass) },
                },
            },
            ["perk:furnace"] = new Spec
            {
                Routine = Routine.Powerup, Height = 0.9f, Arms = ArmMoves.XBurst, Word = "WHUMPH!", Points = 7, Step = 2,
                Boom = new[] { SfxId.FireballBoom, SfxId.Overheat },
                Layers = () => new CelebrationLayer[]
                {
                    new Vortex { Radius = 1.3f, Height = 3.6f, Spin = 300f, From = 0.5f, Embers = 40f, End = VortexEnd.Explode, Tint = Fire, Tint2 = Ember },
                    new Disc { At = DiscAt.Chest, Size = 1.1f, From = 0.6f, Pulse = 0.1f, Tint = Flame },
                    new Fountain { At = Anchor.Chest, From = 0.5f, Rate = 50f, Velocity = new Vector3(0, 4f, 0), Spread = 1.5f, Size = 0.14f, Life = 0.7f, Tints = C(Ember, Fire) },
                    new Blast { Count = 120, Tints = C(Fire, Ember, Flame) },
                },
            },

            // Trash Wizard
            ["trashwizard.dumpstergolem"] = new Spec
            {
                Routine = Routine.Stomp, Height = 0.9f, Arms = ArmMoves.PowerFlex, Word = "CRASH!", BeatWords = new[] { "CLANK!", "CLANK!" },
                Points = 6, Step = 2, Boom = new[] { SfxId.Clang, SfxId.Thud, SfxId.Shatter },
                Layers = () => new CelebrationLayer[]
                {
                    new Swarm { Shape = Piece.Cube, Count = 16, Rings = 3, Tilt = 35f, Radius = 2.2f, Height = 1.2f, Speed = 140f, Size = 0.35f, Tumble = true, End = SwarmEnd.Converge, Tints = C(Junk1, Junk2, Junk3) },
                    new Rings { Radius = 6f, Tint = Junk1 },
                    new Blast { Kind = FxKind.Debris, Count = 90, Speed = 12f, Size = 0.2f, Up = 0.5f, Tints = C(Junk1, Junk2, Junk3) },
                },
            },
            ["trashwizard.pyreofpests"] = new Spec
            {
                Routine = Routine.Ascend, Height = 2.4f, Turns = 1f, Arms = ArmMoves.Meditate, Word = "FWOOMP!", Points = 5, Step = 2,
                Boom = new[] { SfxId.FireballBoom, SfxId.Buzz },
                Layers = () => new CelebrationLayer[]
                {
                    new Fountain { Kind = FxKind.Puff, At = Anchor.Feet, Ring = 0.8f, From = 0.3f, To = 2.8f, Rate = 40f, Velocity = new Vector3(0, 4f, 0), Spread = 0.8f, Size = 0.9f, Life = 1.4f, Tints = C(Smoke, new Color(0.35f, 0.3f, 0.25f, 0.8f)) },
                    new Spires { Shape = Piece.Flame, Count = 7, Radius = 1.8f, Size = 0.7f, From = 0.5f, Stagger = 0.12f, Tints = C(Fire, Ember) },
                    new Swarm { Shape = Piece.Bee, Count = 14, Radius = 1.4f, Height = 1.2f, Spread = 0.5f, Speed = 300f, Size = 0.12f, Wobble = 0.4f, End = SwarmEnd.Burst, Tints = C(Beetle) },
                    new Blast { Count = 100, Tints = C(Fire, Ember) },
                },
            },
            ["trashwizard.poltergeist"] = new Spec
            {
                Routine = Routine.Conductor, Height = 1.6f, Arms = ArmMoves.Conductor, Word = "WHAM-BAM!", Points = 7, Step = 3,
                Boom = new[] { SfxId.Clang, SfxId.Thwack }, BeatSound = SfxId.Thwack,
                Layers = () => new CelebrationLayer[]
                {
                    new Swarm { Shape = Piece.Cube, Count = 18, Rings = 4, Tilt = 50f, Radius = 2.4f, Height = 1.4f, Speed = 220f, Size = 0.3f, Tumble = true, Trail = 1f, Tints = C(Junk1, Junk2, Junk3, SteelGrey) },
                    new Fountain { Kind = FxKind.Puff, At = Anchor.Feet, Ring = 1.6f, From = 0.4f, Rate = 15f, Velocity = new Vector3(0, 2f, 0), Spread = 0.4f, Size = 0.6f, Life = 1.2f, Tints = C(Ghost) },
                    new Blast { Kind = FxKind.Debris, Count = 70, Speed = 12f, Size = 0.16f, Tints = C(Junk1, Junk2, SteelGrey) },
                },
            },

            // Lunch Lady
            ["lunchlady.kitchenfire"] = new Spec
            {
                Routine = Routine.Stand, Height = 0.6f, Arms = ArmMoves.Stir, Word = "SIZZLE!", Points = 5, Step = 2,
                Boom = new[] { SfxId.FireballBoom, SfxId.Splat },
                Layers = () => new CelebrationLayer[]
                {
                    // a ring of flames around her
                    new Spires { Shape = Piece.Flame, Count = 9, Radius = 2.2f, Size = 0.8f, From = 0.4f, Stagger = 0.15f, Tints = C(Fire, Ember, Flame) },
                    new Fountain { At = Anchor.HandR, From = 0.4f, Rate = 30f, Velocity = new Vector3(0, 3f, 0), Spread = 1f, Size = 0.12f, Life = 0.6f, Tints = C(Ember) },
                    new Column { OnlyOnClimax = true, Width = 2f, Surge = ClimaxAt, Tint = Fire },
                    new Blast { Count = 110, Tints = C(Fire, Ember, Flame) },
                },
            },
            ["lunchlady.holycommunion"] = new Spec
            {
                Routine = Routine.Ascend, Height = 2f, Turns = 1f, Arms = ArmMoves.Meditate, Word = "AMEN!", Points = 8, Step = 3,
                Boom = new[] { SfxId.StingHoly, SfxId.Ding },
                Layers = () => new CelebrationLayer[]
                {
                    new Halo { Tint = Holy },
                    new Swarm { Shape = Piece.Orb, Count = 8, Radius = 1.4f, Height = 0.9f, Speed = 120f, Rise = 1.4f, Size = 0.35f, End = SwarmEnd.Burst, Tints = C(Gold, Meat) },
                    new Column { From = 0.6f, Width = 1.2f, Tint = Holy },
                    // a blessing ring at the feet
                    new Fountain { At = Anchor.Feet, Ring = 1.4f, From = 0.5f, Rate = 22f, Velocity = new Vector3(0, ClimaxAt, 0), Spread = 0.3f, Size = 0.12f, Life = 1f, Tints = C(Holy) },
                    new Blast { Tints = C(Holy, Gold) },
                },
            },
            ["lunchlady.banquet"] = new Spec
            {
                Routine = Routine.Whirlwind, Height = 0.8f, Turns = 5f, Arms = ArmMoves.SpinFold, Word = "SHUNK!", Points = 5, Step = 2,
                Boom = new[] { SfxId.Slice, SfxId.Splat },
                Layers = () => new CelebrationLayer[]
                {
                    new Swarm { Shape = Piece.Rod, Count = 10, Rings = 2, Tilt = 20f, Radius = 1.9f, Height = 0.9f, Speed = 260f, Size = 0.7f, Tints = C(SteelGrey) },
                    new Swarm { Shape = Piece.Orb, Count = 8, Radius = 1.2f, Height = 1.4f, Speed = -180f, Size = 0.3f, End = SwarmEnd.Burst, Tints = C(Meat) },
                    new Blast { Count = 90, Tints = C(SteelRed, Meat, SteelGrey) },
                },
            },

            // Janitor
            ["janitor.holyjanitor"] = new Spec
            {
                Routine = Routine.Roulette, Height = 0.5f, Turns = 2f, Arms = ArmMoves.Stir, Word = "SPOTLESS!", Points = 8, Step = 3, Runes = 16, SigilRadius = 4f,
                Boom = new[] { SfxId.StingHoly, SfxId.Splash },
                Layers = () => new CelebrationLayer[]
                {
                    new Fountain { At = Anchor.Feet, Ring = 1.5f, Swirl = 4f, From = 0.4f, Rate = 50f, Velocity = new Vector3(0, 2, 0), Spread = 0.6f, Size = 0.14f, Life = 0.7f, Tints = C(Water, Holy) },
                    new Column { From = 0.8f, Width = 1.3f, Tint = Holy },
                    new Halo { Tint = Holy, From = 1f },
                    new Blast { Tints = C(Holy, Water) },
                },
            },
            ["janitor.strikelane"] = new Spec
            {
                // winds up and bowls
                Routine = Routine.Bowl, Arms = ArmMoves.Bowl, Word = "STRIIIKE!", Points = 5, Step = 2, CamFrom = -60f, CamTo = 20f,
                Boom = new[] { SfxId.Clang, SfxId.Thwack },
                Layers = () => new CelebrationLayer[]
                {
                    new Spires { Shape = Piece.Pin, Count = 10, Radius = 3f, Size = 0.9f, From = 0.5f, Stagger = 0.06f, End = SpireEnd.Fling, Tints = C(White, Red) },
                    new Swarm { Shape = Piece.Blade, Count = 6, Radius = 1.2f, Height = 0.3f, Speed = 400f, Size = 0.4f, Tints = C(SteelGrey) },
                    new Fountain { At = Anchor.Feet, Ring = 1f, From = 0.5f, Rate = 20f, Velocity = new Vector3(0, 1f, 0), Spread = 0.4f, Size = 0.12f, Life = 0.5f, Tints = C(Water) },
                    new Blast { Count = 80, Tints = C(SteelGrey, White) },
                },
            },
            ["janitor.wetdream"] = new Spec
            {
                Routine = Routine.Backflip, Height = 2.2f, Turns = 1f, Arms = ArmMoves.Superhero, Word = "SPLAT-ZZT!", Points = 6, Step = 2,
                Boom = new[] { SfxId.Splash, SfxId.Zap },
                Layers = () => new CelebrationLayer[]
                {
                    new Swarm { Shape = Piece.Orb, Count = 6, Radius = 1.8f, Height = 1f, Speed = 200f, Size = 0.4f, End = SwarmEnd.Burst, Trail = 4f, Tints = C(Shock, Water) },
                    new Bolts { PerBeat = 0, Crackle = 5f, AtClimax = 6, Radius = 3.5f, Tint = Shock },
                    new Fountain { At = Anchor.Feet, From = ClimaxAt, To = 2.8f, Rate = 220f, Velocity = new Vector3(0, 6f, 0), Spread = 4f, Size = 0.16f, Life = 0.7f, Tints = C(Water, White) },
                    new Blast { Tints = C(Water, Shock) },
                },
            },
            // Perk: bowler -- pins sent flying.
            ["perk:bowler"] = new Spec
            {
                Routine = Routine.Stand, Height = 0.8f, Tumbles = new[] { 0.5f, 1.1f, 1.7f }, Cartwheels = false,
                Late = ArmMoves.Cheer, LateAt = 2.1f, Word = "KER-RASH!", Points = 5, Step = 2,
                Boom = new[] { SfxId.Clang, SfxId.Thud },
                Layers = () => new CelebrationLayer[]
                {
                    new Spires { Shape = Piece.Pin, Count = 8, Radius = 2.6f, Size = 0.9f, From = 0.4f, Stagger = 0.08f, End = SpireEnd.Fling, Tints = C(White, Red) },
                    new Blast { Kind = FxKind.Debris, Count = 60, Speed = 11f, Size = 0.14f, Up = 0.6f, Tints = C(White, Red) },
                },
            },
            // Perk: circuit -- live wires and arcing bolts.
            ["perk:circuit"] = new Spec
            {
                Routine = Routine.Conductor, Height = 1.2f, Arms = ArmMoves.Conductor, Word = "CLICK-ZZT!", Points = 4, Step = 1, Runes = 16,
                Boom = new[] { SfxId.Zap, SfxId.Click },
                Layers = () => new CelebrationLayer[]
                {
                    new Strands { Count = 6, Rungs = 1, Radius = 4f, Live = true, Tint = Shock },
                    new Bolts { PerBeat = 2, AtClimax = 6, Radius = 4f, Tint = Shock },
                    new Hoops { Count = 3, Radius = 1.2f, Scan = false, Tints = C(Shock, White) },
                    new Blast { Tints = C(Shock, White) },
                },
            },

            // Repo Man
            ["repoman.hellsbailiff"] = new Spec
            {
                Routine = Routine.Stand, Height = 0.5f, Pose = BodyPose.Twirl, PoseFor = 1.9f, Late = ArmMoves.LassoToss, LateAt = 2.4f,
                Word = "PAY UP!", Points = 5, Step = 2, Boom = new[] { SfxId.Chain, SfxId.FireballBoom },
                Layers = () => new CelebrationLayer[]
                {
                    new Swarm { Shape = Piece.Flame, Count = 12, Radius = 2.2f, Height = 1.6f, Speed = 330f, Size = 0.4f, Tilt = 15f, Trail = 3f, Tints = C(Fire, Flame) },
                    new Spires { Shape = Piece.Flame, Count = 6, Radius = 3.6f, Size = 0.9f, From = ClimaxAt, Stagger = 0.04f, Tints = C(Fire, Flame) },
                    new Blast { Count = 100, Tints = C(Fire, Ember) },
                },
            },
            ["repoman.holycollector"] = new Spec
            {
                Routine = Routine.Ascend, Height = 2.2f, Turns = 1f, Arms = ArmMoves.Rapture, Word = "COLLECTED!", Points = 8, Step = 3,
                Boom = new[] { SfxId.StingHoly, SfxId.Ding },
                Layers = () => new CelebrationLayer[]
                {
                    new Swarm { Shape = Piece.Orb, Count = 8, Radius = 1.8f, Height = 0.5f, Speed = 90f, Rise = ClimaxAt, Wobble = 0.4f, Size = 0.35f, End = SwarmEnd.Rise, Tints = C(Ghost) },
                    new Halo { Tint = Holy },
                    new Fountain { Kind = FxKind.Puff, At = Anchor.Feet, Ring = 1.8f, From = 0.4f, Rate = 16f, Velocity = new Vector3(0, ClimaxAt, 0), Spread = 0.3f, Size = 0.6f, Life = 1.2f, Tints = C(Ghost) },
                    new Column { From = 0.7f, Width = 1.1f, Tint = Holy },
                    new Blast { Tints = C(Holy, White) },
                },
            },
            ["repoman.vulturefund"] = new Spec
            {
                Routine = Routine.Ascend, Height = 1.8f, Turns = 2f, Arms = ArmMoves.FistPump, Word = "KA-CHING!", Points = 7, Step = 2,
                Boom = new[] { SfxId.Jackpot, SfxId.CoinShower },
                Layers = () => new CelebrationLayer[]
                {
                    new Swarm { Shape = Piece.Coin, Count = 14, Rings = 2, Tilt = 20f, Radius = 1.9f, Height = 1f, Speed = 180f, Size = 0.35f, Tints = C(Coin) },
                    new Swarm { Shape = Piece.Cube, Count = 4, Radius = 1.2f, Height = 1.8f, Speed = -120f, Size = 0.3f, Tumble = true, Tints = C(Gold) },
                    new Fountain { Kind = FxKind.Debris, At = Anchor.Above, From = ClimaxAt, To = 3.7f, Ring = 2f, Rate = 40f, Velocity = new Vector3(0, -2, 0), Spread = 1.5f, Size = 0.12f, Life = 1.2f, Tints = C(Coin) },
                    new Blast { Kind = FxKind.Debris, Count = 70, Speed = 10f, Size = 0.12f, Up = 0.6f, Tints = C(Coin, Gold) },
                },
            },

            // Insomniac
            ["insomniac.sandman"] = new Spec
            {
                Routine = Routine.Trance, Height = 1.8f, Turns = 1f, Arms = ArmMoves.Meditate, Word = "ZZZ-BOOM!", Points = 7, Step = 3, Rays = 0,
                Boom = new[] { SfxId.StingHoly, SfxId.Pop }, Sounds = new[] { (0.8f, SfxId.Snore, 0.8f, 1f), (1.7f, SfxId.Snore, 0.7f, 0.9f) },
                Layers = () => new CelebrationLayer[]
                {
                    new Disc { At = DiscAt.Behind, Size = 3f, Crisp = true, Burst = false, Pulse = 0.02f, Tint = Moon },
                    new Fountain { At = Anchor.Feet, Ring = 1.6f, Swirl = 3f, From = 0.4f, Rate = 40f, Velocity = new Vector3(0, 1, 0), Spread = 0.3f, Size = 0.08f, Life = 1.2f, Tints = C(Gold, Holy) },
                    new Swarm { Shape = Piece.Orb, Count = 8, Radius = 1.6f, Height = 1.4f, Wobble = 0.5f, Speed = 60f, Size = 0.25f, End = SwarmEnd.Burst, Tints = C(Dream, White) },
                    new Halo { Tint = Holy, From = 2.3f },
                    new Blast { Tints = C(Holy, Dream) },
                },
            },
            ["insomniac.featherinferno"] = new Spec
            {
                Routine = Routine.Whirlwind, Height = 1.4f, Turns = 5f, Arms = ArmMoves.SpinFold, Word = "FWUMP!", Points = 5, Step = 2,
                Boom = new[] { SfxId.FireballBoom, SfxId.Poof },
                Layers = () => new CelebrationLayer[]
                {
                    new Swarm { Shape = Piece.Feather, Count = 20, Rings = 3, Tilt = 25f, Radius = 1.8f, Height = 1f, Spread = 0.8f, Speed = 260f, Size = 0.4f, Tumble = true, Trail = 3f, Tints = C(White, Fire, Ember) },
                    new Vortex { Radius = 1.4f, Height = 3.5f, Spin = 400f, From = 0.6f, Embers = 30f, Tint = Fire, Tint2 = Ember },
                    new Blast { Count = 100, Tints = C(Fire, White) },
                },
            },
            ["insomniac.knives"] = new Spec
            {
                Routine = Routine.Ascend, Height = 1.6f, Turns = 0f, Arms = ArmMoves.Rapture, Word = "SHING-SHING!", Points = 6, Step = 1,
                Boom = new[] { SfxId.Slice, SfxId.Clang },
                Layers = () => new CelebrationLayer[]
                {
                    new Swarm { Shape = Piece.Blade, Count = 12, Radius = 2.4f, Height = 0.25f, Follow = false, Speed = 70f, Size = 0.55f, Rise = 1.2f, Tints = C(SteelGrey) },
                    new Swarm { Shape = Piece.Blade, Count = 8, Radius = 1.6f, Height = 1.5f, Speed = -110f, Size = 0.4f, Tints = C(SteelRed) },
                    new Blast { Count = 80, Tints = C(SteelGrey, SteelRed) },
                },
            },

            // Exterminator
            ["exterminator.quarantine"] = new Spec
            {
                Routine = Routine.Powerup, Height = 0.6f, Arms = ArmMoves.PowerFlex, Word = "CONTAINED!", Points = 6, Step = 2, SigilRadius = 3.4f,
                Boom = new[] { SfxId.StingHoly, SfxId.Spray },
                Layers = () => new CelebrationLayer[]
                {
                    new Hoops { Count = 2, Radius = 3f, Low = 0.3f, High = 1.4f, Speed = 0.4f, Tints = C(Amber, Ink) },
                    new Fountain { Kind = FxKind.Puff, At = Anchor.Feet, Ring = 2.2f, From = 0.4f, Rate = 35f, Velocity = new Vector3(0, 1.5f, 0), Spread = 0.5f, Size = 0.7f, Life = 1.2f, Tints = C(new Color(0.85f, 0.95f, 0.85f, 0.6f)) },
                    new Column { From = 0.6f, Width = 1.2f, Tint = Holy },
                    new Blast { Tints = C(Holy, Amber) },
                },
            },
            ["exterminator.napalm"] = new Spec
            {
                Routine = Routine.Roulette, Height = 0f, Turns = 1f, Arms = ArmMoves.Aim, Word = "NAPALM!", Points = 5, Step = 2,
                Boom = new[] { SfxId.FireballBoom, SfxId.Spray },
                Layers = () => new CelebrationLayer[]
                {
                    new Fountain { At = Anchor.HandR, From = 0.5f, To = 2.4f, Rate = 120f, Velocity = new Vector3(0, 0.8f, 12f), Spread = 1.6f, Size = 0.3f, Life = 0.6f, Tints = C(Fire, Ember, Flame) },
                    new Spires { Shape = Piece.Flame, Count = 10, Radius = 3.2f, Size = 0.8f, From = 0.6f, Stagger = 0.17f, Tints = C(Fire, Flame) },
                    new Blast { Count = 120, Tints = C(Fire, Ember) },
                },
            },
            ["exterminator.colonycollapse"] = new Spec
            {
                Routine = Routine.Powerup, Height = 0.8f, Arms = ArmMoves.XBurst, Word = "CRUNCH!", Points = 6, Step = 2,
                Boom = new[] { SfxId.Skitter, SfxId.Shatter },
                Layers = () => new CelebrationLayer[]
                {
                    new Swarm { Shape = Piece.Bee, Count = 26, Rings = 4, Tilt = 40f, Radius = 1.6f, Height = 1.2f, Spread = 0.6f, Speed = 340f, Size = 0.12f, Wobble = 0.3f, Tints = C(Beetle, SteelGrey) },
                    new Swarm { Shape = Piece.Blade, Count = 6, Radius = 2.1f, Height = 0.8f, Speed = -220f, Size = 0.35f, Tints = C(SteelRed) },
                    new Blast { Kind = FxKind.Debris, Count = 80, Speed = 12f, Size = 0.1f, Tints = C(Beetle, SteelGrey) },
                },
            },

            // The Clown
            ["clown.fireworks"] = new Spec
            {
                Routine = Routine.Stand, Height = 0.7f, Arms = ArmMoves.Showman, Word = "KA-POW!", Points = 5, Step = 2,
                Boom = new[] { SfxId.FireballBoom, SfxId.Pop },
                Layers = () => new CelebrationLayer[]
                {
                    new Fireworks { Count = 6, Finale = 7, Tints = C(Red, Amber, Cyan, Neon, Green) },
                    new Fountain { At = Anchor.Hands, From = 0.4f, To = 1.2f, Rate = 30f, Velocity = new Vector3(0, 2, 0), Spread = 2f, Size = 0.1f, Life = 0.4f, Tints = C(Ember, White) },
                    new Blast { Count = 100, Tints = C(Red, Amber, Cyan, Neon) },
                },
            },
            ["clown.carnival"] = new Spec
            {
                Routine = Routine.Stand, Height = 0.9f, Tumbles = new[] { 0.45f, 1.05f, 1.65f }, Late = ArmMoves.Cheer, LateAt = 2.1f,
                Word = "TA-DAAA!", Points = 8, Step = 3,
                Boom = new[] { SfxId.Honk, SfxId.StingHoly },
                Layers = () => new CelebrationLayer[]
                {
                    new Swarm { Shape = Piece.Orb, Count = 8, Radius = 1.8f, Height = 1.6f, Speed = 60f, Wobble = 0.5f, Size = 0.4f, End = SwarmEnd.Rise, Tints = C(Red, Amber, Cyan, Neon) },
                    new Halo { Tint = Holy, From = 2.2f },
                    new Hoops { Count = 2, Radius = 2.6f, Low = 0.2f, High = 0.6f, Scan = false, Tints = C(Amber, Neon) },
                    new Blast { Kind = FxKind.Debris, Count = 120, Speed = 10f, Size = 0.12f, Up = 0.8f, Tints = C(Red, Amber, Cyan, Neon, Holy) },
                },
            },
            ["clown.popstar"] = new Spec
            {
                Routine = Routine.Whirlwind, Height = 0.6f, Turns = 7f, Arms = ArmMoves.FistPump, Word = "POP!", Points = 5, Step = 2, Runes = 0,
                Boom = new[] { SfxId.Pop, SfxId.Clang },
                Layers = () => new CelebrationLayer[]
                {
                    new Column { From = 0.4f, Width = 0.9f, Tint = Neon },
                    new Swarm { Shape = Piece.Orb, Count = 10, Radius = 1.7f, Height = 1.1f, Speed = 240f, Size = 0.3f, End = SwarmEnd.Burst, Tints = C(Neon, Cyan, Amber) },
                    new Fountain { Kind = FxKind.Debris, At = Anchor.Above, From = 0.6f, To = 3.5f, Ring = 2.2f, Rate = 30f, Velocity = new Vector3(0, -2, 0), Spread = 1f, Size = 0.1f, Life = 1.4f, Tints = C(Neon, Cyan, Amber, White) },
                    new Blast { Count = 90, Tints = C(Neon, Cyan, SteelGrey) },
                },
            },

            // The Fisherman
            ["fisherman.deepone"] = new Spec
            {
                Routine = Routine.Ascend, Height = 2.6f, Turns = 1f, Arms = ArmMoves.Rapture, Word = "SPLOOSH!", Points = 7, Step = 2,
                Boom = new[] { SfxId.Splash, SfxId.StingHoly },
                Layers = () => new CelebrationLayer[]
                {
                    new Vortex { Radius = 1.1f, Height = 4f, Spin = 500f, From = 0.3f, EmberKind = FxKind.Puff, Embers = 40f, End = VortexEnd.Collapse, Tint = Water, Tint2 = Teal },
                    // fins circling at ground level
                    new Swarm { Shape = Piece.Fin, Count = 4, Radius = 3.4f, Height = 0f, Follow = false, Speed = 120f, Size = 0.9f, End = SwarmEnd.Hold, Tints = C(new Color(0.3f, 0.35f, 0.42f)) },
                    new Fountain { Kind = FxKind.Puff, At = Anchor.Feet, Ring = 1f, From = 0.4f, Rate = 30f, Velocity = new Vector3(0, 4f, 0), Spread = 1f, Size = 0.5f, Life = 0.9f, Tints = C(new Color(0.8f, 0.95f, 1f, 0.7f)) },
                    new Blast { Tints = C(Water, Teal, Holy) },
                },
            },
            ["fisherman.smokestack"] = new Spec
            {
                Routine = Routine.Ascend, Height = 3f, Turns = 0f, Arms = ArmMoves.RodHigh, Word = "WHOOSH!", Points = 5, Step = 2,
                Boom = new[] { SfxId.Overheat, SfxId.FireballBoom },
                Layers = () => new CelebrationLayer[]
                {
                    // a tall plume of steam from the feet
                    new Fountain { Kind = FxKind.Puff, At = Anchor.Feet, From = 0.3f, To = 2.9f, Rate = 80f, Velocity = new Vector3(0, 9f, 0), Spread = 1.2f, Size = 0.9f, Life = 1f, Tints = C(Steam) },
                    new Fountain { At = Anchor.Below, From = 0.4f, Rate = 30f, Velocity = new Vector3(0, -2, 0), Spread = 1.5f, Size = 0.14f, Life = 0.6f, Tints = C(Fire, Ember) },
                    new Column { From = 0.4f, Width = 1.6f, Tint = new Color(0.95f, 0.95f, 1f) },
                    new Blast { Kind = FxKind.Puff, Count = 60, Speed = 9f, Size = 0.9f, Life = 1.2f, Tints = C(Steam, Fire) },
                },
            },
            ["fisherman.stormcaller"] = new Spec
            {
                Routine = Routine.Conductor, Height = 1.4f, Arms = ArmMoves.RodHigh, Word = "KRAKOOOM!", Points = 6, Step = 2, Runes = 10,
                Boom = new[] { SfxId.Zap, SfxId.FireballBoom },
                Layers = () => new CelebrationLayer[]
                {
                    new Vortex { Base = 7f, Radius = 5f, Height = 2f, Spin = 90f, From = 0.3f, End = VortexEnd.Hold, Embers = 0f, Tint = Storm, Tint2 = Shock },
                    new Bolts { PerBeat = 2, AtClimax = 10, Radius = 5f, OnHero = true, Tint = Shock },
                    new Strands { Count = 6, Rungs = 1, Radius = 4.4f, Live = true, Tint = Shock },
                    new Blast { Tints = C(Shock, White) },
                },
            },

            // The Crossing Guard
            ["crossingguard.timebomb"] = new Spec
            {
                // A countdown: ticks and red flashes land on "3! 2! 1!"; the burst lands on BOOM.
                Routine = Routine.Powerup, Height = 0.9f, Arms = ArmMoves.PowerFlex, Word = "BOOM!",
                Beats = new[] { 0.9f, 1.5f, 2.05f }, BeatWords = new[] { "3!", "2!", "1!" }, BeatSound = SfxId.ReelTick,
                Points = 5, Step = 2, Boom = new[] { SfxId.FireballBoom, SfxId.Thud },
                Layers = () => new CelebrationLayer[]
                {
                    new Rings { Radius = 5f, Tint = Red },
                    new Flashes { Times = new[] { 0.9f, 1.5f, 2.05f }, At = Anchor.Chest, Screen = 0.22f, Tint = Red },
                    new Disc { At = DiscAt.Chest, Size = 0.8f, From = 0.5f, Pulse = 0.2f, Tint = Red },
                    new Booms { PerBeat = 0, AtClimax = 10, Radius = 5f, Tints = C(Fire, Ember) },
                    new Blast { Count = 140, Speed = 20f, Tints = C(Fire, Ember, Flame) },
                },
            },
            ["crossingguard.rushhoursaint"] = new Spec
            {
                Routine = Routine.Ascend, Height = 1.6f, Turns = 0f, Arms = ArmMoves.SignHigh, Word = "GO!",
                Points = 8, Step = 3,
                Boom = new[] { SfxId.Whistle, SfxId.StingHoly },
                Layers = () => new CelebrationLayer[]
                {
                    new Swarm { Shape = Piece.Orb, Count = 9, Radius = 1.7f, Height = 1.3f, Speed = 120f, Size = 0.3f, End = SwarmEnd.Rise, Tints = C(Red, Amber, Green) },
                    new Halo { Tint = Holy },
                    new Column { From = 0.6f, Width = 1.1f, Tint = Holy },
                    new Blast { Tints = C(Green, Holy) },
                },
            },
            ["crossingguard.signalhack"] = new Spec
            {
                Routine = Routine.Conductor, Height = 0.8f, Arms = ArmMoves.Conductor, Word = "KZZT-KZZT!",
                Points = 6, Step = 1, Runes = 12,
                Boom = new[] { SfxId.Zap, SfxId.Whistle },
                Layers = () => new CelebrationLayer[]
                {
                    new Bolts { PerBeat = 4, AtClimax = 12, Radius = 5f, Tint = Shock },
                    new Hoops { Count = 3, Radius = 1.25f, Scan = false, Tints = C(Red, Amber, Green) },
                    new Strands { Count = 4, Rungs = 0, Radius = 4f, Live = true, Tint = Shock },
                    new Blast { Tints = C(Shock, Green) },
                },
            },

            // --- The Beekeeper ---
            ["beekeeper.honeyedsaint"] = new Spec
            {
                Routine = Routine.Ascend, Height = 2.2f, Turns = 1f, Arms = ArmMoves.Exalt,
                Word = "BZZZ-AMEN!", Points = 6, Step = 1, Runes = 12,
                Boom = new[] { SfxId.Buzz, SfxId.StingHoly },
                Layers = () => new CelebrationLayer[]
                {
                    new Swarm { Shape = Piece.Bee, Count = 18, Rings = 3, Tilt = 30f, Radius = 1.3f, Height = 1.4f, Spread = 0.5f, Speed = 320f, Wobble = 0.3f, Size = 0.16f, End = SwarmEnd.Burst, Tints = C(Honey, Ink) },
                    new Halo { Tint = Honey },
                    new Fountain { At = Anchor.Centre, From = 0.6f, Rate = 12f, Velocity = new Vector3(0, -2, 0), Spread = 0.4f, Size = 0.14f, Life = 0.8f, Tints = C(Honey) },
                    new Column { From = 0.7f, Width = 1.1f, Tint = Honey },
                    new Blast { Tints = C(Honey, Holy) },
                },
            },
            ["beekeeper.burninghive"] = new Spec
            {
                Routine = Routine.Ascend, Height = 3f, Turns = 1f, Arms = ArmMoves.Exalt, Word = "PHOENIX!",
                Points = 6, Step = 2,
                Boom = new[] { SfxId.FireballBoom, SfxId.Buzz },
                Layers = () => new CelebrationLayer[]
                {
                    new Wings { Fire = true, Span = 2.4f, Tint = Fire, Tint2 = Ember },
                    new Swarm { Shape = Piece.Flame, Count = 14, Radius = 1.8f, Height = 1.2f, Speed = 280f, Size = 0.2f, Trail = 4f, Tints = C(Fire, Honey) },
                    new Blast { Count = 120, Tints = C(Fire, Ember, Honey) },
                },
            },
            ["beekeeper.razorwasps"] = new Spec
            {
                Routine = Routine.Whirlwind, Height = 1f, Turns = 5f, Arms = ArmMoves.XBurst, Word = "BZZT-SHINK!",
                Points = 6, Step = 2,
                Boom = new[] { SfxId.Buzz, SfxId.Slice },
                Layers = () => new CelebrationLayer[]
                {
                    new Swarm { Shape = Piece.Bee, Count = 22, Rings = 4, Tilt = 45f, Radius = 1.5f, Height = 1.1f, Speed = 420f, Size = 0.14f, End = SwarmEnd.Converge, Tints = C(Honey, Ink) },
                    new Swarm { Shape = Piece.Blade, Count = 8, Radius = 2f, Height = 0.9f, Speed = 300f, Size = 0.35f, Tints = C(SteelGrey) },
                    new Blast { Count = 90, Tints = C(SteelGrey, Honey) },
                },
            },

            // --- The Photographer ---
            ["photographer.halostudio"] = new Spec
            {
                Routine = Routine.Stand, Height = 0.6f, Arms = ArmMoves.PhotoShoot, Word = "FLASH!",
                Points = 8, Step = 3, Boom = new[] { SfxId.Shutter, SfxId.StingHoly },
                Layers = () => new CelebrationLayer[]
                {
                    new Flashes(),
                    new Swarm { Shape = Piece.Ring, Count = 8, Radius = 2.2f, Height = 1.2f, Speed = 60f, Size = 0.5f, End = SwarmEnd.Burst, Tints = C(Holy) },
                    new Halo { Tint = Holy },
                    new Column { From = 0.8f, Width = 1.1f, Tint = Holy },
                    new Blast { Tints = C(Holy, White) },
                },
            },
            ["photographer.negativeburn"] = new Spec
            {
                Routine = Routine.Stand, Height = 0.6f, Arms = ArmMoves.PhotoShoot, Word = "CLICK-FWOOM!",
                Points = 5, Step = 2,
                Boom = new[] { SfxId.Shutter, SfxId.FireballBoom },
                Layers = () => new CelebrationLayer[]
                {
                    new Flashes { Tint = new Color(1f, 0.6f, 0.3f) },
                    new Spires { Shape = Piece.Flame, Count = 6, Radius = 2.8f, Size = 0.7f, From = 0.9f, Stagger = 0.18f, Tints = C(Fire, Cyan) },
                    new Swarm { Shape = Piece.Frame, Count = 8, Radius = 2f, Height = 1.2f, Speed = 90f, Size = 0.45f, Trail = 3f, Tints = C(Fire, Cyan) },
                    new Blast { Tints = C(Fire, Cyan) },
                },
            },
            ["photographer.contactsheet"] = new Spec
            {
                Routine = Routine.Roulette, Height = 0.4f, Turns = 2f, Arms = ArmMoves.PhotoShoot, Word = "SNAP!",
                Points = 4, Step = 1,
                Boom = new[] { SfxId.Shutter, SfxId.Slice },
                Layers = () => new CelebrationLayer[]
                {
                    new Flashes { Screen = 0.35f },
                    new Swarm { Shape = Piece.Frame, Count = 12, Rings = 2, Radius = 2.2f, Height = 1f, Speed = 150f, Size = 0.45f, Tints = C(White, SteelGrey) },
                    new Swarm { Shape = Piece.Blade, Count = 6, Radius = 1.4f, Height = 1f, Speed = -250f, Size = 0.4f, Tints = C(Ink) },
                    new Blast { Tints = C(SteelGrey, White) },
                },
            },

            // --- The Gravedigger ---
            ["gravedigger.cathedral"] = new Spec
            {
                Routine = Routine.Ascend, Height = 1.4f, Turns = 0f, Arms = ArmMoves.Exalt, Word = "REQUIEM!",
                Points = 8, Step = 3, SigilRadius = 3.4f,
                Boom = new[] { SfxId.StingHoly, SfxId.Ding },
                Layers = () => new CelebrationLayer[]
                {
                    new Spires { Shape = Piece.Bone, Count = 10, Radius = 3.6f, Size = 1.4f, From = 0.4f, Stagger = 0.12f, Tints = C(Bone) },
                    new Column { From = 0.8f, Width = 1.2f, Tint = Holy },
                    new Halo { Tint = Holy },
                    new Fountain { At = Anchor.Feet, Ring = 2f, From = 0.6f, Rate = 20f, Velocity = new Vector3(0, ClimaxAt, 0), Spread = 0.3f, Size = 0.12f, Life = 1f, Tints = C(Holy) },
                    new Blast { Tints = C(Holy, Bone) },
                },
            },
            ["gravedigger.volcano"] = new Spec
            {
                Routine = Routine.Hammer, Height = 1.6f, Arms = ArmMoves.Hammer, Word = "KRAKA-THOOM!",
                Points = 5, Step = 2,
                Boom = new[] { SfxId.FireballBoom, SfxId.Thud, SfxId.Dig },
                Layers = () => new CelebrationLayer[]
                {
                    new Spires { Shape = Piece.Flame, Count = 8, Radius = 2.8f, Size = 1.1f, From = ClimaxAt, Stagger = 0.03f, Tints = C(Lava, Fire) },
                    new Fountain { Kind = FxKind.Debris, At = Anchor.Feet, From = ClimaxAt, To = 3.1f, Rate = 120f, Velocity = new Vector3(0, 12, 0), Spread = 5f, Size = 0.25f, Life = 1.2f, Tints = C(Lava, Fire, new Color(0.25f, 0.1f, 0.05f)) },
                    new Fountain { At = Anchor.Feet, Ring = 1.4f, From = 0.6f, To = ClimaxAt, Rate = 25f, Velocity = new Vector3(0, 1.5f, 0), Spread = 0.5f, Size = 0.12f, Life = 0.6f, Tints = C(Lava) },
                    new Blast { Count = 110, Tints = C(Fire, Lava) },
                },
            },
            ["gravedigger.reapersgear"] = new Spec
            {
                Routine = Routine.Whirlwind, Height = 0.8f, Turns = 5f, Arms = ArmMoves.SpinFold, Word = "BZZZRRRT!",
                Points = 6, Step = 2,
                Boom = new[] { SfxId.Slice, SfxId.Clang },
                Layers = () => new CelebrationLayer[]
                {
                    new Swarm { Shape = Piece.Coin, Count = 6, Rings = 2, Tilt = 60f, Radius = 1.8f, Height = 1f, Speed = 300f, Size = 0.7f, Trail = 4f, Tints = C(SteelGrey) },
                    new Swarm { Shape = Piece.Bone, Count = 8, Radius = 1.3f, Height = 1.3f, Speed = -200f, Size = 0.25f, Tumble = true, Tints = C(Bone) },
                    new Blast { Count = 90, Tints = C(SteelGrey, Bone) },
                },
            },

            // Mascot
            ["mascot.holymascot"] = new Spec
            {
                // Tumbles, then up on his feet with a holy cheer.
                Routine = Routine.Stand, Height = 1f, Tumbles = new[] { 0.45f, 1.05f, 1.65f }, Late = ArmMoves.Cheer, LateAt = 2.1f,
                Word = "GO TEAM!", Points = 8, Step = 3, Boom = new[] { SfxId.StingHoly, SfxId.Whistle },
                Layers = () => new CelebrationLayer[]
                {
                    new Halo { Tint = Holy, From = 2.2f },
                    new Column { From = 0.5f, Width = 1.2f, Tint = Holy },
                    new Fountain { At = Anchor.Feet, Ring = 1.6f, From = 0.4f, Rate = 22f, Velocity = new Vector3(0, ClimaxAt, 0), Spread = 0.3f, Size = 0.12f, Life = 1f, Tints = C(Holy) },
                    new Blast { Kind = FxKind.Debris, Count = 120, Speed = 10f, Size = 0.12f, Up = 0.8f, Tints = C(Gold, White, Holy) },
                },
            },
            ["mascot.pyromascot"] = new Spec
            {
                // A flaming backflip.
                Routine = Routine.Backflip, Height = 2.4f, Turns = 2f, Arms = ArmMoves.Superhero, Word = "HOT DOG!", Points = 5, Step = 2,
                Boom = new[] { SfxId.FireballBoom, SfxId.Squeak },
                Layers = () => new CelebrationLayer[]
                {
                    new Fountain { At = Anchor.Centre, From = 0.6f, To = ClimaxAt, Rate = 70f, Velocity = Vector3.zero, Spread = 1.5f, Size = 0.22f, Life = 0.6f, Tints = C(Fire, Ember) },
                    new Spires { Shape = Piece.Flame, Count = 8, Radius = 2.6f, Size = 0.8f, From = ClimaxAt, Stagger = 0.03f, Tints = C(Fire, Flame) },
                    new Swarm { Shape = Piece.Cube, Count = 8, Radius = 2.2f, Height = 0.1f, Follow = false, Speed = 200f, Size = 0.2f, Trail = 5f, Tints = C(Rat) },
                    new Blast { Count = 110, Tints = C(Fire, Ember) },
                },
            },
            ["mascot.spikedparade"] = new Spec
            {
                // Stomps like a marching band.
                Routine = Routine.Stomp, Height = 0.8f, Arms = ArmMoves.FistPump, Word = "SPIKE!", BeatWords = new[] { "HUP!", "HUP!" },
                Points = 7, Step = 2, Boom = new[] { SfxId.Clang, SfxId.Honk },
                Layers = () => new CelebrationLayer[]
                {
                    new Spires { Shape = Piece.Spike, Count = 12, Radius = 2.6f, Size = 1f, From = 0.5f, Stagger = 0.08f, End = SpireEnd.Fling, Tints = C(SteelGrey) },
                    new Rings { Radius = 5f, Tint = SteelRed },
                    new Fountain { Kind = FxKind.Debris, At = Anchor.Above, From = 0.6f, To = 3.5f, Ring = 2f, Rate = 25f, Velocity = new Vector3(0, -2, 0), Spread = 1f, Size = 0.1f, Life = 1.4f, Tints = C(Red, Amber, White) },
                    new Blast { Count = 90, Tints = C(SteelGrey, SteelRed) },
                },
            },
        };
    }
}
