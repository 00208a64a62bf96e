/*
 * Stand-in for the small world that the host game loads before its start menu: three islands
 * 80 km apart, each with a port and a recovery port; at the first port a starter boat with a
 * purchase prompt and a second boat without one; a player with controller, observer and
 * embarker; the prefab directory; the start menu. Boats are box colliders: their walk structure
 * (deck, rails, a covered cabin) is a separate, unrotated copy on layer 8, far below the sea.
 */
using UnityEngine;

/// <summary>
/// Build resets the day, playing flag and current boat, seeds the existing instance ids, and builds
/// the prefab directory before any boat, port or player. The islands sit on an equilateral triangle
/// whose sides are all 80 km, since 69282 is about 80000 times sin 60°. Each start-menu array holds
/// one entry, for the first port, so only region 0 can be started. The Ketch is not in those arrays
/// and can be reached only by its name.
/// </summary>
public static class HostWorld
{
    public const int WalkLayer = 8;

    public static StartMenu Build()
    {
        GameState.day = 0;
        GameState.playing = false;
        GameState.currentBoat = null;
        SaveablePrefab.existingInstanceIds = new System.Collections.Generic.List<int> { 7, 8, 9 };
        BuildPrefabs();

        Port[] ports = new Port[3];
        string[] names = { "Saltmere", "Brackwater", "Kestrel Rock" };
        Vector3[] places = { Vector3.zero, new Vector3(80000f, 0f, 0f), new Vector3(40000f, 0f, 69282f) };
        for (int i = 0; i < 3; i++)
        {
            GameObject island = new GameObject(names[i] + " Island");
            island.transform.position = places[i];
            island.AddComponent<IslandHorizon>();
            Box(island.transform, "land", Vector3.zero, new Vector3(400f, 60f, 400f), 0);
            ports[i] = Child(island.transform, names[i], new Vector3(0f, 0f, -260f)).gameObject.AddComponent<Port>();
            RecoveryPort recovery = Child(island.transform, names[i] + " recovery", new Vector3(0f, 0f, -400f))
                .gameObject.AddComponent<RecoveryPort>();
            recovery.parentPort = ports[i];
            recovery.boatPos = Child(recovery.transform, "boat position", new Vector3(0f, 0f, -20f));
        }

        PurchasableBoat starter = Boat("Cutter", 1, new Vector3(-20f, 0f, -300f), 12f, 2f, 0f);
        GameObject prompt = Child(starter.transform, "purchase prompt", Vector3.up * 3f).gameObject;
        starter.SetPurchaseUI(prompt);
        Boat("Ketch", 2, new Vector3(20f, 0f, -300f), 20f, 3f, 200f);

        GameObject player = new GameObject("Player");
        player.transform.position = new Vector3(0f, 1f, -250f);
        Refs.charController = player.AddComponent<CharacterController>();
        Refs.observerMirror = new GameObject("Observer");
        Refs.observerMirror.transform.position = player.transform.position;
        Refs.observerMirror.AddComponent<PlayerEmbarkerNew>().Bind(Refs.observerMirror.transform, player.transform);

        StartMenu menu = new GameObject("Start Menu").AddComponent<StartMenu>();
        menu.startPorts = new[] { ports[0] };
        menu.starterBoats = new[] { starter };
        menu.playerStartPoints = new[] { Child(ports[0].transform, "player start", Vector3.up) };
        return menu;
    }

    // A boat of the given hull length and radius, floating at sea level; its walk copy lies at
    // walkX, 2000 m below the sea.
    private static PurchasableBoat Boat(string name, int sceneIndex, Vector3 position, float length, float radius, float walkX)
    {
        GameObject root = new GameObject(name);
        root.transform.position = position;
        root.AddComponent<SaveableObject>().sceneIndex = sceneIndex;
        root.AddComponent<Rigidbody>();
        root.AddComponent<BoatMass>();
        root.AddComponent<BoatRefs>();
        root.AddComponent<BoatLocalItems>();
        CapsuleCollider hull = root.AddComponent<CapsuleCollider>();
        hull.direction = 2;
        hull.height = length;
        hull.radius = radius;
        Transform model = Child(root.transform, name + " model", Vector3.zero);
        Child(model, "mainsail", new Vector3(0f, 5f, 1f)).gameObject.AddComponent<Sail>();
        Child(model, "jib", new Vector3(0f, 4f, length * 0.4f)).gameObject.AddComponent<Sail>();

        Transform walk = new GameObject(name + " walk collider").transform;
        walk.position = new Vector3(walkX, -2000f, 0f);
        float beam = radius * 2f - 0.4f, deck = length - 1f;
        Box(walk, "deck", new Vector3(0f, 0.9f, 0f), new Vector3(beam, 0.2f, deck), WalkLayer);
        Box(walk, "rail port", new Vector3(-beam * 0.5f, 1.5f, 0f), new Vector3(0.1f, 1f, deck), WalkLayer);
        Box(walk, "rail starboard", new Vector3(beam * 0.5f, 1.5f, 0f), new Vector3(0.1f, 1f, deck), WalkLayer);
        Box(walk, "rail bow", new Vector3(0f, 1.5f, deck * 0.5f), new Vector3(beam, 1f, 0.1f), WalkLayer);
        Box(walk, "rail stern", new Vector3(0f, 1.5f, -deck * 0.5f), new Vector3(beam, 1f, 0.1f), WalkLayer);
        Box(walk, "cabin roof", new Vector3(0f, 3f, -deck * 0.3f), new Vector3(beam, 0.2f, 3f), WalkLayer);

        BoxCollider embark = Box(model, "embark", new Vector3(0f, 1.5f, 0f), new Vector3(beam + 0.4f, 3f, length), 0);
        embark.isTrigger = true;
        embark.gameObject.tag = "EmbarkCol";
        embark.gameObject.AddComponent<BoatEmbarkCollider>().walkCollider = walk;
        return root.AddComponent<PurchasableBoat>();
    }

    // Water barrel at index 10 and rum barrel at 11, a crate, a bottle and small items; the
    // directory is an asset, outside the loaded scene.
    private static void BuildPrefabs()
    {
        GameObject holder = new GameObject("prefab directory");
        StandIn.MakeAsset(holder);
        GameObject[] directory = new GameObject[12];
        directory[1] = Prefab<ShipItemCrate>(holder, "crate", 1, new Vector3(0.6f, 0.5f, 0.6f), 100f, false);
        ShipItemBottle bottle = Prefab<ShipItemBottle>(holder, "bottle", 2, new Vector3(0.1f, 0.3f, 0.1f), 0f, false)
            .GetComponent<ShipItemBottle>();
        bottle.capacity = 20f;
        directory[2] = bottle.gameObject;
        directory[3] = Prefab<ShipItem>(holder, "knife", 3, new Vector3(0.05f, 0.03f, 0.3f), 100f, false);
        directory[4] = Prefab<ShipItem>(holder, "cheese", 4, new Vector3(0.3f, 0.12f, 0.3f), 100f, false);
        directory[5] = Prefab<ShipItem>(holder, "oar", 5, new Vector3(0.15f, 0.1f, 2.4f), 100f, true);
        directory[10] = Prefab<ShipItem>(holder, "water barrel", 10, new Vector3(0.7f, 0.9f, 0.7f), 100f, true);
        directory[11] = Prefab<ShipItem>(holder, "rum barrel", 11, new Vector3(0.7f, 0.9f, 0.7f), 100f, true);
        holder.AddComponent<PrefabsDirectory>().directory = directory;
        PrefabsDirectory.instance = holder.GetComponent<PrefabsDirectory>();
    }

    private static GameObject Prefab<T>(GameObject holder, string name, int index, Vector3 size, float health, bool big) where T : ShipItem
    {
        Transform prefab = Child(holder.transform, name, Vector3.zero);
        T item = prefab.gameObject.AddComponent<T>();
        item.health = health;
        item.big = big;
        prefab.gameObject.AddComponent<SaveablePrefab>().prefabIndex = index;
        prefab.gameObject.AddComponent<BoxCollider>().size = size;
        return prefab.gameObject;
    }

    private static Transform Child(Transform parent, string name, Vector3 localPosition)
    {
        Transform child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.localPosition = localPosition;
        return child;
    }

    private static BoxCollider Box(Transform parent, string name, Vector3 localPosition, Vector3 size, int layer)
    {
        Transform child = Child(parent, name, localPosition);
        child.gameObject.layer = layer;
        BoxCollider box = child.gameObject.AddComponent<BoxCollider>();
        box.size = size;
        return box;
    }
}
