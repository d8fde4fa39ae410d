/*
 * Checks what loading the plug-in sets up: the leaderboard switch, one Harmony postfix on each of
 * four game methods and the hidden handler. It also checks the bundle model and sprite, the pickup
 * template and its hammer fallback, the starting axes, the held axe's settings and look, and the
 * WAV reader. The plug-in is loaded once by World's static constructor, so most tests read its
 * static results. The hammer-fallback test puts back the static fields it clears.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ClimbingAxesMod.Tests
{
    // Loading, the axe item and its assets.
    public class PluginTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts from a reset World.
        /// </summary>
        public PluginTests() => World.Reset();

        [Fact]
        public void Load_DisablesLeaderboardsPatchesOnceAndLeavesTheHiddenHandlerRunning()
        {
            Assert.True(CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards);
            // Assert.Single on each method's postfixes checks that patching ran exactly once,
            // since a second patch pass would add a second postfix.
            foreach (MethodBase method in new[] { AccessTools.Method(typeof(Inventory), "Initialize"), AccessTools.Method(typeof(HandItem), "Initialize"),
                AccessTools.Method(typeof(HandItem_Melee), "Use"), AccessTools.Method(typeof(HandItem_Melee), "Hit") })
                Assert.Single(Harmony.GetPatchInfo(method).Postfixes);
            // Exactly one handler exists, its object is hidden and not saved, and the component
            // stays enabled.
            AxeModHandler handler = Assert.Single(Object.FindObjectsOfType<AxeModHandler>());
            Assert.Equal(HideFlags.HideAndDontSave, handler.gameObject.hideFlags);
            Assert.True(handler.enabled);
        }

        [Fact]
        public void Awake_TakesTheAxeModelAndSpriteFromTheBundle()
        {
            Assert.Equal("ClimbingAxe", Plugin.AxePrefab.name);
            Assert.Equal("ClimbingAxe_Sprite", Plugin.AxeHandSprite.name);
            // The sprite's texture uses point filtering and is the same object as AxeTexture.
            Assert.Equal(FilterMode.Point, Plugin.AxeHandSprite.texture.filterMode);
            Assert.Same(Plugin.AxeHandSprite.texture, Plugin.AxeTexture);
        }

        [Fact]
        public void AxeTemplate_IsAnInactivePickupBuiltFromTheAxeModel()
        {
            // The bundle mesh gets known bounds before a forced rebuild (AxeTemplate cleared, then
            // EnsureAxeTemplate), so the box collider can be checked against them. The asserts run
            // after the bounds are reset, which shows the collider kept the values it copied.
            Mesh mesh = Plugin.AxePrefab.GetComponent<MeshFilter>().sharedMesh;
            mesh.bounds = new Bounds(new Vector3(0, 0.1f, 0), new Vector3(0.1f, 0.5f, 0.05f));
            Plugin.AxeTemplate = null;
            Plugin.EnsureAxeTemplate();
            mesh.bounds = default;

            GameObject template = Plugin.AxeTemplate.gameObject;
            Assert.False(template.activeSelf);
            Assert.Same(mesh, template.GetComponent<MeshFilter>().sharedMesh);
            // Every object in the template is on layer 10 and tagged as a pickupable item. Its
            // single collider is a box matching the mesh bounds, and its rigidbody weighs 0.4.
            Assert.All(template.GetComponentsInChildren<Transform>(true), t => Assert.Equal(10, t.gameObject.layer));
            Assert.Equal(new[] { "Pickupable", "Item" }, template.GetComponent<ObjectTagger>().tags);
            var box = (BoxCollider)Assert.Single(template.GetComponentsInChildren<Collider>(true));
            Assert.Equal(new Vector3(0, 0.1f, 0), box.center);
            Assert.Equal(new Vector3(0.1f, 0.5f, 0.05f), box.size);
            Assert.Equal(0.4f, template.GetComponent<Rigidbody>().mass);
        }

        [Fact]
        public void AxeTemplate_WithoutTheAxeModel_CopiesTheHammer()
        {
            GameObject prefab = Plugin.AxePrefab;
            Item_Object template = Plugin.AxeTemplate;
            // Clearing AxePrefab makes the build use the hammer. The finally block restores both
            // fields so later tests see the bundle axe again.
            Plugin.AxePrefab = null;
            Plugin.AxeTemplate = null;
            try
            {
                Plugin.EnsureAxeTemplate();
                GameObject hammer = CL_AssetManager.GetAssetGameObject("Item_Hammer", "");
                Assert.Same(hammer.GetComponent<MeshFilter>().sharedMesh, Plugin.AxeTemplate.GetComponent<MeshFilter>().sharedMesh);
                Assert.IsType<BoxCollider>(Assert.Single(Plugin.AxeTemplate.GetComponentsInChildren<Collider>(true)));
                Assert.Contains("falling back to Item_Hammer clone", World.Log.ToString());
            }
            finally
            {
                Plugin.AxePrefab = prefab;
                Plugin.AxeTemplate = template;
            }
        }

        [Fact]
        public void StartingAxes_ASecondAfterTheRunStarts_FillTheBagToTwo()
        {
            // Initialize starts the timer for the starting axes. 0.9 s of frames (18 frames of
            // 0.05 s) leave the bag empty, and 0.2 s more (1.1 s in all) give two axes.
            World.Inventory.Initialize();
            World.Frames(0.9f);
            Assert.Empty(World.Inventory.bagItems);
            World.Frames(0.2f);
            Item hammer = CL_AssetManager.GetAssetGameObject("Item_Hammer", "").GetComponent<Item_Object>().itemData;
            Assert.Equal(2, World.Inventory.bagItems.Count);
            // Each starting axe has full durability as its only data entry, a third of the
            // hammer's weight, the hammer's hand item and the axe template as its world asset.
            Assert.All(World.Inventory.bagItems, axe =>
            {
                Assert.Equal(new[] { "axe_durability=30" }, axe.data);
                Assert.Equal(hammer.itemWeight / 3, axe.itemWeight);
                Assert.Same(hammer.handItemAsset, axe.handItemAsset);
                Assert.Same(Plugin.AxeTemplate, axe.itemAsset);
            });

            // With an axe added right after a new Initialize, the count after the delay is still
            // expected to be two. The starting axes fill the bag up to two rather than always
            // adding two.
            World.Inventory.Initialize();
            World.Inventory.bagItems.Add(Plugin.CreateAxeItem());
            World.Frames(1.1f);
            Assert.Equal(2, World.Inventory.bagItems.Count);
        }

        [Fact]
        public void HandSettings_AreSetForAnAxeAndNotForTheHammer()
        {
            HandItem_Melee axe = World.Equip(0);
            // An axe gets range 4, charging on, a 0.05 s minimum charge time and charge damage 1.
            Assert.Equal((4f, true, 0.05f, 1f), (axe.range, axe.canCharge, axe.minimumChargeAttackTime, axe.chargeAttackDamage));
            // Axes share the hammer's hand item asset, as the starting-axe test shows. Equipping
            // the hammer's own item through that asset must keep range 2.5 and no charging, so the
            // settings depend on the item, not the asset.
            HandItem_Melee hammer = World.Equip(1, CL_AssetManager.GetAssetGameObject("Item_Hammer", "").GetComponent<Item_Object>().itemData);
            Assert.Equal((2.5f, false), (hammer.range, hammer.canCharge));
        }

        [Fact]
        public void HeldAxe_ShowsTheAxeModelTextureAndSprite()
        {
            HandItem_Melee axe = World.Equip(0);
            // After one frame the held axe is expected to show the bundle mesh in every mesh
            // filter and the axe texture as _MainTex in every shared material. Exactly two sprite
            // renderers should show the hand sprite.
            World.Frames(0.05f);
            Mesh mesh = Plugin.AxePrefab.GetComponent<MeshFilter>().sharedMesh;
            Assert.All(axe.GetComponentsInChildren<MeshFilter>(true), f => Assert.Same(mesh, f.sharedMesh));
            Assert.All(axe.GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials), m => Assert.Same(Plugin.AxeTexture, m.GetTexture("_MainTex")));
            Assert.Equal(2, axe.GetComponentsInChildren<SpriteRenderer>(true).Count(r => r.sprite == Plugin.AxeHandSprite));
        }

        [Fact]
        public void Awake_LoadsTheHitAndBreakSounds()
        {
            // The hit clips are expected in order: hit_1, then hit_2.
            Assert.Equal(new[] { "climbingaxe_hit_1.wav", "climbingaxe_hit_2.wav" }, Plugin.AxeHitClips.Select(c => c.name));
            Assert.Equal("climbingaxe_break.wav", Plugin.AxeBreakClip.name);
        }

        [Fact]
        public void WavLoader_ReadsChannelsRateLengthAndSamples()
        {
            // Six 16-bit samples in two channels make three sample frames. Dividing by 32768 maps
            // 16384 to 0.5, -32768 to -1 and 32767 to just under 1.
            short[] pcm = { 16384, -16384, 8192, -32768, 32767, 1 };
            string path = Path.GetTempFileName();
            using (var w = new BinaryWriter(File.Create(path)))
            {
                // A canonical 44-byte PCM header. The RIFF size is 36 plus the 12 data bytes, and
                // the fmt chunk is 16 bytes long. Format 1 is PCM, the byte rate is 8000 × 4, and
                // the block align of 4 is 2 channels of 2 bytes.
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                w.Write(36 + pcm.Length * 2);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16);
                w.Write((short)1);
                w.Write((short)2);
                w.Write(8000);
                w.Write(8000 * 4);
                w.Write((short)4);
                w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(pcm.Length * 2);
                foreach (short s in pcm) w.Write(s);
            }

            AudioClip clip = WavLoader.LoadFromFile(path);
            // clip.samples counts frames per channel, so 6 samples over 2 channels gives 3.
            Assert.Equal((2, 8000, 3), (clip.channels, clip.frequency, clip.samples));
            var samples = new float[6];
            clip.GetData(samples, 0);
            Assert.Equal(pcm.Select(s => s / 32768f), samples);
        }

        [Fact]
        public void TryLoadWav_NotAWav_GivesNoClipAndLogsWhy()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(dir, "bad.wav"), "not a sound");
            // TryLoadWav is private, so it is called by reflection on the loaded plug-in with a
            // folder and a file name. A text file without a RIFF header must give null and log the
            // reason.
            object clip = typeof(Plugin).GetMethod("TryLoadWav", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(World.Loaded, new object[] { dir, "bad.wav" });
            Assert.Null(clip);
            Assert.Contains("WAV load failed for bad.wav: not a RIFF file", World.Log.ToString());
        }
    }
}
