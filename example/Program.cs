// The host's part, played as BepInEx and the game would: loads the plug-in from its DLL, starts a
// run, equips the two starting axes, holds use on one until it lodges in a wall, jumps and presses
// F10, printing what a player would see. The log lines and sounds print as they happen.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

// As BepInEx: the class marked [BepInPlugin] in the plug-in's DLL goes on a new GameObject.
Assembly plugin = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ClimbingAxesMod.dll"));
Type pluginType = plugin.GetTypes().Single(t => t.IsDefined(typeof(BepInPlugin), false));
Console.WriteLine($"== BepInEx loads {pluginType.FullName}");
new GameObject("BepInEx_Manager").AddComponent(pluginType);

// As the game: a level with a wall, the main camera facing it, and the player.
var level = new GameObject("Level");
level.AddComponent<WorldLoader>();
var wall = new GameObject("Wall");
wall.transform.SetParent(level.transform);
wall.transform.position = new Vector3(0, 1.5f, 3);
wall.AddComponent<BoxCollider>().size = new Vector3(4, 4, 0.5f);
var camera = new GameObject("Main Camera") { tag = "MainCamera" };
camera.AddComponent<Camera>();
camera.transform.position = new Vector3(0, 1.5f, 0);
var body = new GameObject("Player");
ENT_Player player = body.AddComponent<ENT_Player>();
Inventory inventory = body.AddComponent<Inventory>();

Step("A run starts", () => inventory.Initialize(), 1.1f);
Step("One axe goes into each hand", () =>
{
    foreach (ENT_Player.Hand hand in player.hands)
        Object.Instantiate(inventory.bagItems[hand.id].handItemAsset).GetComponent<HandItem>().Initialize(inventory.bagItems[hand.id], hand);
}, 0.05f);
Step("The left hand holds use against the wall", () => player.hands[0].GetHandItem().Use(), 0.6f);
Step("The player jumps", () => player.Jump(), 0.05f);
Step("F10 is pressed", () => EngineLoop.PressKey(KeyCode.F10), 0.05f);
foreach (Item_Object pickup in Object.FindObjectsOfType<Item_Object>())
    Console.WriteLine($"   on the ground: {pickup.itemData.itemName} at {pickup.transform.position}");

// Does the step, runs the game for that long, then shows the bag and the hands.
void Step(string title, Action act, float seconds)
{
    Console.WriteLine($"== {title}");
    act();
    for (float t = 0.025f; t < seconds; t += 0.05f) EngineLoop.Frame(0.05f);
    Console.WriteLine("   bag: " + string.Join(", ", inventory.bagItems.Select(i => $"{i.itemName} [{string.Join(",", i.data)}]")));
    foreach (ENT_Player.Hand hand in player.hands)
    {
        HandItem held = hand.GetHandItem();
        string grip = hand.handhold == null ? "not gripping" : $"gripping {hand.handhold.gameObject.name}{(hand.lockHand ? " (locked)" : "")}";
        Console.WriteLine($"   hand {hand.id}: {(held == null ? "empty" : held.item.itemName)}, {grip}");
    }
}
