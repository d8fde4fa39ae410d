using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The engine and the mod keep static state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ClimbingAxesMod.Tests
{
    // The game's side for the tests: a level with a wall 2.75 units in front of the main camera,
    // the player with its inventory, and the plug-in loaded once, as BepInEx loads it.
    public static class World
    {
        public static readonly StringWriter Log = new StringWriter();
        public static readonly Transform Level, Wall, Camera;
        public static readonly ENT_Player Player;
        public static readonly Inventory Inventory;
        public static readonly Plugin Loaded;

        static World()
        {
            Console.SetOut(Log);
            Level = new GameObject("Level").AddComponent<WorldLoader>().transform;
            Wall = new GameObject("Wall").transform;
            Wall.SetParent(Level);
            Wall.position = new Vector3(0, 1.5f, 3);
            Wall.gameObject.AddComponent<BoxCollider>().size = new Vector3(4, 4, 0.5f);
            var camera = new GameObject("Camera") { tag = "MainCamera" };
            camera.AddComponent<UnityEngine.Camera>();
            Camera = camera.transform;
            Camera.position = new Vector3(0, 1.5f, 0);
            var player = new GameObject("Player");
            Player = player.AddComponent<ENT_Player>();
            Inventory = player.AddComponent<Inventory>();
            Type pluginType = typeof(Plugin).Assembly.GetTypes().Single(t => t.IsDefined(typeof(BepInPlugin), false));
            Loaded = (Plugin)new GameObject("BepInEx_Manager").AddComponent(pluginType);
        }

        public static void Frames(float seconds, float step = 0.05f)
        {
            for (float t = step / 2; t < seconds; t += step) EngineLoop.Frame(step);
        }

        // Equips the item (a new axe by default) as the player does: the hand item made from the
        // item's hand item asset, initialised with the item and the hand.
        public static HandItem_Melee Equip(int hand, Item item = null)
        {
            item = item ?? Plugin.CreateAxeItem();
            var held = Object.Instantiate(item.handItemAsset).GetComponent<HandItem_Melee>();
            held.Initialize(item, Player.hands[hand]);
            return held;
        }

        // Presses use and waits until the automatic release has swung, a lodge has landed and the
        // swing has recovered.
        public static void Swing(HandItem_Melee axe)
        {
            axe.Use();
            Frames(1.1f);
        }

        // Equips axes in both hands and lodges the first one, at the given durability.
        public static HandItem_Melee LodgeFirst(int durability = 30)
        {
            HandItem_Melee axe = Equip(0);
            Equip(1);
            Plugin.SetDurability(axe.item, durability);
            Swing(axe);
            return axe;
        }

        public static GameObject LodgedVisual() =>
            Level.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject).SingleOrDefault(g => g.name == "ClimbingAxe_LodgedVisual");

        public static void Near(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 1e-4f, $"expected {expected}, was {actual}");

        // Lets go of every lodge and hold, empties both hands and clears the log.
        public static void Reset()
        {
            Player.Jump();
            foreach (ENT_Player.Hand hand in Player.hands)
            {
                hand.GetHandItem()?.RemoveItem();
                hand.lockHand = false;
                hand.DropHand(false);
            }
            Frames(0.05f);
            Log.GetStringBuilder().Clear();
        }
    }
}
