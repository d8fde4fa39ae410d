/*
 * Runs the climbing axe's runtime state from one MonoBehaviour. Static tables hold lodged axes,
 * lodges queued to fire after a delay, pending auto-releases and each axe item's last use time,
 * and public static methods let other code fill and drain them. Update adds starting axes, fires
 * due lodges and releases, hooks the player's jump once, regenerates idle durability and serves
 * the F8/F10 debug keys, while LateUpdate ends lodges whose axe, handhold or grip has gone. Every
 * lodge ends through EndLodgeAndTick, which frees the hand, restores visuals and takes one
 * durability point, removing the item at zero. Before the main camera renders, held axes get the
 * axe mesh, texture and sprite plus a wear tint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ClimbingAxesMod
{
    // MonoBehaviour that tracks lodged axes, durability regen and the held axe's visuals.
    public class AxeModHandler : MonoBehaviour
    {
        /// <summary>
        /// One lodge per melee hand item. The table is static, so the static API and the instance's
        /// Update/LateUpdate share it, and it is emptied only by EndLodgeAndTick.
        /// </summary>
        private static readonly Dictionary<HandItem_Melee, ActiveLodge> _activeLodges = new Dictionary<HandItem_Melee, ActiveLodge>();
        /// <summary>
        /// Lodges waiting for their fire time. ProcessPendingLodges hands each due entry to
        /// AxeHitPatch.DoLodgeNow.
        /// </summary>
        private static readonly Dictionary<HandItem_Melee, PendingLodge> _pendingLodges = new Dictionary<HandItem_Melee, PendingLodge>();
        /// <summary>
        /// Entries are added only by MarkAxeUsedNow, and regen only looks at items in this table,
        /// so an axe that was never used never regenerates.
        /// </summary>
        private static readonly Dictionary<Item, float> _lastUseTime = new Dictionary<Item, float>();
        private static readonly MaterialPropertyBlock _mpb = new MaterialPropertyBlock();
        /// <summary>
        /// The property id is resolved once, so per-frame tinting avoids a string lookup for every
        /// material.
        /// </summary>
        private static readonly int _colorId = Shader.PropertyToID("_Color");

        /// <summary>
        /// This is a struct, so values read from the dictionary are copies, and changing a lodge
        /// means writing a new value back under its key.
        /// </summary>
        private struct ActiveLodge
        {
            /// <summary>
            /// The GameObject whose CL_Handhold component is compared against hand.handhold to find
            /// out whether the hand still grips this lodge.
            /// </summary>
            public GameObject handhold;
            /// <summary>
            /// Tinted like the held axe while lodged and destroyed when the lodge ends.
            /// </summary>
            public GameObject stuckVisual;
            public bool firstPersonHidden;
            // The hand registered with this lodge — stored explicitly so cleanup works
            // even if the player has removed the weapon or the hand slot has been recycled.
            public ENT_Player.Hand hand;
            /// <summary>
            /// The Item whose durability is ticked on release. It is kept separately so the tick
            /// still happens after the axe component is gone.
            /// </summary>
            public Item axeItem;
            // Surface normal at the impact point, handed out by GetWallNormalForHand.
            // Zero if we couldn't capture it.
            public Vector3 wallNormal;
        }

        private struct PendingLodge
        {
            /// <summary>
            /// An absolute Time.time value, not a remaining delay.
            /// </summary>
            public float fireAt;
            /// <summary>
            /// The raycast hit is kept whole so the delayed lodge is placed where the swing
            /// originally struck.
            /// </summary>
            public RaycastHit hit;
        }

        /// <summary>
        /// Maps an axe to the absolute time at which ProcessPendingAutoReleases calls StopUse on
        /// it.
        /// </summary>
        private static readonly Dictionary<HandItem_Melee, float> _pendingAutoReleases = new Dictionary<HandItem_Melee, float>();

        /// <summary>
        /// A per-instance flag that stops _OnJump from getting a second subscription.
        /// </summary>
        private bool _jumpHookInstalled;
        /// <summary>
        /// The next time regen may run, which throttles the regen scan to once per second.
        /// </summary>
        private float _nextRegenCheck;
        private static bool _debugLoggingEnabled;
        private float _nextDebugLogAt;
        /// <summary>
        /// A negative value means no starting-item add is scheduled, and a positive value is the
        /// absolute time to add them.
        /// </summary>
        private float _startingItemsAddAt = -1f;

        // Hook onPreCull while enabled and unhook when disabled so no stale
        // delegates stay attached.
        private void OnEnable()
        {
            // onPreCull fires for every camera every frame. OnCameraPreCull filters it down to the
            // main one.
            Camera.onPreCull += OnCameraPreCull;
        }

        private void OnDisable()
        {
            Camera.onPreCull -= OnCameraPreCull;
        }

        private void OnCameraPreCull(Camera cam)
        {
            // Other cameras are skipped, so the visual swap and tint run only ahead of the main
            // camera's render.
            if (cam != Camera.main) return;
            UpdateHeldAxeVisuals();
        }

        // Darken held axes by wear and re-apply our mesh, materials and sprite
        // each frame, since equipping can restore the stock visuals.
        private void UpdateHeldAxeVisuals()
        {
            ENT_Player player = ENT_Player.playerObject;
            if (player == null || player.hands == null) return;

            foreach (var hand in player.hands)
            {
                // A plain reference check, because the hand entries are checked as ordinary
                // objects rather than through Unity's null comparison.
                if ((object)hand == null) continue;

                HandItem handItem = hand.GetHandItem();
                // The null-conditional chain lets empty hands and items without the axe tag fall
                // through to continue.
                if (handItem?.item?.itemTag != Plugin.ItemTag) continue;

                int durability = Plugin.GetDurability(handItem.item);
                // Wear is the fraction of durability lost. At half of StartingDurability, wear is
                // 0.5 and the tint is mid grey (0.5, 0.5, 0.5); at full durability the tint is
                // white and the axe looks unchanged.
                float wear = 1f - Mathf.Clamp01(durability / (float)Plugin.StartingDurability);
                Color tint = Color.Lerp(Color.white, Color.black, wear);

                SwapHandItemMeshIfNeeded(handItem);
                SwapHandItemWeaponSpriteIfNeeded(handItem);
                ApplyTintToHierarchy(handItem.gameObject, tint);

                var melee = handItem as HandItem_Melee;
                // The stuck visual is only tinted while the lodge's handhold still exists, so a
                // lodge that LateUpdate is about to clear is left alone.
                if ((object)melee != null && _activeLodges.TryGetValue(melee, out var lodge) && lodge.handhold != null)
                {
                    ApplyTintToHierarchy(lodge.stuckVisual, tint);
                }
            }
        }

        /// <summary>
        /// Scans the active lodges for the one whose CL_Handhold is the handhold this hand grips
        /// and returns that lodge's stored normal. It returns Vector3.zero for a null hand, no
        /// match, or a normal that was never captured, so callers must treat zero as unknown.
        /// </summary>
        public static Vector3 GetWallNormalForHand(ENT_Player.Hand hand)
        {
            if ((object)hand == null) return Vector3.zero;

            foreach (var kv in _activeLodges)
            {
                var lodge = kv.Value;
                if (lodge.handhold == null) continue;
                var handhold = lodge.handhold.GetComponent<CL_Handhold>();
                if (hand.handhold == handhold) return lodge.wallNormal;
            }
            return Vector3.zero;
        }

        /// <summary>
        /// Queuing again for the same axe replaces the earlier entry. For example, a delay of 0.2
        /// at time 10 fires on the first Update at or after 10.2.
        /// </summary>
        public static void QueuePendingLodge(HandItem_Melee axe, RaycastHit hit, float delay)
        {
            if (axe == null) return;
            _pendingLodges[axe] = new PendingLodge { fireAt = Time.time + delay, hit = hit };
        }

        /// <summary>
        /// Removing an axe that has nothing queued is a no-op.
        /// </summary>
        public static void CancelPendingLodge(HandItem_Melee axe)
        {
            if (axe == null) return;
            _pendingLodges.Remove(axe);
        }

        public static bool HasActiveLodge(HandItem_Melee axe) => axe != null && _activeLodges.ContainsKey(axe);

        /// <summary>
        /// Stamping the time restarts the axe's regen wait and, on first use, enrolls the item in
        /// regen tracking.
        /// </summary>
        public static void MarkAxeUsedNow(Item axeItem)
        {
            if ((object)axeItem == null) return;
            _lastUseTime[axeItem] = Time.time;
        }

        public static bool HasPendingAutoRelease(HandItem_Melee axe) => axe != null && _pendingAutoReleases.ContainsKey(axe);

        /// <summary>
        /// Rescheduling overwrites the previous release time instead of adding a second one.
        /// </summary>
        public static void ScheduleAutoRelease(HandItem_Melee axe, float delay)
        {
            if (axe == null) return;
            _pendingAutoReleases[axe] = Time.time + delay;
        }

        /// <summary>
        /// Drops any queued lodge so it cannot re-lodge the axe afterwards, then ends the current
        /// lodge. It returns true when that release broke the axe but leaves removing the item to
        /// the caller, unlike DislodgeAxe.
        /// </summary>
        public static bool DislodgeAndReportBreak(HandItem_Melee axe)
        {
            if (axe == null) return false;
            _pendingLodges.Remove(axe);
            return EndLodgeAndTick(axe);
        }

        /// <summary>
        /// The first-person axe is hidden before the entry is stored. An existing lodge under the
        /// same axe key is replaced without being torn down.
        /// </summary>
        public static void RegisterHandhold(HandItem_Melee axe, GameObject handhold, GameObject stuckVisual, Vector3 wallNormal)
        {
            SetFirstPersonAxeVisible(axe, false);
            _activeLodges[axe] = new ActiveLodge
            {
                handhold = handhold,
                stuckVisual = stuckVisual,
                firstPersonHidden = true,
                hand = axe.hand,
                axeItem = axe.item,
                wallNormal = wallNormal
            };
            // This runs after the entry is stored, and the new axe's own key is skipped inside, so
            // only the other hand's lodge is released.
            AutoDislodgeOtherHand(axe);
        }

        // Release any lodge held by a different hand than the one that just lodged.
        private static void AutoDislodgeOtherHand(HandItem_Melee currentAxe)
        {
            if (currentAxe == null || (object)currentAxe.hand == null) return;

            // The list is only allocated when something needs releasing.
            List<HandItem_Melee> toRelease = null;
            foreach (var kv in _activeLodges)
            {
                if (kv.Key == currentAxe) continue;
                if ((object)kv.Value.hand == null) continue;
                // Lodges on the same hand, and lodges with no recorded hand, are kept.
                if ((object)kv.Value.hand == (object)currentAxe.hand) continue;
                (toRelease ??= new List<HandItem_Melee>()).Add(kv.Key);
            }

            if (toRelease != null)
            {
                // Releases happen after the loop because DislodgeAxe removes entries from
                // _activeLodges, and changing the dictionary during enumeration would throw.
                foreach (var axe in toRelease) DislodgeAxe(axe);
            }
        }

        /// <summary>
        /// Clears any queued lodge, ends the active one at the cost of one durability point, and
        /// removes the item from the hand if that broke it. A failure in RemoveItem is logged
        /// rather than thrown.
        /// </summary>
        public static void DislodgeAxe(HandItem_Melee axe)
        {
            if (axe != null) _pendingLodges.Remove(axe);
            if (EndLodgeAndTick(axe) && axe != null)
            {
                try { axe.RemoveItem(); }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"RemoveItem on break failed: {ex.Message}");
                }
            }
        }

        // Tear down a lodge and take one point of durability. Returns true when the axe broke.
        private static bool EndLodgeAndTick(HandItem_Melee axe)
        {
            // With no active lodge nothing changes and no durability is taken, so calling this
            // twice costs only one point.
            if (!_activeLodges.TryGetValue(axe, out var lodge)) return false;

            // Captured before anything is destroyed, because the break sound plays only if the
            // lodge still had a live handhold.
            bool hadHandhold = lodge.handhold != null;

            if ((object)lodge.hand != null)
            {
                // The hand is unlocked before DropHand so the drop can actually free it.
                lodge.hand.lockHand = false;
                try { lodge.hand.DropHand(false); }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"DropHand failed during cleanup: {ex.Message}");
                }
            }

            ENT_Player player = ENT_Player.playerObject;
            if (player != null && (object)lodge.hand != null)
            {
                try
                {
                    // The hand id indexes the player's per-hand grab-anywhere arrays. Both are
                    // bounds-checked, so an id past their length skips cleanup instead of
                    // throwing.
                    int id = lodge.hand.id;
                    // The field is read by reflection. The as cast gives null when the field is
                    // missing or has another type, and that case is skipped.
                    var hits = AxeHitPatch._grabAnywhereHitField?.GetValue(player) as Transform[];
                    if (hits != null && id < hits.Length) hits[id] = null;
                    if (player.grabAnywhereFakeHandholds != null
                        && id < player.grabAnywhereFakeHandholds.Length
                        && player.grabAnywhereFakeHandholds[id] != null)
                    {
                        // Deactivating the player's fake handhold for this hand keeps it from
                        // lingering after the axe lets go.
                        player.grabAnywhereFakeHandholds[id].gameObject.SetActive(false);
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"grabAnywhere cleanup failed: {ex.Message}");
                }
            }

            if (lodge.stuckVisual != null) Destroy(lodge.stuckVisual);
            if (axe != null) SetFirstPersonAxeVisible(axe, true);
            // The entry is removed only after cleanup, so a throw in the visual steps would leave
            // it in place for LateUpdate to retry.
            _activeLodges.Remove(axe);

            if ((object)lodge.axeItem != null)
            {
                // Marking the use here restarts the regen wait from the moment of release.
                MarkAxeUsedNow(lodge.axeItem);
                // For example, durability 5 becomes 4 and the lodge ends normally, while
                // durability 1 becomes 0 and is clamped and reported as a break.
                int remaining = Plugin.GetDurability(lodge.axeItem) - 1;
                if (remaining <= 0)
                {
                    Plugin.SetDurability(lodge.axeItem, 0);
                    if (hadHandhold && Plugin.AxeBreakClip != null)
                    {
                        Camera cam = Camera.main;
                        Vector3 at = cam != null ? cam.transform.position : Vector3.zero;
                        // The sound plays at the camera, or at the origin when there is no main
                        // camera.
                        AudioSource.PlayClipAtPoint(Plugin.AxeBreakClip, at);
                    }
                    return true;
                }
                Plugin.SetDurability(lodge.axeItem, remaining);
            }
            return false;
        }

        /// <summary>
        /// Used by LateUpdate after EndLodgeAndTick has already reported a break. It only clears
        /// the queue and removes the item, with no second durability tick.
        /// </summary>
        private static void FinalizeBreak(HandItem_Melee axe)
        {
            if (axe == null) return;
            _pendingLodges.Remove(axe);
            try { axe.RemoveItem(); }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"FinalizeBreak RemoveItem failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Order matters within the frame. Starting items come first, then due lodges are fired
        /// before auto-releases are checked, then the jump hook, regen and debug logging run.
        /// </summary>
        private void Update()
        {
            // The add is scheduled one second after the flag is first seen, and only one schedule
            // is made while it is pending.
            if (InventoryInitPatch.needsStartingItems && _startingItemsAddAt < 0f)
            {
                _startingItemsAddAt = Time.time + 1.0f;
            }

            if (_startingItemsAddAt > 0f && Time.time >= _startingItemsAddAt)
            {
                TryAddStartingItems();
                // The flag and stored inventory are cleared even when TryAddStartingItems returned
                // early, so the add is attempted once per request.
                InventoryInitPatch.needsStartingItems = false;
                InventoryInitPatch.pendingInventory = null;
                _startingItemsAddAt = -1f;
            }

            ProcessPendingLodges();
            ProcessPendingAutoReleases();

            // One-time hook for jump dislodge.
            HookPlayerJumpIfNeeded();

            ProcessDurabilityRegen();
            ProcessDebugLogging();

            // F10 test-spawn
            if (Input.GetKeyDown(KeyCode.F10))
            {
                SpawnTestAxe();
            }

            // F8 toggles the on-disk debug logger.
            if (Input.GetKeyDown(KeyCode.F8))
            {
                // Turning logging on starts a new file with a time-stamped banner. Turning it off
                // only logs the OFF line.
                _debugLoggingEnabled = !_debugLoggingEnabled;
                // Fresh file each time logging is turned on so you don't
                // have to manually delete the old log before a new session.
                if (_debugLoggingEnabled)
                    DbgReset($"[AxeDbg] session start {DateTime.Now:HH:mm:ss}");
                DbgLine($"[AxeDbg] logging {(_debugLoggingEnabled ? "ON" : "OFF")}");
            }
        }


        // ── Debug: per-frame hand-state dump (opt-in via F8) ──────────────
        // Writes to the log file below as well as the BepInEx log.

        private static readonly string _debugLogPath =
            @"H:\WhiteKnuckleMOD\axe_debug.log";

        /// <summary>
        /// Writes at warning level so the line shows in the plugin log. A failed file append is
        /// ignored and does not stop logging.
        /// </summary>
        private static void DbgLine(string line)
        {
            Plugin.Log.LogWarning(line);
            try { File.AppendAllText(_debugLogPath, line + Environment.NewLine); }
            catch { /* swallow — debug-only. */ }
        }

        // Reset the log on every toggle so you get a fresh file
        // each time you turn debugging on.
        private static void DbgReset(string banner)
        {
            // WriteAllText overwrites the file, which is how each logging session starts empty.
            try { File.WriteAllText(_debugLogPath, banner + Environment.NewLine); }
            catch { /* swallow */ }
        }

        /// <summary>
        /// Player fields read by reflection. If a field is not found the FieldInfo is null, and the
        /// ?. reads below fall back to false and zero.
        /// </summary>
        private static FieldInfo _hasHitField = AccessTools.Field(typeof(ENT_Player), "hasHit");
        private static FieldInfo _hitNormalField = AccessTools.Field(typeof(ENT_Player), "hitNormal");

        private void ProcessDebugLogging()
        {
            if (!_debugLoggingEnabled) return;
            // Together with the next line, this limits dumps to one every 0.25 s of game time.
            if (Time.time < _nextDebugLogAt) return;
            // 4 Hz is plenty to see the state machine; faster just floods the log.
            _nextDebugLogAt = Time.time + 0.25f;

            ENT_Player player = ENT_Player.playerObject;
            if (player == null || player.hands == null) return;

            // Camera forward + player position let us triangulate where each
            // hand's holdPosition sits in world space.
            Vector3 camFwd = Camera.main != null ? Camera.main.transform.forward : Vector3.zero;
            Vector3 playerPos = player.transform.position;
            Vector3 playerVel = Vector3.zero;
            try
            {
                // Velocity comes from the CharacterController when there is one, and stays zero
                // otherwise or if reading it throws.
                playerVel = player.GetComponent<CharacterController>()?.velocity ?? Vector3.zero;
            }
            catch {}

            for (int i = 0; i < player.hands.Length; i++)
            {
                var hand = player.hands[i];
                if (hand == null) continue;

                string heldName = "free";
                bool isAxe = false;
                if (hand.handhold != null)
                {
                    string n = hand.handhold.gameObject.name;
                    // An axe handhold is recognised only by its GameObject name, so renaming that
                    // object would label axe holds as VANILLA here.
                    isAxe = (n == "ClimbingAxe_Handhold");
                    heldName = isAxe ? "AXE " : "VANILLA";
                    heldName += $"({n})";
                }

                if (hand.handhold != null)
                {
                    // holdPosition is local to holdTarget, so it is transformed to world space.
                    // Without a target the hold point logs as zero.
                    Vector3 holdWorld = hand.holdTarget != null
                        ? hand.holdTarget.TransformPoint(hand.holdPosition)
                        : Vector3.zero;
                    Vector3 delta = holdWorld - playerPos;

                    bool hasHit = false;
                    Vector3 hitN = Vector3.zero;
                    try
                    {
                        // The reflected values come back boxed, and a missing field yields the
                        // false and zero defaults.
                        hasHit = (bool)(_hasHitField?.GetValue(player) ?? false);
                        hitN = (Vector3)(_hitNormalField?.GetValue(player) ?? Vector3.zero);
                    }
                    catch { /* fall through with zeros */ }

                    var hh = hand.handhold;
                    DbgLine(
                        $"[AxeDbg] h{i} {heldName} | " +
                        $"player={F(playerPos)} vel={F(playerVel)} camFwd={F(camFwd)} | " +
                        $"holdWorld={F(holdWorld)} Δy={delta.y:F2} Δmag={delta.magnitude:F2} | " +
                        $"hasHit={hasHit} hitN={F(hitN)} | " +
                        $"climbMult={hh.climbMult:F2} active={hh.active} " +
                        $"layer={hh.gameObject.layer}"
                    );
                }
            }
        }

        /// <summary>
        /// Formats to two decimals, for example (1.00,-0.50,2.25).
        /// </summary>
        private static string F(Vector3 v) => $"({v.x:F2},{v.y:F2},{v.z:F2})";

        private static string TagSummary(ObjectTagger t)
        {
            if (t == null || t.tags == null) return "-";
            return string.Join(",", t.tags);
        }

        // Passive durability regen: every 60 s of idle time, +1 up to 30.
        // Axes that are currently lodged are skipped.
        private void ProcessDurabilityRegen()
        {
            // The scan is throttled to once a second, while the per-axe wait is
            // RegenIntervalSeconds.
            if (Time.time < _nextRegenCheck) return;
            _nextRegenCheck = Time.time + 1f;
            if (_lastUseTime.Count == 0) return;

            // Items of currently lodged axes are collected so they are not regenerated while in
            // use.
            HashSet<Item> heldAxes = null;
            if (_activeLodges.Count > 0)
            {
                heldAxes = new HashSet<Item>();
                foreach (var lodge in _activeLodges.Values)
                {
                    if (lodge.axeItem != null) heldAxes.Add(lodge.axeItem);
                }
            }

            List<Item> staleKeys = null;
            // The keys are snapshotted because the loop assigns _lastUseTime[axe], and writing to
            // the dictionary during enumeration invalidates the enumerator.
            var snapshot = new List<Item>(_lastUseTime.Keys);
            foreach (var axe in snapshot)
            {
                // Destroyed items are gathered and removed after the loop.
                if (axe == null) { (staleKeys ??= new List<Item>()).Add(axe); continue; }
                if (heldAxes != null && heldAxes.Contains(axe)) continue;
                // For example, with an interval of 60 and a last use at 100, the first point comes
                // back at the first check at or after 160.
                if (Time.time - _lastUseTime[axe] < Plugin.RegenIntervalSeconds) continue;
                int current = Plugin.GetDurability(axe);
                if (current >= Plugin.StartingDurability) continue;
                Plugin.SetDurability(axe, current + 1);
                // The stamp is reset after each point, so the next one needs another full
                // interval, around 220 in the example above.
                _lastUseTime[axe] = Time.time;
            }
            if (staleKeys != null)
                foreach (var k in staleKeys) _lastUseTime.Remove(k);
        }

        // Subscribe to ENT_Player._OnJump exactly once after the player exists.
        private void HookPlayerJumpIfNeeded()
        {
            if (_jumpHookInstalled) return;
            ENT_Player player = ENT_Player.playerObject;
            if (player == null) return;
            // The player may not exist yet, so this retries every Update until the subscription
            // succeeds.
            player._OnJump += OnPlayerJumped;
            _jumpHookInstalled = true;
        }

        // Any active axe lodge releases when the player jumps.
        private void OnPlayerJumped()
        {
            if (_activeLodges.Count == 0) return;

            // The keys are copied because DislodgeAxe removes entries while this loop runs.
            var toRemove = new List<HandItem_Melee>(_activeLodges.Keys);
            foreach (var axe in toRemove)
            {
                DislodgeAxe(axe);
            }
        }

        private void ProcessPendingAutoReleases()
        {
            if (_pendingAutoReleases.Count == 0) return;

            List<HandItem_Melee> fire = null;
            List<HandItem_Melee> stale = null;
            foreach (var kv in _pendingAutoReleases)
            {
                var axe = kv.Key;
                // Axes that are destroyed or inactive lose their pending release without StopUse
                // being called.
                if (axe == null || !axe.gameObject.activeInHierarchy)
                {
                    (stale ??= new List<HandItem_Melee>()).Add(axe);
                    continue;
                }
                // The release is due once the game time reaches the stored absolute time.
                if (Time.time >= kv.Value)
                    (fire ??= new List<HandItem_Melee>()).Add(axe);
            }
            if (stale != null)
                foreach (var a in stale) _pendingAutoReleases.Remove(a);

            if (fire != null)
            {
                foreach (var axe in fire)
                {
                    // The entry is removed before StopUse, so a throwing StopUse is not retried
                    // every frame.
                    _pendingAutoReleases.Remove(axe);
                    try { axe.StopUse(); }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning($"Auto-release StopUse failed: {ex.Message}");
                    }
                }
            }
        }

        private void ProcessPendingLodges()
        {
            if (_pendingLodges.Count == 0) return;

            List<HandItem_Melee> readyToFire = null;
            List<HandItem_Melee> stale = null;

            foreach (var kv in _pendingLodges)
            {
                var axe = kv.Key;
                var pending = kv.Value;

                // Destroyed or inactive axes lose their queued lodge instead of firing it.
                if (axe == null || !axe.gameObject.activeInHierarchy)
                {
                    (stale ??= new List<HandItem_Melee>()).Add(axe);
                    continue;
                }
                if (Time.time >= pending.fireAt)
                    (readyToFire ??= new List<HandItem_Melee>()).Add(axe);
            }

            if (stale != null)
            {
                foreach (var a in stale) _pendingLodges.Remove(a);
            }

            if (readyToFire != null)
            {
                foreach (var axe in readyToFire)
                {
                    // The entry is taken out before DoLodgeNow runs, so each queued lodge fires at
                    // most once, and a lodge queued during DoLodgeNow is kept for a later frame.
                    if (_pendingLodges.TryGetValue(axe, out var pending))
                    {
                        _pendingLodges.Remove(axe);
                        AxeHitPatch.DoLodgeNow(axe, pending.hit);
                    }
                }
            }
        }

        /// <summary>
        /// Ends lodges that no longer hold: the axe is gone or inactive, the handhold is destroyed,
        /// or the axe's hand grips a different handhold while the axe is not in use.
        /// </summary>
        private void LateUpdate()
        {
            if (_activeLodges.Count == 0) return;

            List<HandItem_Melee> staleKeys = null;
            foreach (var kv in _activeLodges)
            {
                var axe = kv.Key;
                var lodge = kv.Value;
                if (axe == null || lodge.handhold == null)
                {
                    (staleKeys ??= new List<HandItem_Melee>()).Add(axe);
                    continue;
                }
                if (!axe.gameObject.activeInHierarchy)
                {
                    (staleKeys ??= new List<HandItem_Melee>()).Add(axe);
                    continue;
                }

                // The hand has let go of the axe handhold.
                var currentHandhold = (axe.hand != null) ? axe.hand.handhold : null;
                // The check only applies when the axe still has a hand. An axe with no hand is
                // left lodged here.
                if (axe.hand != null && currentHandhold != lodge.handhold.GetComponent<CL_Handhold>())
                {
                    // While the axe is used, a mismatch is tolerated and checked again next frame.
                    if (axe.used)
                    {
                        // Brief transient drift during "used" state — leave for the next frame.
                        continue;
                    }
                    (staleKeys ??= new List<HandItem_Melee>()).Add(axe);
                    continue;
                }

            }

            // Each stale lodge costs one durability point through EndLodgeAndTick, the same as a
            // manual release.
            if (staleKeys != null)
            {
                foreach (var k in staleKeys)
                {
                    _pendingLodges.Remove(k);
                    // EndLodgeAndTick cleans up and takes durability; if that broke
                    // the axe, FinalizeBreak removes the item.
                    bool reportedBreak = EndLodgeAndTick(k);
                    if (reportedBreak) FinalizeBreak(k);
                }
            }
        }

        // Swap the mesh and materials of the held item for the axe prefab's,
        // and re-apply the axe texture.
        private static Mesh _cachedAxeMesh;
        /// <summary>
        /// Built once and shared by every held axe, so there is a single set of cached materials.
        /// </summary>
        private static Material[] _cachedAxeMaterials;

        /// <summary>
        /// If the prefab has no mesh the cache stays empty and building is retried on the next
        /// call.
        /// </summary>
        private static void SwapHandItemMeshIfNeeded(HandItem hi)
        {
            if (hi == null || Plugin.AxePrefab == null) return;

            // Build the cache lazily on first call.
            if (_cachedAxeMesh == null)
            {
                var prefabMf = Plugin.AxePrefab.GetComponentInChildren<MeshFilter>(true);
                var prefabMr = prefabMf == null ? null : prefabMf.GetComponent<MeshRenderer>();
                if (prefabMf == null || prefabMf.sharedMesh == null) return;
                _cachedAxeMesh = prefabMf.sharedMesh;

                if (prefabMr != null)
                {
                    var stockMats = prefabMr.sharedMaterials;
                    _cachedAxeMaterials = new Material[stockMats.Length];
                    // Falls back to Unlit/Texture when the first shader is not found. If neither
                    // exists, the copied materials keep their original shader.
                    Shader stockShader = Shader.Find("Dark Machine/SHDR_Base")
                                         ?? Shader.Find("Unlit/Texture");
                    for (int m = 0; m < stockMats.Length; m++)
                    {
                        if (stockMats[m] == null) continue;
                        var mat = new Material(stockMats[m]);
                        if (stockShader != null)
                        {
                            // The texture is read before the shader change and set again after it,
                            // so the copy keeps its texture whenever the new shader has _MainTex.
                            var tex = mat.HasProperty("_MainTex") ? mat.GetTexture("_MainTex") : null;
                            mat.shader = stockShader;
                            if (tex != null && mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
                        }
                        _cachedAxeMaterials[m] = mat;
                    }
                }
            }

            var filters = hi.GetComponentsInChildren<MeshFilter>(true);
            foreach (var mf in filters)
            {
                if (mf == null) continue;

                // The mesh is reassigned only when it differs from the cached one, which means the
                // game has put the stock visuals back.
                bool restored = mf.sharedMesh != _cachedAxeMesh;
                if (restored)
                    mf.sharedMesh = _cachedAxeMesh;

                var mr = mf.GetComponent<MeshRenderer>();
                if (mr == null) continue;

                // Materials are reset only together with the mesh, so frames where nothing was
                // restored keep the materials the renderer already has.
                if (restored && _cachedAxeMaterials != null && _cachedAxeMaterials.Length > 0)
                {
                    // All hand items share the same cached materials, so the texture set below
                    // applies to all of them. They go back only with the mesh, so the tinted
                    // copies made from them are kept rather than made anew each frame.
                    mr.sharedMaterials = _cachedAxeMaterials;
                }

                // Re-apply our texture on every material that has one.
                if (Plugin.AxeTexture != null)
                {
                    // The texture is pushed every call onto whichever materials the renderer
                    // currently holds.
                    var mats = mr.sharedMaterials;
                    for (int m = 0; m < mats.Length; m++)
                    {
                        if (mats[m] == null) continue;
                        if (mats[m].HasProperty("_MainTex"))
                            mats[m].SetTexture("_MainTex", Plugin.AxeTexture);
                    }
                }
            }
        }

        // Swap the weapon SpriteRenderers' sprite ("Sprite" / "ChargeSprite") for our axe.
        private static void SwapHandItemWeaponSpriteIfNeeded(HandItem hi)
        {
            if (hi == null || Plugin.AxeHandSprite == null) return;

            // Inactive children are included, so sprites that are hidden now are already swapped
            // when they appear.
            var srs = hi.GetComponentsInChildren<SpriteRenderer>(true);
            foreach (var sr in srs)
            {
                if (sr == null) continue;

                var hierarchyName = sr.gameObject.name;
                // Only objects with these two exact names are changed. Other sprites on the hand
                // item stay as they are.
                if (hierarchyName != "Sprite" && hierarchyName != "ChargeSprite")
                    continue;

                // Skipping sprites that are already the axe sprite avoids a needless reassignment
                // each frame.
                if (sr.sprite == Plugin.AxeHandSprite) continue;
                sr.sprite = Plugin.AxeHandSprite;
            }
        }

        // Push a tint color onto every material in the hierarchy that has a _Color property.
        private static void ApplyTintToHierarchy(GameObject root, Color tint)
        {
            if (root == null) return;
            // Inactive renderers are included so hidden parts show the right tint as soon as they
            // appear.
            var renderers = root.GetComponentsInChildren<Renderer>(true);
            foreach (var r in renderers)
            {
                var mats = r.materials; // auto-instances on first access
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    // Materials without a _Color property are skipped instead of getting a
                    // property they do not use.
                    if (!mats[i].HasProperty(_colorId)) continue;
                    mats[i].SetColor(_colorId, tint);
                }
            }
        }

        private static void SetFirstPersonAxeVisible(HandItem_Melee axe, bool visible)
        {
            if (axe == null) return;
            // Every renderer under the axe is toggled, inactive children included, so no part
            // stays visible while the axe appears stuck in the wall.
            var renderers = axe.GetComponentsInChildren<Renderer>(true);
            foreach (var r in renderers)
            {
                r.enabled = visible;
            }
        }

        // Put axes into the player's inventory until there are two.
        private void TryAddStartingItems()
        {
            // Uses the inventory stored by InventoryInitPatch and does nothing if none is stored.
            var inventory = InventoryInitPatch.pendingInventory;
            if (inventory == null) return;

            int existingAxes = 0;
            foreach (var bagItem in inventory.bagItems)
            {
                if (bagItem != null && bagItem.itemTag == Plugin.ItemTag) existingAxes++;
            }

            // Tops the bag up to two axes. With 0 existing it adds 2, with 1 it adds 1, and with 3
            // the Math.Max keeps the count at 0.
            int toAdd = Math.Max(0, 2 - existingAxes);
            for (int i = 0; i < toAdd; i++)
            {
                try
                {
                    var axeItem = Plugin.CreateAxeItem();
                    // The x offset is 0.15 × (i − 0.5), which places two axes at −0.075 and 0.075.
                    // A failed add is logged and the loop moves on to the next axe.
                    inventory.AddItemToInventoryScreen(new Vector3(0.15f * (i - 0.5f), 0.10f, 1.0f), axeItem, true, false);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"Failed to add starting axe {i}: {ex}");
                }
            }
        }

        // F10 test helper — spawns an axe pickup two units in front of the camera.
        private void SpawnTestAxe()
        {
            // The template is built on demand, and the spawn is abandoned with an error if it
            // still does not exist.
            Plugin.EnsureAxeTemplate();
            if (Plugin.AxeTemplate == null)
            {
                Plugin.Log.LogError("Test spawn: axe template unavailable");
                return;
            }

            Camera cam = Camera.main;
            if (cam == null) return;

            // The pickup is placed 2 units along the camera's forward direction.
            Vector3 pos = cam.transform.position + cam.transform.forward * 2.0f;
            GameObject spawned = Instantiate(Plugin.AxeTemplate.gameObject, pos, Quaternion.identity);
            // The clone is activated explicitly, because it follows the template's active state.
            spawned.SetActive(true);

            var itemObj = spawned.GetComponent<Item_Object>();
            if (itemObj != null)
            {
                // Each spawned pickup gets newly created item data instead of keeping the
                // template's.
                itemObj.itemData = Plugin.CreateAxeItem();
            }

            Plugin.Log.LogInfo($"Test axe spawned at {pos}");
        }
    }
}
