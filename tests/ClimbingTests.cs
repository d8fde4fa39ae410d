/*
 * Exercises the mod's climbing behaviour from start to finish. Each test starts from World.Reset,
 * equips axes in the player's hands, presses Use and steps simulated frames through EngineLoop. It
 * then checks the hands' grip state, the lodged copy in the level, the durability stored on the
 * item and the lines captured in World.Log. Sound, camera shake and debug output can be seen only
 * as text in that log, so the asserts match its exact wording. The World objects are static and
 * shared, so tests that turn the camera or add objects or components undo those changes
 * themselves.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ClimbingAxesMod.Tests
{
    // Swinging, lodging, releasing, wear and the debug keys, through the patched game and frames.
    public class ClimbingTests
    {
        /// <summary>
        /// Hand 0 of the shared static player, which is the same object in every test.
        /// </summary>
        private readonly ENT_Player.Hand first = World.Player.hands[0];

        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts with empty hands, no
        /// lodge and a cleared log.
        /// </summary>
        public ClimbingTests() => World.Reset();

        [Fact]
        public void AutoRelease_SwingsOnceHalfASecondAfterUse_UnlessTheAxeIsPutAway()
        {
            HandItem_Melee axe = World.Equip(0);
            axe.Use();
            // With the default 0.05 s step, Frames(0.45f) runs 9 frames (t = 0.025 to 0.425) and
            // the next Frames(0.1f) runs 2. The release is therefore expected after 0.45 s and by
            // 0.55 s of simulated time.
            World.Frames(0.45f);
            Assert.False(axe.used);
            World.Frames(0.1f);
            Assert.True(axe.used);
            World.Frames(1f);
            // After another second exactly one hit sound is logged, so the automatic release
            // swings only once.
            Assert.Single(Regex.Matches(World.Log.ToString(), "climbingaxe_hit_"));

            // A second Use, followed by one frame with the axe object inactive, must leave no
            // pending release: putting the axe away cancels the automatic swing.
            axe.Use();
            axe.gameObject.SetActive(false);
            World.Frames(0.05f);
            axe.gameObject.SetActive(true);
            Assert.False(AxeModHandler.HasPendingAutoRelease(axe));
        }

        [Fact]
        public void Hit_OnTheWallPlaysAHitSoundAndShakes_AMissIsSilent()
        {
            HandItem_Melee axe = World.Equip(0);
            World.Swing(axe);
            // The expected point lies on the wall's front face. The wall is centred at z = 3 with
            // a depth of 0.5, so its face is at z = 2.75, straight ahead of the camera at (0, 1.5,
            // 0). Either of the two hit clips may play.
            Assert.Matches(@"\[Audio\] climbingaxe_hit_[12]\.wav at \(0\.00, 1\.50, 2\.75\)", World.Log.ToString());
            Assert.Contains("[Camera] shake 0.025", World.Log.ToString());

            // Clears the captured log so the second swing's output is checked on its own.
            World.Log.GetStringBuilder().Clear();
            // Turning the camera 180 degrees about y aims the swing away from the wall. The
            // finally block puts the camera back because every test shares it.
            World.Camera.rotation = Quaternion.Euler(new Vector3(0, 180, 0));
            try { World.Swing(axe); }
            finally { World.Camera.rotation = Quaternion.identity; }
            Assert.DoesNotContain("[Audio]", World.Log.ToString());
        }

        [Fact]
        public void Lodge_GripsTheHitPointAndLeavesACopyThatFollowsTheWall()
        {
            // LodgeFirst equips both hands and swings the first axe, which lodges it in the wall.
            HandItem_Melee axe = World.LodgeFirst();
            Assert.Same(World.Player.grabAnywhereFakeHandholds[0], first.handhold);
            Assert.True(first.lockHand);
            // The hold position, mapped through the hold target into world space, has to equal the
            // hit point on the wall face.
            World.Near(new Vector3(0, 1.5f, 2.75f), first.holdTarget.TransformPoint(first.holdPosition));
            // Every renderer of the held axe, inactive ones included, is expected to be off while
            // the lodged copy stands in for it.
            Assert.All(axe.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
            GameObject visual = World.LodgedVisual();
            // The copy and all its children sit on layer 2, Unity's built-in Ignore Raycast layer.
            // It carries no collider, rigidbody, item or prop component, so it is only a visual.
            Assert.All(visual.GetComponentsInChildren<Transform>(true), t => Assert.Equal(2, t.gameObject.layer));
            Assert.Empty(visual.GetComponentsInChildren<Collider>(true));
            Assert.Empty(visual.GetComponentsInChildren<Rigidbody>(true));
            Assert.Empty(visual.GetComponentsInChildren<Item_Object>(true));
            Assert.Empty(visual.GetComponentsInChildren<CL_Prop>(true));
            // The copy sits 0.05 short of the face at z = 2.75, on the camera's side.
            World.Near(new Vector3(0, 1.5f, 2.7f), visual.transform.position);
            // A wall normal is reported only for the lodged hand, pointing back at the camera. The
            // second hand grips nothing and gives zero.
            Assert.Equal(new Vector3(0, 0, -1), AxeModHandler.GetWallNormalForHand(first));
            Assert.Equal(Vector3.zero, AxeModHandler.GetWallNormalForHand(World.Player.hands[1]));

            // The wall moves one unit right for a single frame and moves back with no frame after
            // it. The copy is still expected at x = 1, so it follows the wall during frames rather
            // than by being a child of the wall.
            World.Wall.position += Vector3.right;
            World.Frames(0.05f);
            World.Wall.position -= Vector3.right;
            World.Near(new Vector3(1, 1.5f, 2.7f), visual.transform.position);
        }

        [Fact]
        public void Lodge_NotOnDamageableOrHandholdSurfacesNorWithAFreeOtherHand()
        {
            HandItem_Melee axe = World.Equip(0);
            HandItem_Melee other = World.Equip(1);
            // Each refused case adds one blocking component to the wall, swings, then destroys the
            // component, so each case tests a single condition. The first blocker is a Damageable
            // tag.
            var tagger = World.Wall.gameObject.AddComponent<ObjectTagger>();
            tagger.tags.Add("Damageable");
            World.Swing(axe);
            Object.Destroy(tagger);
            Assert.Null(first.handhold);

            // A handhold component on the wall also blocks lodging.
            var hold = World.Wall.gameObject.AddComponent<CL_Handhold>();
            World.Swing(axe);
            Object.Destroy(hold);
            Assert.Null(first.handhold);

            // With the second hand emptied, the first axe must not lodge either.
            other.RemoveItem();
            World.Swing(axe);
            Assert.Null(first.handhold);

            // Re-equipping the second hand lets the same swing lodge, which shows the earlier
            // refusals came from the conditions above.
            World.Equip(1);
            World.Swing(axe);
            Assert.NotNull(first.handhold);
        }

        [Fact]
        public void Lodge_ByTheOtherHand_ReleasesTheFirst()
        {
            // Lodging the right axe while the left is lodged must release the left one. That
            // release costs the left axe one point, from 30 to 29.
            HandItem_Melee left = World.Equip(0), right = World.Equip(1);
            World.Swing(left);
            World.Swing(right);
            Assert.Null(first.handhold);
            Assert.False(first.lockHand);
            Assert.Equal(29, Plugin.GetDurability(left.item));
            // Each hand has its own fake handhold, and hand 1 grips the second one.
            Assert.Same(World.Player.grabAnywhereFakeHandholds[1], World.Player.hands[1].handhold);
        }

        [Fact]
        public void Release_BySwingJumpOrAnotherHold_FreesTheHandAndWearsTheAxe()
        {
            HandItem_Melee axe = World.Equip(0);
            World.Equip(1);
            var ledge = new GameObject("Ledge").AddComponent<CL_Handhold>();
            // Three ways to release a lodge: swinging the lodged axe again, jumping, and gripping
            // a real ledge with the same hand.
            Action[] releases =
            {
                () => World.Swing(axe),
                () => World.Player.Jump(),
                () => { first.GrabHold(ledge.transform, Vector3.zero); World.Frames(0.05f); }
            };
            // Each pass lodges again, runs one release and checks the hand, the hidden fake
            // handhold, the removed copy and the restored renderers. Durability starts at 30 and
            // falls by one per release, so pass i expects 29 - i as the item's only data entry.
            for (int i = 0; i < releases.Length; i++)
            {
                World.Swing(axe);
                Assert.NotNull(World.LodgedVisual());
                releases[i]();
                Assert.Null(first.handhold);
                Assert.False(first.lockHand);
                Assert.False(World.Player.grabAnywhereFakeHandholds[0].gameObject.activeSelf);
                Assert.Null(World.LodgedVisual());
                Assert.All(axe.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));
                Assert.Equal($"axe_durability={29 - i}", Assert.Single(axe.item.data));
            }
            // The ledge is a level object shared with later tests, so it is removed here.
            Object.Destroy(ledge.gameObject);
        }

        [Fact]
        public void Break_ReleasingAtDurabilityOne_PlaysTheBreakSoundAndRemovesTheAxe()
        {
            // The axe lodges at durability 1 and the jump releases it. The wear from that release
            // takes it to 0, which breaks it.
            HandItem_Melee axe = World.LodgeFirst(1);
            World.Player.Jump();
            Assert.Equal(0, Plugin.GetDurability(axe.item));
            Assert.Contains("[Audio] climbingaxe_break.wav", World.Log.ToString());
            Assert.Null(first.GetHandItem());
            // Comparing with == uses UnityEngine.Object's equality, which reports a destroyed
            // object as null.
            Assert.True(axe == null);
        }

        [Fact]
        public void Regeneration_APointPerIdleMinuteUpToThirty_NotWhileLodged()
        {
            // Regeneration is checked on two axes at 28: one lodged in the wall and one created
            // item that is in no hand.
            HandItem_Melee lodged = World.LodgeFirst(28);
            Item idle = Plugin.CreateAxeItem();
            Plugin.SetDurability(idle, 28);

            // With a 1 s step, Frames(59, 1) runs 59 frames, so there is no gain after 59 s. Two
            // more seconds (61 s) give 29, 62 more (123 s) give 30, and 62 beyond that leave it at
            // the cap of 30.
            World.Frames(59, 1);
            Assert.Equal(28, Plugin.GetDurability(idle));
            World.Frames(2, 1);
            Assert.Equal(29, Plugin.GetDurability(idle));
            World.Frames(62, 1);
            Assert.Equal(30, Plugin.GetDurability(idle));
            World.Frames(62, 1);
            Assert.Equal(30, Plugin.GetDurability(idle));
            // The lodged axe stays at 28 through all 185 simulated seconds.
            Assert.Equal(28, Plugin.GetDurability(lodged.item));
        }

        [Fact]
        public void WearTint_AtDurabilityFifteen_IsMidGrey()
        {
            HandItem_Melee axe = World.Equip(0);
            // Half durability, 15 of 30, is expected to give 0.5 on each colour channel after one
            // frame.
            Plugin.SetDurability(axe.item, 15);
            World.Frames(0.05f);
            int color = Shader.PropertyToID("_Color");
            var tinted = axe.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.materials).Where(m => m.HasProperty(color)).ToList();
            // Exactly three materials in the axe's renderers have a _Color property, and each one
            // carries the tint.
            Assert.Equal(3, tinted.Count);
            Assert.All(tinted, m => Assert.Equal(new Color(0.5f, 0.5f, 0.5f), m.GetColor(color)));
            // Later frames keep tinting the same copies rather than making new ones each frame.
            Material meshMaterial = axe.gameObject.GetComponentInChildren<MeshRenderer>(true).materials[0];
            World.Frames(0.05f);
            Assert.Same(meshMaterial, axe.gameObject.GetComponentInChildren<MeshRenderer>(true).materials[0]);
        }

        [Fact]
        public void F10_SpawnsAnActiveAxePickupTwoUnitsAhead()
        {
            // F10 is read in the next frame, and the test then expects exactly one item pickup in
            // the scene.
            EngineLoop.PressKey(KeyCode.F10);
            World.Frames(0.05f);
            Item_Object spawned = Assert.Single(Object.FindObjectsOfType<Item_Object>());
            // The pickup is destroyed before the asserts so it is removed even if one of them
            // fails.
            Object.Destroy(spawned.gameObject);
            // Two units ahead of the camera at (0, 1.5, 0), which looks along +z, gives (0, 1.5,
            // 2).
            World.Near(new Vector3(0, 1.5f, 2), spawned.transform.position);
            Assert.Equal(Plugin.ItemTag, spawned.itemData.itemTag);
            Assert.Equal(30, Plugin.GetDurability(spawned.itemData));
        }

        [Fact]
        public void F8_SwitchesHandStateLinesOnWhileAHandGripsAndOffAgain()
        {
            // Only hand 0 grips, through the lodged axe. Half a second of frames with logging on
            // should therefore give h0 state lines and none for h1.
            World.LodgeFirst();
            EngineLoop.PressKey(KeyCode.F8);
            World.Frames(0.5f);
            Assert.Contains("[AxeDbg] logging ON", World.Log.ToString());
            Assert.Contains("[AxeDbg] h0 ", World.Log.ToString());
            Assert.DoesNotContain("[AxeDbg] h1 ", World.Log.ToString());

            // After F8 is pressed again, the count of AxeDbg lines is taken and must not grow over
            // another half second.
            EngineLoop.PressKey(KeyCode.F8);
            World.Frames(0.05f);
            Assert.Contains("[AxeDbg] logging OFF", World.Log.ToString());
            int lines = Regex.Matches(World.Log.ToString(), "AxeDbg").Count;
            World.Frames(0.5f);
            Assert.Equal(lines, Regex.Matches(World.Log.ToString(), "AxeDbg").Count);
        }
    }
}
