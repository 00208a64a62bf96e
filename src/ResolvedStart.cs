/*
 * Gathers everything chosen for a new start: the port or recovery port, destination, berth plan,
 * boat with its body and mooring parts, starter set, region, size and options.
 */
using UnityEngine;
namespace NewBeginnings {
    // The fully resolved starting location, whichever menu flow it came from.
    internal sealed class ResolvedStart {
        public Port Port;
        public RecoveryPort Recovery;
        internal PortChoice Destination;
        internal StartBerthPlan Berth;
        internal bool UseShipyardBerth;
        internal bool ItemsOnBoat;
        public PurchasableBoat Boat;
        public SaveableObject Saveable;
        public Rigidbody Body;
        public BoatMooringRopes Ropes;
        public GPButtonDockMooring FrontMooring;
        public GPButtonDockMooring BackMooring;
        public StarterSet StarterSet;
        // The main menu that launched this start.
        public StartMenu Menu;
        public int Region;
        public BoatSize? Size;
        internal StartingOptionsSettings Options;
        internal NativeBerth.Plan NativeBerth;
        internal Scenario Scenario;
        /// <summary>
        /// Prefers the recovery port's transform, else the destination's dock root; null when
        /// neither exists.
        /// </summary>
        internal Transform ShoreFrame =>
            Recovery != null ? Recovery.transform : Destination?.DockRoot;
        /// <summary>
        /// Taken from the destination, else from the IslandHorizon above the port; null if neither
        /// yields one.
        /// </summary>
        internal IslandHorizon Island =>
            Destination?.Island ?? Port?.GetComponentInParent<IslandHorizon>();
    }

}
