/*
 * Stand-in for the host game's own types (global namespace), for running the plug-in outside the
 * game: only the members the plug-in and the host's part in the example call, private where the
 * plug-in reads them by reflection. Methods that the plug-in patches are kept from inlining.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class GameState
{
    public static bool currentlyLoading;
    public static bool playing;
    public static int day;
    public static Transform currentBoat;
    public static Port lastPort;
}

public static class Refs
{
    public static CharacterController charController;
    public static GameObject observerMirror;
}

public class IslandHorizon : MonoBehaviour
{
    public Vector3 GetPosition() { return transform.position; }
}

public class Port : MonoBehaviour { }

public class RecoveryPort : MonoBehaviour
{
    public Port parentPort;
    public Transform boatPos;
}

public class SaveableObject : MonoBehaviour
{
    public int sceneIndex;
    // Ownership of a purchasable boat.
    public bool extraSetting;
}

public class PurchasableBoat : MonoBehaviour
{
    private GameObject purchaseUI;

    public void SetPurchaseUI(GameObject prompt) { purchaseUI = prompt; }

    public bool isPurchased() { return GetComponent<SaveableObject>().extraSetting; }

    // Consumes the purchase prompt if there is one and marks the boat owned; without one it does
    // nothing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadAsPurchased()
    {
        if (purchaseUI == null) return;
        Object.Destroy(purchaseUI);
        purchaseUI = null;
        GetComponent<SaveableObject>().extraSetting = true;
    }
}

public class BoatMass : MonoBehaviour { }
public class BoatRefs : MonoBehaviour { }
public class Sail : MonoBehaviour { }
public class BoatMooringRopes : MonoBehaviour { }
public class GPButtonDockMooring : MonoBehaviour { }

public class BoatEmbarkCollider : MonoBehaviour
{
    public Transform walkCollider;
}

// The boat's saved items, kept as records until the host loads them near the player.
public class BoatLocalItems : MonoBehaviour
{
    private List<SavePrefabData> cachedItems;
    private bool itemsLoaded = true;

    public void AddCachedItemFromSaveData(SavePrefabData data)
    {
        if (cachedItems == null) cachedItems = new List<SavePrefabData>();
        cachedItems.Add(data);
    }

    public void SetItemsLoaded(bool loaded) { itemsLoaded = loaded; }

    public IReadOnlyList<SavePrefabData> CachedItems => cachedItems ?? new List<SavePrefabData>();
}

public class SavePrefabData
{
    public Vector3 position;
    public Quaternion rotation;
    public int prefabIndex;
    public bool active;
    public bool inInventory;
    public float itemHealth;
    public float itemAmount;
    public int itemParentObject;
    public int crateId;
    public int inventorySlot;
    public int itemTemperature;
    public int itemCooked;
    public int instanceId;

    public SavePrefabData(Vector3 position, Quaternion rotation, int prefabIndex, bool active, bool inInventory,
        float itemHealth, float itemAmount, int itemParentObject, int crateId, int inventorySlot,
        int itemTemperature, int itemCooked, int instanceId)
    {
        this.position = position;
        this.rotation = rotation;
        this.prefabIndex = prefabIndex;
        this.active = active;
        this.inInventory = inInventory;
        this.itemHealth = itemHealth;
        this.itemAmount = itemAmount;
        this.itemParentObject = itemParentObject;
        this.crateId = crateId;
        this.inventorySlot = inventorySlot;
        this.itemTemperature = itemTemperature;
        this.itemCooked = itemCooked;
        this.instanceId = instanceId;
    }
}

public class SaveablePrefab : MonoBehaviour
{
    public static List<int> existingInstanceIds = new List<int>();
    public int prefabIndex;
}

// The host's prefab directory: prefabs by their saveable prefab index.
public class PrefabsDirectory : MonoBehaviour
{
    public static PrefabsDirectory instance;
    public GameObject[] directory;
}

public class ItemRigidbody : MonoBehaviour
{
    public bool attached;
    public Rigidbody GetBody() { return GetComponent<Rigidbody>(); }
}

public class ShipItem : MonoBehaviour
{
    public float health;
    public float amount;
    public bool big;
    public Transform currentActualBoat;
    public Transform currentWalkCol;
    public int frameCounter;
    public ItemRigidbody itemRigidbodyC;
    // Written by the plug-in through reflection.
#pragma warning disable CS0169
    private Collider currentlyStayedEmbarkCol;
#pragma warning restore CS0169

    public ItemRigidbody GetItemRigidbody() { return itemRigidbodyC; }

    // Takes the item aboard the embark collider's boat and its walk collider.
    private void EnterBoat(Collider embarkCol)
    {
        BoatEmbarkCollider embark = embarkCol.GetComponent<BoatEmbarkCollider>();
        if (embark == null) return;
        currentActualBoat = embarkCol.transform.parent;
        currentWalkCol = embark.walkCollider;
        transform.SetParent(currentActualBoat);
    }

    private void ExitBoat()
    {
        currentActualBoat = null;
        currentWalkCol = null;
        transform.SetParent(null);
    }
}

public class ShipItemCrate : ShipItem { }

public class ShipItemBottle : ShipItem
{
    public float capacity;
    public float GetCapacity() { return capacity; }
}

public class PlayerEmbarkerNew : MonoBehaviour
{
    private Transform playerObserver;
    private Transform playerController;
    private Collider embarkCollider;

    public void Bind(Transform observer, Transform controller)
    {
        playerObserver = observer;
        playerController = controller;
    }

    public void ObserverTriggerEnter(Collider other)
    {
        if (other.GetComponent<BoatEmbarkCollider>() != null) embarkCollider = other;
    }

    // Makes the boat of the embark collider the player's current boat.
    private void PlayerEmbark()
    {
        if (embarkCollider == null) return;
        GameState.currentBoat = embarkCollider.transform.root;
        playerController.SetParent(GameState.currentBoat);
        playerObserver.SetParent(GameState.currentBoat);
    }
}

public class StartMenu : MonoBehaviour
{
    public int currentRegion;
    public Port[] startPorts;
    public PurchasableBoat[] starterBoats;
    public Transform[] playerStartPoints;

    // The host's new game: loading, day 1, the player to the region's start point, the starter
    // loaded as purchased, playing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartNewGame()
    {
        GameState.currentlyLoading = true;
        GameState.playing = false;
        GameState.currentBoat = null;
        GameState.day = 1;
        GameState.lastPort = startPorts[currentRegion];
        Transform start = playerStartPoints[currentRegion];
        Refs.charController.enabled = false;
        Refs.charController.transform.SetPositionAndRotation(start.position, start.rotation);
        Refs.observerMirror.transform.SetPositionAndRotation(start.position, start.rotation);
        GameState.currentlyLoading = false;
        starterBoats[currentRegion].LoadAsPurchased();
        Refs.charController.enabled = true;
        GameState.playing = true;
    }
}
