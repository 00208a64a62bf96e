/*
 * Stand-in for the Sail Damage companion plug-in, for running the plug-in outside the host game:
 * the damage model that finds a boat's sails and keeps each sail's wear. Only the members that
 * New Beginnings calls.
 */
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace SailDamage
{
    [BepInPlugin("modder-b.saildamage", "Sail Damage", "1.0.0")]
    public class SailDamagePlugin : BaseUnityPlugin
    {
        private void Awake() { DamageModel.Instance = new DamageModel(); }
    }

    public class DamageModel
    {
        public static DamageModel Instance;
        private readonly Dictionary<Sail, float> wear = new Dictionary<Sail, float>();

        public static Sail[] BoatSails(Transform boat) { return boat.GetComponentsInChildren<Sail>(true); }

        public void SetDamage(Sail sail, float amount) { wear[sail] = Mathf.Clamp01(amount); }

        public float GetDamage(Sail sail) { return wear.TryGetValue(sail, out float amount) ? amount : 0f; }
    }
}
