/*
 * Loads the axe model, sprite and sounds at startup and patches the game's hand items so an item
 * whose itemTag equals ItemTag acts as a climbing axe. Awake fills the static asset fields,
 * applies the Harmony patches and creates a persistent AxeModHandler object. EnsureAxeTemplate and
 * CreateAxeItem build the item from those assets, and durability is stored as a "key=value" string
 * in the item's data list. The melee patches give the axe a charged attack, schedule an
 * auto-release after Use, and decide on each Hit whether to lodge at the raycast point or
 * dislodge. A lodge reuses the player's per-hand placeholder handhold, writes the hit into private
 * player arrays, spawns a stripped visual copy, registers both with AxeModHandler and makes the
 * hand grab and lock onto it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ClimbingAxesMod
{
    /// <summary>
    /// Plugin entry point and holder of the constants and static assets shared by the patches and
    /// AxeModHandler.
    /// </summary>
    [BepInPlugin("com.galmenix.climbingaxes", "Climbing Axes Mod", "0.1.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Every patch here compares item.itemTag against this value to tell an axe from other
        /// items, and CreateAxeItem also adds it to itemTags.
        /// </summary>
        public const string ItemTag = "climbingaxe";
        /// <summary>
        /// CreateAxeItem writes this into the item data as "axe_durability=30".
        /// </summary>
        public const int StartingDurability = 30;
        public const float RegenIntervalSeconds = 60f;
        public const float HandholdLifetimeSeconds = 0f;
        public const string DurabilityDataKey = "axe_durability";
        public const float AxeRange = 4f;
        /// <summary>
        /// Passed to AxeModHandler.QueuePendingLodge as the delay for each lodge.
        /// </summary>
        public const float LodgeDelaySeconds = 0f;
        /// <summary>
        /// This and AxeChargeDamage are copied onto the axe's HandItem_Melee by AxeRangePatch.
        /// </summary>
        public const float AxeMinChargeTime = 0.05f;
        public const float AxeChargeDamage = 1f;
        /// <summary>
        /// Delay handed to AxeModHandler.ScheduleAutoRelease after each Use that has not landed
        /// yet.
        /// </summary>
        public const float AxeAutoReleaseDelay = 0.5f;
        public const float AxeHitShakeAmount = 0.025f;
        public const float LodgedAxeHandleTiltDegrees = 15f;

        /// <summary>
        /// Inactive, hidden clone built lazily by EnsureAxeTemplate; it stays null until a build
        /// succeeds, so later calls retry.
        /// </summary>
        public static Item_Object AxeTemplate;
        public static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// First GameObject found in the bundle. When it is null, the template and lodged visual
        /// are cloned from Item_Hammer instead.
        /// </summary>
        public static GameObject AxePrefab;

        /// <summary>
        /// Either the bundle's first Sprite or a sprite built from its first Texture2D; AxeTexture
        /// follows the same source.
        /// </summary>
        public static Sprite AxeHandSprite;
        public static Texture2D AxeTexture;

        /// <summary>
        /// Holds zero to two clips depending on which WAV files loaded; the Hit postfix checks
        /// Count before picking one.
        /// </summary>
        public static readonly List<AudioClip> AxeHitClips = new List<AudioClip>();
        public static AudioClip AxeBreakClip;

        /// <summary>
        /// Applied right after LookRotation when orienting the lodged visual, turning the model's
        /// own axes into the camera-facing pose.
        /// </summary>
        public static readonly Vector3 LodgedAxeEulerOffset = new Vector3(-90f, 180f, -90f);

        private Harmony _harmony;

        private void Awake()
        {
            // Log is set first because the asset loaders below log through the static field.
            Log = Logger;
            CL_Leaderboard.WK_Leaderboard_Core.disableLeaderboards = true;
            // Assets and audio are loaded before PatchAll, so the patches find the prefab and
            // clips already set.
            LoadAssetBundle();
            LoadCustomAudio();
            _harmony = new Harmony("com.galmenix.climbingaxes");
            _harmony.PatchAll();
            // HideAndDontSave keeps the handler object out of the hierarchy and out of saved
            // scenes, and DontDestroyOnLoad keeps it alive across scene loads.
            var go = new GameObject("ClimbingAxesMod_Handler");
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<AxeModHandler>();
        }

        /// <summary>
        /// Reads a bundle file named "climbingaxemod" next to the plugin assembly. Each failure is
        /// logged and leaves the statics null rather than throwing, so EnsureAxeTemplate falls back
        /// to Item_Hammer.
        /// </summary>
        private void LoadAssetBundle()
        {
            string ourDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string bundlePath = Path.Combine(ourDir, "climbingaxemod");
            if (!File.Exists(bundlePath))
            {
                Log.LogError("Asset bundle not found at: " + bundlePath);
                return;
            }

            AssetBundle bundle = AssetBundle.LoadFromFile(bundlePath);
            if (bundle == null) { Log.LogError("AssetBundle.LoadFromFile returned null"); return; }

            GameObject[] prefabs = bundle.LoadAllAssets<GameObject>();
            if (prefabs == null || prefabs.Length == 0)
            {
                Log.LogError("Bundle loaded but contains no GameObject assets");
            }
            else
            {
                // With several GameObjects in the bundle, the first one LoadAllAssets returns is
                // taken.
                AxePrefab = prefabs[0];
            }

            Sprite[] sprites = bundle.LoadAllAssets<Sprite>();
            if (sprites != null && sprites.Length > 0)
            {
                AxeHandSprite = sprites[0];
                if (AxeHandSprite.texture != null)
                {
                    // Point filtering turns off texture smoothing, so the sprite's pixels are
                    // drawn sharp.
                    AxeHandSprite.texture.filterMode = FilterMode.Point;
                    AxeTexture = AxeHandSprite.texture;
                }
            }

            // Fallback when the bundle has no Sprite: wrap the whole first texture in a sprite
            // with a centred pivot and 100 pixels per unit, e.g. a 64×64 texture becomes a
            // 0.64-unit square.
            if (AxeHandSprite == null)
            {
                Texture2D[] tex = bundle.LoadAllAssets<Texture2D>();
                if (tex != null && tex.Length > 0)
                {
                    AxeTexture = tex[0];
                    AxeTexture.filterMode = FilterMode.Point;
                    AxeHandSprite = Sprite.Create(AxeTexture,
                        new Rect(0, 0, AxeTexture.width, AxeTexture.height),
                        new Vector2(0.5f, 0.5f), 100f, 0u, SpriteMeshType.FullRect);
                    AxeHandSprite.name = "ClimbingAxe_HandSprite";
                }
            }

            if (AxeHandSprite == null) Log.LogWarning("No axe sprite/texture found in bundle");
        }

        /// <summary>
        /// Missing or failing files are skipped, so AxeHitClips may end up with 0, 1 or 2 clips and
        /// AxeBreakClip may stay null.
        /// </summary>
        private void LoadCustomAudio()
        {
            string ourDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string[] hitFiles = { "climbingaxe_hit_1.wav", "climbingaxe_hit_2.wav" };
            foreach (var f in hitFiles)
            {
                AudioClip c = TryLoadWav(ourDir, f);
                if (c != null) AxeHitClips.Add(c);
            }
            AxeBreakClip = TryLoadWav(ourDir, "climbingaxe_break.wav");
        }

        /// <summary>
        /// Returns null both for a missing file and for any exception from WavLoader, logging which
        /// case occurred. A loaded clip is renamed to its file name.
        /// </summary>
        private AudioClip TryLoadWav(string dir, string filename)
        {
            string path = Path.Combine(dir, filename);
            if (!File.Exists(path))
            {
                Log.LogWarning("Audio not found: " + filename + " (at " + path + ")");
                return null;
            }
            try
            {
                AudioClip clip = WavLoader.LoadFromFile(path);
                if (clip != null) clip.name = filename;
                return clip;
            }
            catch (Exception e)
            {
                Log.LogError("WAV load failed for " + filename + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Idempotent: once AxeTemplate is set it returns at once. The clone is deactivated
        /// straight after Instantiate and marked hidden and persistent, so it sits outside the
        /// level as a source for the item asset. If neither the bundle prefab nor Item_Hammer
        /// exists it returns without setting AxeTemplate.
        /// </summary>
        public static void EnsureAxeTemplate()
        {
            if (AxeTemplate != null) return;

            GameObject sourcePrefab = AxePrefab;
            if (sourcePrefab == null)
            {
                sourcePrefab = CL_AssetManager.GetAssetGameObject("Item_Hammer", "");
                if (sourcePrefab == null)
                {
                    Log?.LogWarning("Neither AxePrefab (bundle) nor Item_Hammer available");
                    return;
                }
                Log?.LogWarning("AxePrefab bundle missing — falling back to Item_Hammer clone");
            }

            GameObject go = UnityEngine.Object.Instantiate(sourcePrefab);
            go.SetActive(false);
            go.name = "ClimbingAxe_Template";
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);

            ApplyGameShader(go);
            ConfigureAsPickup(go);

            // The bundle prefab may lack an Item_Object, so one is added when GetComponent finds
            // none.
            Item_Object io = go.GetComponent<Item_Object>();
            if (io == null) io = go.AddComponent<Item_Object>();
            AxeTemplate = io;
        }

        /// <summary>
        /// Swaps every material on the target and its children, inactive ones included, to the
        /// game's base shader, or to Unlit/Texture if that is missing. _MainTex is read before the
        /// swap and written back after it. The edited array is assigned back to r.materials because
        /// changing the returned array alone does not update the renderer.
        /// </summary>
        internal static void ApplyGameShader(GameObject target)
        {
            Shader gameShader = Shader.Find("Dark Machine/SHDR_Base") ?? Shader.Find("Unlit/Texture");
            if (gameShader == null) return;

            foreach (Renderer r in target.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.materials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    Texture tex = mats[i].HasProperty("_MainTex") ? mats[i].GetTexture("_MainTex") : null;
                    mats[i].shader = gameShader;
                    if (tex != null && mats[i].HasProperty("_MainTex")) mats[i].SetTexture("_MainTex", tex);
                }
                r.materials = mats;
            }
        }

        /// <summary>
        /// Makes the template look like a game pickup: layer 10 on the whole hierarchy, the
        /// Pickupable tag and tagger entries, a collider, a 0.4 mass rigidbody and a CL_Prop whose
        /// sound lists are not null.
        /// </summary>
        private static void ConfigureAsPickup(GameObject go)
        {
            go.layer = 10;
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = 10;

            // Unity throws when assigning a tag that is not defined in the project, so the
            // exception is ignored and the tagger entries below still apply.
            try { go.tag = "Pickupable"; } catch {}

            ObjectTagger tagger = go.GetComponent<ObjectTagger>() ?? go.AddComponent<ObjectTagger>();
            if (tagger.tags == null) tagger.tags = new List<string>();
            if (!tagger.tags.Contains("Pickupable")) tagger.tags.Add("Pickupable");
            if (!tagger.tags.Contains("Item")) tagger.tags.Add("Item");

            // A box is added only when no collider exists anywhere in the hierarchy. It spans the
            // union of all renderer bounds; e.g. renderers covering x 0..1 and 2..3 give width 3
            // and centre x 1.5, and the centre is converted into the root's local space.
            if (go.GetComponentInChildren<Collider>(true) == null)
            {
                Renderer[] renderers = go.GetComponentsInChildren<Renderer>(true);
                if (renderers.Length > 0)
                {
                    Bounds bounds = renderers[0].bounds;
                    for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
                    var box = go.AddComponent<BoxCollider>();
                    box.center = go.transform.InverseTransformPoint(bounds.center);
                    box.size = bounds.size;
                }
                else
                {
                    // With no renderers at all, a fixed 0.6 × 0.3 × 0.3 box is used.
                    var box = go.AddComponent<BoxCollider>();
                    box.size = new Vector3(0.6f, 0.3f, 0.3f);
                }
            }

            Rigidbody rb = go.GetComponent<Rigidbody>() ?? go.AddComponent<Rigidbody>();
            rb.mass = 0.4f;

            CL_Prop cp = go.GetComponent<CL_Prop>();
            if (cp == null) cp = go.AddComponent<CL_Prop>();
            // Existing lists are kept; only null ones are replaced with empty lists.
            if (cp.hitSounds == null) cp.hitSounds = new List<CL_Prop.PropAudioEffect>();
            if (cp.dragSounds == null) cp.dragSounds = new List<CL_Prop.PropAudioEffect>();
            if (cp.breakSounds == null) cp.breakSounds = new List<CL_Prop.PropAudioEffect>();
            if (cp.unstickSounds == null) cp.unstickSounds = new List<CL_Prop.PropAudioEffect>();
            if (cp.damageSounds == null) cp.damageSounds = new List<CL_Prop.PropAudioEffect>();
        }

        /// <summary>
        /// Builds a fresh axe Item with the starting durability entry and empty module lists. The
        /// template becomes itemAsset when it can be built, and the hammer's hand asset and weight
        /// are borrowed when available; any failure there is logged and the item is still returned.
        /// </summary>
        public static Item CreateAxeItem()
        {
            Item item = new Item
            {
                itemName = "Climbing Axe",
                itemTag = ItemTag,
                itemTags = new List<string> { "tool", ItemTag },
                prefabName = "Item_Hammer",
                upDirection = Vector3.up,
                pocketable = true,
                pouchable = true,
                worth = 2,
                inventoryScale = 1f,
                itemWeight = 1f,
                allowCosmetics = false,
                data = new List<string> { string.Format("{0}={1}", DurabilityDataKey, StartingDurability) },
                dataModules = new List<Item_Data>(),
                dataModuleSaves = new List<Item.DataModuleSave>(),
                pickupSounds = new List<AudioClip>(),
                executionModules = new List<ItemExecutionModule>()
            };

            // A template failure does not stop item creation; the item is returned without an
            // itemAsset in that case.
            try { EnsureAxeTemplate(); }
            catch (Exception e) { Log?.LogWarning("Template build deferred: " + e.Message); }

            if (AxeTemplate != null)
                item.itemAsset = AxeTemplate;

            // Same call the Hit prefix makes on every axe swing, applied here to the new item.
            AxeModHandler.MarkAxeUsedNow(item);

            // Borrow Item_Hammer's hand item asset and a third of its weight;
            // AxeTemplate stays the itemAsset.
            try
            {
                GameObject hammerPrefab = CL_AssetManager.GetAssetGameObject("Item_Hammer", "");
                if (hammerPrefab != null)
                {
                    Item_Object hammerIo = hammerPrefab.GetComponent<Item_Object>();
                    if (hammerIo != null && hammerIo.itemData != null)
                    {
                        item.handItemAsset = hammerIo.itemData.handItemAsset;
                        // E.g. a hammer weight of 1.5 gives 0.5. If the lookup fails, the default
                        // weight of 1 set above remains.
                        item.itemWeight = hammerIo.itemData.itemWeight / 3f;
                    }
                }
            }
            catch (Exception e) { Log?.LogWarning("Hammer hand lookup failed: " + e.Message); }

            return item;
        }

        /// <summary>
        /// Returns the integer after the first "axe_durability=" entry, e.g. "axe_durability=30"
        /// gives 30. A null item or list, a missing entry or an unparsable value all give 0, which
        /// reads the same as a stored 0.
        /// </summary>
        public static int GetDurability(Item item)
        {
            if (item?.data == null) return 0;
            foreach (string entry in item.data)
            {
                if (entry != null && entry.StartsWith(DurabilityDataKey + "="))
                {
                    if (int.TryParse(entry.Substring(DurabilityDataKey.Length + 1), out int val))
                        return val;
                }
            }
            return 0;
        }

        /// <summary>
        /// Overwrites the first matching entry in place, so other data entries and their order are
        /// kept, and appends when none matches. This is the same entry GetDurability reads; a null
        /// item is ignored and a null list is created.
        /// </summary>
        public static void SetDurability(Item item, int value)
        {
            if (item == null) return;
            if (item.data == null) item.data = new List<string>();
            string newEntry = string.Format("{0}={1}", DurabilityDataKey, value);
            for (int i = 0; i < item.data.Count; i++)
            {
                if (item.data[i] != null && item.data[i].StartsWith(DurabilityDataKey + "="))
                {
                    item.data[i] = newEntry;
                    return;
                }
            }
            item.data.Add(newEntry);
        }
    }

    /// <summary>
    /// After each Inventory.Initialize, raises needsStartingItems and remembers the instance. It
    /// adds no items itself, and nothing in this patch clears the flag.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "Initialize")]
    public static class InventoryInitPatch
    {
        public static bool needsStartingItems = false;
        public static Inventory pendingInventory = null;
        [HarmonyPostfix]
        public static void Postfix(Inventory __instance)
        {
            needsStartingItems = true;
            pendingInventory = __instance;
        }
    }

    [HarmonyPatch(typeof(HandItem), "Initialize")]
    public static class AxeRangePatch
    {
        [HarmonyPostfix]
        public static void Postfix(HandItem __instance, Item i)
        {
            // Non-axe items, and axes whose hand item is not a HandItem_Melee, keep their stock
            // melee settings.
            if (i?.itemTag != Plugin.ItemTag) return;
            HandItem_Melee melee = __instance as HandItem_Melee;
            if (melee != null)
            {
                melee.range = Plugin.AxeRange;
                melee.canCharge = true;
                melee.minimumChargeAttackTime = Plugin.AxeMinChargeTime;
                melee.chargeAttackDamage = Plugin.AxeChargeDamage;
            }
        }
    }

    [HarmonyPatch(typeof(HandItem_Melee), "Use")]
    public static class AxeAutoReleasePatch
    {
        [HarmonyPostfix]
        public static void Postfix(HandItem_Melee __instance)
        {
            // Skips non-axes and swings already marked used. It also skips when a release is
            // already pending, so repeated Use calls while charging queue only one auto-release
            // per hand item.
            if (__instance?.item?.itemTag != Plugin.ItemTag) return;
            if (__instance.used) return;
            if (AxeModHandler.HasPendingAutoRelease(__instance)) return;
            AxeModHandler.ScheduleAutoRelease(__instance, Plugin.AxeAutoReleaseDelay);
        }
    }

    /// <summary>
    /// The prefix and postfix wrap HandItem_Melee.Hit: OurAxeIsHitting is true only while an axe's
    /// Hit runs. Afterwards the private hit results are read through reflection to play sound and
    /// shake and to choose between lodging and dislodging.
    /// </summary>
    [HarmonyPatch(typeof(HandItem_Melee), "Hit")]
    public static class AxeHitPatch
    {
        /// <summary>
        /// FieldInfo lookups for private members are cached once per type load instead of on every
        /// hit.
        /// </summary>
        private static readonly System.Reflection.FieldInfo _hitField = AccessTools.Field(typeof(HandItem_Melee), "hit");
        private static readonly System.Reflection.FieldInfo _hasHitField = AccessTools.Field(typeof(HandItem_Melee), "hasHit");
        private static readonly System.Reflection.FieldInfo _hitTaggerField = AccessTools.Field(typeof(HandItem_Melee), "hitTagger");
        internal static readonly System.Reflection.FieldInfo _grabAnywhereHitField = AccessTools.Field(typeof(ENT_Player), "grabAnywhereHit");
        internal static readonly System.Reflection.FieldInfo _grabAnywherePositionField = AccessTools.Field(typeof(ENT_Player), "grabAnywherePosition");

        public static bool OurAxeIsHitting = false;

        [HarmonyPrefix]
        public static void Prefix(HandItem_Melee __instance)
        {
            if (__instance?.item?.itemTag == Plugin.ItemTag)
            {
                OurAxeIsHitting = true;
                AxeModHandler.MarkAxeUsedNow(__instance.item);
            }
        }

        [HarmonyPostfix]
        public static void Postfix(HandItem_Melee __instance)
        {
            bool isOurAxe = __instance?.item?.itemTag == Plugin.ItemTag;
            if (isOurAxe) OurAxeIsHitting = false;
            if (!isOurAxe) return;

            // Reads false when the hasHit field value cannot be obtained.
            bool hasHit = (bool)(_hasHitField?.GetValue(__instance) ?? false);
            RaycastHit hit = (RaycastHit)_hitField.GetValue(__instance);
            ObjectTagger hitTagger = _hitTaggerField.GetValue(__instance) as ObjectTagger;

            // Custom impact sound per hit (only on actual impact, not swings).
            if (hasHit && Plugin.AxeHitClips.Count > 0)
            {
                // Random.Range with integers excludes the upper bound, so with two clips the index
                // is 0 or 1.
                AudioClip clip = Plugin.AxeHitClips[UnityEngine.Random.Range(0, Plugin.AxeHitClips.Count)];
                if (clip != null) AudioSource.PlayClipAtPoint(clip, hit.point);
            }

            // Screen shake — gives the axe some heft.
            if (hasHit)
            {
                try { CL_CameraControl.Shake(Plugin.AxeHitShakeAmount); }
                catch (Exception e) { Plugin.Log.LogWarning("Shake failed: " + e.Message); }
            }

            // The lodge decision starts true only on an actual impact and each check below can
            // clear it. Any swing that does not lodge, a miss included, ends in DislodgeAxe.
            bool shouldLodge = hasHit;

            // Hitting something that already has a CL_Handhold in its parents does not lodge the
            // axe.
            if (shouldLodge && hit.collider != null && hit.collider.GetComponentInParent<CL_Handhold>() != null)
                shouldLodge = false;

            // Targets tagged Damageable take the hit instead of catching the axe.
            if (shouldLodge && hitTagger != null && hitTagger.HasTag("Damageable"))
                shouldLodge = false;

            // An axe that is already lodged does not lodge again; it is
            // dislodged instead.
            if (shouldLodge && AxeModHandler.HasActiveLodge(__instance))
                shouldLodge = false;

            // Only lodge if the other hand is already holding on or carries
            // an axe too.
            if (shouldLodge && !OtherHandAllowsLodge(__instance))
                shouldLodge = false;

            if (shouldLodge)
            {
                AxeModHandler.QueuePendingLodge(__instance, hit, Plugin.LodgeDelaySeconds);
            }
            else
            {
                AxeModHandler.DislodgeAxe(__instance);
            }
        }

        /// <summary>
        /// Performs a lodge for a stored hit; it only forwards to SpawnTempHandhold.
        /// </summary>
        internal static void DoLodgeNow(HandItem_Melee axe, RaycastHit hit)
        {
            SpawnTempHandhold(axe, hit);
        }

        /// <summary>
        /// Returns true when either hand reference is missing, when the other hand already grips a
        /// hold, or when it carries an axe. It returns false otherwise, including when GetHandItem
        /// throws.
        /// </summary>
        private static bool OtherHandAllowsLodge(HandItem_Melee axe)
        {
            if (axe?.hand == null) return true;
            ENT_Player.Hand other = axe.hand.GetOtherHand();
            if (other == null) return true;
            // If the other hand is already gripping something, the player's
            // already climbing — adding another lodge mid-climb is fine.
            if (other.handhold != null) return true;
            // Other hand carries an axe too — allow the lodge.
            try
            {
                HandItem otherHi = other.GetHandItem();
                if (otherHi?.item?.itemTag == Plugin.ItemTag) return true;
            }
            catch { }
            // Otherwise the other hand holds nothing to climb with; reject.
            return false;
        }

        /// <summary>
        /// Turns a raycast hit into a grip for the axe's hand. It points the player's per-hand
        /// placeholder handhold and grab-anywhere arrays at the hit and spawns a stripped axe copy
        /// there. It then registers the lodge with AxeModHandler and has the hand grab and lock.
        /// Any failure is logged and leaves the hand ungripped.
        /// </summary>
        private static void SpawnTempHandhold(HandItem_Melee axe, RaycastHit hit)
        {
            // If this axe is already lodged, dislodge it first; if that breaks
            // it, remove the item and stop.
            if (AxeModHandler.HasActiveLodge(axe))
            {
                bool broke = AxeModHandler.DislodgeAndReportBreak(axe);
                if (broke)
                {
                    if (axe != null)
                    {
                        try { axe.RemoveItem(); }
                        catch (Exception e) { Plugin.Log.LogWarning("RemoveItem on replace-break failed: " + e.Message); }
                    }
                    return;
                }
            }
            ENT_Player player = ENT_Player.playerObject;
            if (player == null || axe.hand == null)
            {
                Plugin.Log.LogWarning("SpawnTempHandhold: player or axe.hand is null");
                return;
            }
            // The hand id indexes the player's per-hand arrays; e.g. id 1 needs a pool of at least
            // two entries.
            int handIndex = axe.hand.id;
            CL_Handhold[] pool = player.grabAnywhereFakeHandholds;
            if (pool == null || pool.Length <= handIndex || pool[handIndex] == null)
            {
                Plugin.Log.LogWarning("grabAnywhereFakeHandholds not set up on player");
                return;
            }
            CL_Handhold placeholder = pool[handIndex];
            try
            {
                // Stores the hit transform and the hit point in that transform's local space at
                // this hand's index, so the stored point stays relative to the collider.
                Transform[] anyHit = _grabAnywhereHitField?.GetValue(player) as Transform[];
                Vector3[] anyPos = _grabAnywherePositionField?.GetValue(player) as Vector3[];
                if (anyHit != null) anyHit[handIndex] = hit.collider.transform;
                if (anyPos != null) anyPos[handIndex] = hit.collider.transform.InverseTransformPoint(hit.point);

                // The placeholder is moved onto the hit point with no rotation and switched on so
                // the hand has something to grab.
                placeholder.transform.position = hit.point;
                placeholder.transform.rotation = Quaternion.identity;
                placeholder.gameObject.SetActive(true);

                GameObject stuckVisual = null;
                try
                {
                    // Visual: the bundle's axe prefab, or Item_Hammer as fallback.
                    GameObject sourcePrefab = Plugin.AxePrefab;
                    if (sourcePrefab == null)
                        sourcePrefab = CL_AssetManager.GetAssetGameObject("Item_Hammer", "");

                    if (sourcePrefab != null)
                    {
                        // The clone is made under an inactive holder so it starts inactive, which
                        // keeps its components from waking while they are stripped below.
                        var holder = new GameObject("AxeStuckTemp");
                        holder.SetActive(false);
                        stuckVisual = UnityEngine.Object.Instantiate(sourcePrefab, holder.transform);
                        stuckVisual.name = "ClimbingAxe_LodgedVisual";
                        // The copy keeps only its visuals: colliders, rigidbodies, item, prop and
                        // handhold components are destroyed immediately, before it is ever
                        // activated.
                        foreach (Collider c in stuckVisual.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
                        foreach (Rigidbody rb in stuckVisual.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
                        foreach (Item_Object io in stuckVisual.GetComponentsInChildren<Item_Object>(true)) UnityEngine.Object.DestroyImmediate(io);
                        foreach (CL_Prop cp in stuckVisual.GetComponentsInChildren<CL_Prop>(true)) UnityEngine.Object.DestroyImmediate(cp);
                        foreach (CL_Handhold ch in stuckVisual.GetComponentsInChildren<CL_Handhold>(true)) UnityEngine.Object.DestroyImmediate(ch);
                        // Strip the "Scan_Target" children from the clone.
                        var toRemove = new List<Transform>();
                        foreach (Transform t in stuckVisual.GetComponentsInChildren<Transform>(true))
                        {
                            if (t == null || t.gameObject == null) continue;
                            if (t.gameObject.name.StartsWith("Scan_Target")) toRemove.Add(t);
                        }
                        foreach (Transform t in toRemove) if (t != null) UnityEngine.Object.DestroyImmediate(t.gameObject);

                        // The built-in Ignore Raycast layer keeps the visual out of default
                        // physics raycasts.
                        int ignoreLayer = LayerMask.NameToLayer("Ignore Raycast");
                        foreach (Transform t in stuckVisual.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = ignoreLayer;
                        Plugin.ApplyGameShader(stuckVisual);

                        Transform parent = WorldLoader.GetCurrentLevelParentRoot();
                        stuckVisual.transform.SetParent(parent, false);
                        // Offsets the visual 0.05 units off the surface along the hit normal.
                        stuckVisual.transform.position = hit.point + hit.normal * 0.05f;
                        // Orient the visual along the camera-to-hit direction,
                        // tilted about the horizontal right axis.
                        Camera cam = Camera.main;
                        // E.g. a camera at the origin and a hit at (0,0,2) give direction (0,0,1).
                        // Without a camera, or when the direction is near zero, the axe faces into
                        // the surface along the negated normal.
                        Vector3 stuckLookDirection = cam != null
                            ? (hit.point - cam.transform.position).normalized
                            : -hit.normal;
                        if (stuckLookDirection.sqrMagnitude < 0.001f)
                            stuckLookDirection = -hit.normal;
                        // For look (0,0,1) the cross with up is (-1,0,0). Looking straight up or
                        // down gives zero, so world right is used instead.
                        Vector3 stuckRight = Vector3.Cross(stuckLookDirection, Vector3.up).normalized;
                        if (stuckRight.sqrMagnitude < 0.001f) stuckRight = Vector3.right;
                        Quaternion stuckBaseCam = Quaternion.LookRotation(stuckLookDirection)
                            * Quaternion.Euler(Plugin.LodgedAxeEulerOffset);
                        Quaternion stuckHandleTilt = Quaternion.AngleAxis(Plugin.LodgedAxeHandleTiltDegrees, stuckRight);
                        // The base camera-facing pose from the fixed offset is then tilted 15
                        // degrees about the right axis to angle the handle.
                        stuckVisual.transform.rotation = stuckHandleTilt * stuckBaseCam;
                        // Keep the visual following the hit collider.
                        stuckVisual.AddComponent<UT_SoftParent>().Initialize(hit.collider.transform);
                        stuckVisual.SetActive(true);
                        // Destroying the holder is safe since the visual was re-parented to the
                        // level root or, if none, to the scene root.
                        UnityEngine.Object.Destroy(holder);
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("Stuck-axe visual spawn failed: " + e.Message); }

                // The hit normal flattened onto the horizontal plane; e.g. a wall normal (1,0.5,0)
                // gives (1,0,0). A floor or ceiling flattens to zero, so the negated flattened
                // camera forward, or else world forward, is used.
                Vector3 normalizedNormal = Vector3.ProjectOnPlane(hit.normal, Vector3.up).normalized;
                if (normalizedNormal.sqrMagnitude < 0.001f)
                {
                    Camera cam = Camera.main;
                    Vector3 forward = cam != null ? -Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized : Vector3.forward;
                    normalizedNormal = forward.sqrMagnitude > 0.001f ? forward : Vector3.forward;
                }

                // stuckVisual is null here if the visual could not be spawned; the placeholder is
                // registered either way.
                AxeModHandler.RegisterHandhold(axe, placeholder.gameObject, stuckVisual, normalizedNormal);

                // Grab the placeholder, then lock the hand.
                try { axe.hand.GrabHold(placeholder.transform, hit.point, null); axe.hand.lockHand = true; }
                catch (Exception e) { Plugin.Log.LogWarning("GrabHold failed: " + e.Message); }
            }
            catch (Exception e) { Plugin.Log.LogError($"SpawnTempHandhold failed: {e}"); }
        }
    }
}
