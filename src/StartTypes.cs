/*
 * The small types a start is described with: the at-sea scenarios and their places, the chosen
 * port, the boat's size tier, the starting options handed to the companion plug-ins, and the
 * starter set and native berth plan that a ResolvedStart may carry.
 */
using UnityEngine;
namespace NewBeginnings {
    // Where an at-sea start lies relative to the destination island.
    internal enum ScenarioPlace { NearLand, Offshore, OpenOcean }

    internal enum BoatSize { Small, Medium, Large }

    // A named at-sea start; DefaultSailDamage is the percent of sail wear it suggests.
    internal sealed class Scenario {
        internal string Name;
        internal ScenarioPlace Place;
        internal int DefaultSailDamage;

        internal static readonly Scenario[] BuiltIn = [
            new Scenario { Name = "NearLand", Place = ScenarioPlace.NearLand, DefaultSailDamage = 0 },
            new Scenario { Name = "Offshore", Place = ScenarioPlace.Offshore, DefaultSailDamage = 10 },
            new Scenario { Name = "OpenOcean", Place = ScenarioPlace.OpenOcean, DefaultSailDamage = 25 }
        ];
    }

    // The destination port's dock and the island it belongs to.
    internal sealed class PortChoice {
        internal Transform DockRoot;
        internal IslandHorizon Island;
    }

    // Options carried out by companion plug-ins. StartingSeason 0 means none; 1 to 4 index
    // SeasonNames.
    internal sealed class StartingOptionsSettings {
        internal static readonly string[] SeasonNames = ["None", "Winter", "Spring", "Summer", "Autumn"];
        internal int StartingSeason;
        internal int StartingSailDamage;
        internal bool StartWithShepherd;
        internal bool StartWithCat;
        internal bool StartWithBooby;
    }

    internal sealed class StarterSet { }

    internal static class NativeBerth {
        internal sealed class Plan { }
    }
}
