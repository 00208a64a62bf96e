/*
 * Stand-in for the FurstMate companion plug-in, for running the plug-in outside the host game:
 * the shepherd, the cat keeper and the bird keeper, each of which puts its pet aboard the given
 * boat as an object of its own. Only the members that New Beginnings calls.
 */
using BepInEx;
using UnityEngine;

namespace FurstMate
{
    public enum Command { Follow, Stay }

    [BepInPlugin("com.modder-c.furstmate", "FurstMate", "1.0.0")]
    public class FurstMatePlugin : BaseUnityPlugin
    {
        public static FurstMatePlugin Instance;
        public float Food;
        public int BoughtDay;
        public Command Order;

        private void Awake()
        {
            Instance = this;
            CatKeeper.Instance = new CatKeeper();
            BirdKeeper.Instance = new BirdKeeper();
        }

        public void Spawn(BoatRefs boat, Vector3? position, Command command, Vector3? facing)
        {
            Order = command;
            Pets.Aboard("Aestrin Shepherd", boat, position);
        }
    }

    public class CatKeeper
    {
        public static CatKeeper Instance;
        public float Food;

        public void Spawn(BoatRefs boat, Vector3? position, Vector3? facing) { Pets.Aboard("Tavern Cat", boat, position); }
    }

    public class BirdKeeper
    {
        public static BirdKeeper Instance;
        public bool Tamed;

        public void Tame() { Tamed = true; }

        // Only a tamed bird comes to the boat.
        public void Come(BoatRefs boat, bool land)
        {
            if (Tamed) Pets.Aboard("Wild Booby", boat, land ? (Vector3?)null : Vector3.up * 6f);
        }
    }

    internal static class Pets
    {
        // A pet is a child of the boat, on deck unless a boat-local position is given.
        internal static GameObject Aboard(string name, BoatRefs boat, Vector3? position)
        {
            GameObject pet = new GameObject(name);
            pet.transform.SetParent(boat.transform, false);
            pet.transform.localPosition = position ?? Vector3.up * 1.2f;
            return pet;
        }
    }
}
