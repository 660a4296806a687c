/*
 * Builds a hidden cluster of three cross-shaped stars parented under an enemy, and Show turns it
 * on once the owner and a height are given. Each LateUpdate then places the cluster above the
 * owner and animates the orbit, bob, spin and pulse. It switches itself off when the owner is
 * missing, dead or past DazeEnd, so the same object can be shown again later.
 */
using UnityEngine;

namespace BrateNo
{
    /// <summary>Three little orbiting stars over a Dazed enemy.</summary>
    public sealed class DazeStars : MonoBehaviour
    {
        const int Count = 3;
        const float Radius = 0.42f, Speed = 260f, Size = 0.16f;
        static readonly Color Gold = new Color ( 1f, 0.85f, 0.3f ), White = new Color ( 1f, 0.97f, 0.85f );

        Enemy owner;
        float height;
        readonly Transform[] stars = new Transform[Count];

        public static DazeStars Make ( Transform enemy )
        {
            var go = new GameObject ( "Daze Stars" );
            go.transform.SetParent ( enemy, false );
            var s = go.AddComponent<DazeStars>();
            for ( int i = 0; i < Count; i++ )
            {
                var star = new GameObject ( "Star" ).transform;
                star.SetParent ( go.transform, false );
                Color c = i == 0 ? White : Gold;                        // one white star leads the two gold ones
                Prims.Make ( PrimitiveType.Cube, c, star, "A", false, true ).transform.localScale = new Vector3 ( Size, 0.048f, 0.048f );
                Prims.Make ( PrimitiveType.Cube, c, star, "B", false, true ).transform.localScale = new Vector3 ( 0.048f, Size, 0.048f );
                s.stars[i] = star;
            }
            // It starts inactive so LateUpdate does not run before Show has set owner and height.
            go.SetActive ( false );
            return s;
        }

        public void Show ( Enemy enemy, float overHead )
        {
            owner = enemy;
            height = overHead;
            gameObject.SetActive ( true );
        }

        void LateUpdate()
        {
            if ( owner == null || !owner.IsAlive || Time.time >= owner.DazeEnd ) { gameObject.SetActive ( false ); return; }
            transform.position = owner.transform.position + Vector3.up * height;
            // The object is a child of the enemy, so rotation is reset each frame to keep the
            // orbit from turning with the enemy's facing.
            transform.rotation = Quaternion.identity;
            float spin = Time.time * Speed;
            for ( int i = 0; i < Count; i++ )
            {
                // The stars sit 120 degrees apart; at spin 0 their angles are 0, 120 and 240
                // degrees.
                float ang = ( spin + i * 360f / Count ) * Mathf.Deg2Rad;
                var star = stars[i];
                // The depth axis uses 0.8 of Radius, so the path is a flattened ellipse, and each
                // star bobs up to 0.05 with its own phase.
                star.localPosition = new Vector3 ( Mathf.Cos ( ang ) * Radius, Mathf.Sin ( ang * 2f + i ) * 0.05f, Mathf.Sin ( ang ) * Radius * 0.8f );
                star.localRotation = Quaternion.Euler ( 0f, 0f, spin * 1.5f + i * 30f );
                // The uniform scale pulses between 0.6 and 1.1, multiplying the cube sizes set in
                // Make.
                star.localScale = Vector3.one * ( 0.85f + 0.25f * Mathf.Sin ( Time.time * 12f + i * 2f ) );
            }
        }
    }
}
