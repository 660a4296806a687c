/*
 * Maps each EnemyModel value to one lazily built MonsterSpecies, which is created on first request
 * and reused afterwards. Get indexes a cache array by the enum's integer value, and on a miss
 * calls Create and then Init with the enum's name. ResetStatics empties the cache when Unity runs
 * SubsystemRegistration callbacks, which happens at the start of play, so species from an earlier
 * play session are not reused.
 */
using System;
using UnityEngine;

namespace BrateNo
{
    public static class EnemyModels
    {
        /// <summary>
        /// The array length is the number of enum values, so indexing by (int)kind only lines up
        /// while the values run from zero with no gaps.
        /// </summary>
        static readonly MonsterSpecies[] cache = new MonsterSpecies[Enum.GetValues ( typeof ( EnemyModel ) ).Length];
        [RuntimeInitializeOnLoadMethod ( RuntimeInitializeLoadType.SubsystemRegistration )] static void ResetStatics() { Array.Clear ( cache, 0, cache.Length ); }

        public static MonsterSpecies Get ( EnemyModel kind )
        {
            int i = (int) kind;
            // Whatever Init returns is what gets cached and returned, and for the first call and
            // every later call alike.
            if ( cache[i] == null ) cache[i] = Create ( kind ).Init ( kind.ToString() );
            return cache[i];
        }

        // A switch instead of a dictionary, so adding a species is exactly two edits: the enum, and one line here.
        static MonsterSpecies Create ( EnemyModel kind )
        {
            switch ( kind )
            {
                case EnemyModel.Smiler: return new Smiler();
                case EnemyModel.Crawler: return new Crawler();
                case EnemyModel.Wailer: return new Wailer();
                case EnemyModel.Skinwalker: return new Skinwalker();
                case EnemyModel.Bloomjaw: return new Bloomjaw();
                case EnemyModel.Stalker: return new Stalker();
                case EnemyModel.Mother: return new Mother();
                case EnemyModel.GraveRat: return new GraveRat();
                case EnemyModel.GallowsHound: return new GallowsHound();
                case EnemyModel.Falseborn: return new Falseborn();
                case EnemyModel.Cagebearer: return new Cagebearer();
                case EnemyModel.Hollowback: return new Hollowback();
                case EnemyModel.Chainbound: return new Chainbound();
                case EnemyModel.AshDeacon: return new AshDeacon();
                case EnemyModel.BelfryFiend: return new BelfryFiend();
                case EnemyModel.MothersHand: return new MothersHand();
                case EnemyModel.StarvedSeraph: return new StarvedSeraph();
                case EnemyModel.HollowSaint: return new HollowSaint();
                case EnemyModel.OrbitingEyes: return new OrbitingEyes();
                case EnemyModel.ChoirWailer: return new ChoirWailer();
                case EnemyModel.AntleredPursuer: return new AntleredPursuer();
                case EnemyModel.SplitBloomjaw: return new SplitBloomjaw();
                case EnemyModel.VeiledStalker: return new VeiledStalker();
                case EnemyModel.TowerArcher: return new TowerArcher();
                case EnemyModel.RatKing: return new RatKing();
                case EnemyModel.Gatehound: return new Gatehound();
                case EnemyModel.Gaoler: return new Gaoler();
                case EnemyModel.Procession: return new Procession();
                case EnemyModel.UnbornSky: return new UnbornSky();
                case EnemyModel.Bat: return new Bat();
                case EnemyModel.Housefly: return new Housefly();
                // A value without a case throws here; because nothing is stored, every later Get
                // for that value throws again.
                default: throw new ArgumentOutOfRangeException ( "kind", kind, "No monster species for this model." );
            }
        }
    }
}
