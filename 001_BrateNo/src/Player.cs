/*
 * Holds the player's position, enemy-contact radius and lazily found sibling components behind one
 * static Instance, which Awake sets and OnDestroy clears.
 */
using UnityEngine;

namespace BrateNo
{
    public class Player : MonoBehaviour
    {
        // Collision radius for enemy contact checks.
        public float HitRadius { get; set; } = 0.55f;

        /// <summary>
        /// Caches filled on first use by the matching properties below, not in Awake.
        /// </summary>
        private PlayerStats stats;
        private PlayerHealth health;
        private PlayerExperience experience;
        private WeaponInventory weapons;
        private PlayerController controller;
        private CharacterKit kit;
        private PlayerHurtFeedback hurt;

        public static Player Instance { get; private set; }

        /// <summary>
        /// Each getter calls GetComponent only while its cache compares null, so a missing
        /// component is searched for again on every call.
        /// </summary>
        public PlayerStats Stats => stats != null ? stats : (stats = GetComponent<PlayerStats>());
        public PlayerHealth Health => health != null ? health : (health = GetComponent<PlayerHealth>());
        public PlayerExperience Experience => experience != null ? experience : (experience = GetComponent<PlayerExperience>());
        public WeaponInventory Weapons => weapons != null ? weapons : (weapons = GetComponent<WeaponInventory>());
        public PlayerController Controller => controller != null ? controller : (controller = GetComponent<PlayerController>());
        public CharacterKit Kit => kit != null ? kit : (kit = GetComponent<CharacterKit>());
        public PlayerHurtFeedback Hurt => hurt != null ? hurt : (hurt = GetComponent<PlayerHurtFeedback>());

        public Vector3 Position => transform.position;

        private void Awake() => Instance = this;

        private void OnDestroy()
        {
            // Clears Instance only if no newer Player has replaced it since.
            if (Instance == this) Instance = null;
        }
    }
}
