// Stand-in for the game's own classes (Assembly-CSharp), which cannot be had here: the player
// and its hands, held items and the melee swing, the inventory, items, props and the few
// prefabs the mod asks for. Only the members the mod calls, with the plain behaviour its jobs need.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace System.Runtime.CompilerServices
{
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace CL_Leaderboard
{
    public static class WK_Leaderboard_Core
    {
        public static bool disableLeaderboards;
    }
}

public class ENT_Player : MonoBehaviour
{
    public static ENT_Player playerObject;
    public Hand[] hands;
    public CL_Handhold[] grabAnywhereFakeHandholds;
    public Action _OnJump;
#pragma warning disable 169, 414, 649
    // Private state of the player's own grab, read by the mod by reflection.
    private Transform[] grabAnywhereHit = new Transform[2];
    private Vector3[] grabAnywherePosition = new Vector3[2];
    private bool hasHit;
    private Vector3 hitNormal;
#pragma warning restore 169, 414, 649

    private void Awake()
    {
        playerObject = this;
        hands = new[] { new Hand { id = 0, player = this }, new Hand { id = 1, player = this } };
        grabAnywhereFakeHandholds = hands.Select(h =>
        {
            var hold = new GameObject("GrabAnywhere_Handhold_" + h.id);
            hold.SetActive(false);
            return hold.AddComponent<CL_Handhold>();
        }).ToArray();
    }

    public void Jump() => _OnJump?.Invoke();

    public class Hand
    {
        public int id;
        public CL_Handhold handhold;
        public bool lockHand;
        public Transform holdTarget;
        public Vector3 holdPosition;
        internal ENT_Player player;
        internal HandItem item;

        public Hand GetOtherHand() => player.hands[1 - id];

        public HandItem GetHandItem() => item;

        // Grips the transform's handhold at the point, kept in the transform's local space.
        public void GrabHold(Transform target, Vector3 point, Collider collider = null)
        {
            handhold = target.GetComponent<CL_Handhold>();
            holdTarget = target;
            holdPosition = target.InverseTransformPoint(point);
        }

        public void DropHand(bool playSound)
        {
            if (lockHand) return;
            handhold = null;
            holdTarget = null;
        }
    }
}

public class HandItem : MonoBehaviour
{
    public Item item;
    public ENT_Player.Hand hand;
    public bool used;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(Item i, ENT_Player.Hand h)
    {
        item = i;
        hand = h;
        h.item = this;
    }

    public virtual void Use() { }

    public virtual void StopUse() { }

    // The item leaves the hand and the held object is destroyed.
    public void RemoveItem()
    {
        if (hand != null && hand.item == this) hand.item = null;
        Destroy(gameObject);
    }
}

public class HandItem_Melee : HandItem
{
    public float range = 2.5f;
    public bool canCharge;
    public float minimumChargeAttackTime = 0.5f;
    public float chargeAttackDamage = 2f;
    private RaycastHit hit;
    private bool hasHit;
    private ObjectTagger hitTagger;
    private bool swinging;
    private float usedUntil;

    // Starts a swing, unless the last one is still recovering (used).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Use()
    {
        if (!used) swinging = true;
    }

    // Finishes the swing with a hit; the item is then used for half a second.
    public override void StopUse()
    {
        if (!swinging) return;
        swinging = false;
        used = true;
        usedUntil = Time.time + 0.5f;
        Hit();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Hit()
    {
        Transform cam = Camera.main.transform;
        hasHit = Physics.Raycast(cam.position, cam.forward, out hit, range);
        hitTagger = hasHit ? hit.collider.GetComponentInParent<ObjectTagger>() : null;
    }

    private void Update()
    {
        if (used && Time.time >= usedUntil) used = false;
    }
}

public class Inventory : MonoBehaviour
{
    public List<Item> bagItems = new List<Item>();

    // Starts a run with an empty bag.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize() => bagItems = new List<Item>();

    public void AddItemToInventoryScreen(Vector3 screenPosition, Item item, bool toBag, bool playSound) => bagItems.Add(item);
}

[Serializable]
public class Item
{
    public string itemName, itemTag, prefabName;
    public List<string> itemTags, data;
    public Vector3 upDirection;
    public bool pocketable, pouchable, allowCosmetics;
    public int worth;
    public float inventoryScale, itemWeight;
    public List<Item_Data> dataModules;
    public List<DataModuleSave> dataModuleSaves;
    public List<AudioClip> pickupSounds;
    public List<ItemExecutionModule> executionModules;
    public Item_Object itemAsset;
    public GameObject handItemAsset;

    [Serializable]
    public class DataModuleSave { }
}

public class Item_Data { }

public class ItemExecutionModule { }

public class Item_Object : MonoBehaviour
{
    public Item itemData;
}

public class ObjectTagger : MonoBehaviour
{
    public List<string> tags = new List<string>();

    public bool HasTag(string tag) => tags != null && tags.Contains(tag);
}

public class CL_Prop : MonoBehaviour
{
    public List<PropAudioEffect> hitSounds, dragSounds, breakSounds, unstickSounds, damageSounds;

    [Serializable]
    public class PropAudioEffect { }
}

public class CL_Handhold : MonoBehaviour
{
    public float climbMult = 1f;
    public bool active = true;
}

// Keeps its object at the same offset from the target as the target moves.
public class UT_SoftParent : MonoBehaviour
{
    private Transform target;
    private Vector3 offset;
    private Quaternion turn;

    public void Initialize(Transform t)
    {
        target = t;
        offset = t.InverseTransformPoint(transform.position);
        turn = Quaternion.Inverse(t.rotation) * transform.rotation;
    }

    private void LateUpdate()
    {
        if (target == null) return;
        transform.position = target.TransformPoint(offset);
        transform.rotation = target.rotation * turn;
    }
}

// Its object is the loaded level's root.
public class WorldLoader : MonoBehaviour
{
    private static WorldLoader current;

    private void Awake() => current = this;

    public static Transform GetCurrentLevelParentRoot() => current != null ? current.transform : null;
}

public class CL_CameraControl : MonoBehaviour
{
    // Stands in for the camera shake: one printed line.
    public static void Shake(float amount) => Console.WriteLine($"[Camera] shake {amount}");
}

public static class CL_AssetManager
{
    private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

    public static GameObject GetAssetGameObject(string name, string database) => prefabs.TryGetValue(name, out GameObject p) ? p : null;

    // The game's shader and prefabs are there as soon as the game's assembly is loaded.
    [ModuleInitializer]
    internal static void LoadContent()
    {
        var material = new Material(new Shader("Dark Machine/SHDR_Base", "_MainTex", "_Color")) { name = "Hammer" };
        material.SetTexture("_MainTex", new Texture2D(16, 16) { name = "Hammer" });
        var mesh = new Mesh { name = "Hammer", bounds = new Bounds(Vector3.zero, new Vector3(0.1f, 0.4f, 0.1f)) };

        var hand = new GameObject("Item_Hammer_Hand") { asset = true };
        hand.AddComponent<HandItem_Melee>();
        AddMesh(Child(hand, "Hammer_Model"), mesh, material);
        Child(hand, "Sprite").AddComponent<SpriteRenderer>();
        Child(hand, "ChargeSprite").AddComponent<SpriteRenderer>();

        var pickup = new GameObject("Item_Hammer") { asset = true };
        AddMesh(pickup, mesh, material);
        pickup.AddComponent<BoxCollider>().size = mesh.bounds.size;
        pickup.AddComponent<Item_Object>().itemData = new Item
        {
            itemName = "Hammer", itemTag = "hammer", prefabName = "Item_Hammer", itemWeight = 3f, handItemAsset = hand, data = new List<string>()
        };
        prefabs[pickup.name] = pickup;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    private static void AddMesh(GameObject go, Mesh mesh, Material material)
    {
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
    }
}
