/*
 * Tests the dashes that the plug-in forces onto the boss's body machine, seen as SlideIntroState
 * then SlideForwardState in the entries that Host records for the current boss. They cover the
 * reasons a dash is forced: a target at the right distance, being slowed, and the end of a hammer
 * swing. They also cover the turn of the slide for each reason, the wait after a dash and after
 * casts, the cases where none is forced, and how much of the slide runs. Times are whole 0.02 s
 * frames, so a pair of runs such as 1.9 s then 0.2 s pins an event between those two marks.
 */
using System;
using EntityStates.BrotherMonster;
using RoR2;
using UnityEngine;
using Xunit;

namespace ElvoNia.Tests
{
    public class DashTests
    {
        // The turn of the running slide about the vertical axis, in degrees.
        private static float Tilt(CharacterBody boss)
        {
            // Reads the body machine's current state, so this must be called while the slide is
            // running.
            Quaternion q = Assert.IsType<SlideForwardState>(Host.BodyMachine(boss).state).slideRotation;
            Assert.Equal(0f, q.x, 4);
            Assert.Equal(0f, q.z, 4);
            // For a rotation of angle a about up, y is sin(a/2) and w is cos(a/2), so doubling
            // atan2(y, w) gives a back in degrees. For 30° the atan2 gives 15°, which doubles to
            // 30°.
            return (float)(2.0 * Math.Atan2(q.y, q.w) * 180.0 / Math.PI);
        }

        // Spawns a boss whose target is at target, lets setup change it, and tells whether a
        // dash was forced within 0.2 s.
        private static bool Dashes(Vector3 target, Action<CharacterBody> setup)
        {
            var boss = Host.Spawn(target);
            setup(boss);
            Host.Run(0.2f);
            // Spawn clears the entries, so only the 10 frames after this setup are counted.
            return Host.Count("SlideIntroState") > 0;
        }

        /// <summary>
        /// 9 is below the expected speed in these tests, so the boss counts as slowed.
        /// </summary>
        private static void Slow(CharacterBody boss) { boss.moveSpeed = 9f; }

        [Fact]
        public void Dash_Distance_TiltsFollowsAndWaitsForCooldowns()
        {
            var boss = Host.Spawn(new Vector3(50f, 0f, 0f));
            Host.Frames(1);
            // At 50 m the boss dashes in its first frame, and the slide follows the intro within
            // that same frame.
            Assert.Equal(new[] { "SlideIntroState", "SlideForwardState" }, Host.Entries.ConvertAll(e => e.state));
            float tilt = Tilt(boss);
            Assert.InRange(Math.Abs(tilt), 0f, 30f);
            Host.AssertDirection(1f, 0f, Host.Forward(boss));
            Host.Target(boss).transform.position = new Vector3(0f, 0f, 50f);
            // Two frames after the target moves to (0, 0, 50) the boss faces it, while the slide's
            // turn keeps the value it got at entry.
            Host.Frames(2);
            Host.AssertDirection(0f, 1f, Host.Forward(boss));
            Assert.Equal(tilt, Tilt(boss), 3);

            // With the utility recharged at once, the reason's own 2 s still hold the next dash.
            var utility = Host.Skills(boss).utility;
            utility.stock = 1;
            utility.cooldownRemaining = 0f;
            // The first dash came in the first frame. 1.96 s in there is still one, and 2.16 s in
            // there are two, so this reason waits about 2 s of its own even with the utility
            // ready.
            Host.Run(1.9f);
            Assert.Equal(1, Host.Count("SlideIntroState"));
            Host.Run(0.2f);
            Assert.Equal(2, Host.Count("SlideIntroState"));
            // Then the utility's 3 s recharge.
            Host.Run(2.5f);
            Assert.Equal(2, Host.Count("SlideIntroState"));
            Host.Run(0.6f);
            Assert.Equal(3, Host.Count("SlideIntroState"));

            // At 30 m and at 80 m the distance reason does not apply, so its window lies between
            // them, around 50 m.
            Assert.False(Dashes(new Vector3(30f, 0f, 0f), b => { }));
            Assert.False(Dashes(new Vector3(80f, 0f, 0f), b => { }));
        }

        [Fact]
        public void Dash_Slowed_AgainstExpectedSpeed()
        {
            var boss = Host.Spawn(new Vector3(10f, 0f, 0f));
            Slow(boss);
            Host.Frames(1);
            // The dash forced by being slowed is not turned at all.
            Assert.Equal(0f, Tilt(boss), 3);

            // At the speed it spawns with, the boss is not slowed.
            Assert.False(Dashes(new Vector3(10f, 0f, 0f), b => { }));
            // Sprinting raises the expected speed by the sprint multiplier.
            Assert.False(Dashes(new Vector3(10f, 0f, 0f), b => { b.isSprinting = true; b.moveSpeed = 14.5f; }));
            // While sprinting, 14.5 meets the raised expected speed and forces nothing, while 12
            // falls below it and does.
            Assert.True(Dashes(new Vector3(10f, 0f, 0f), b => { b.isSprinting = true; b.moveSpeed = 12f; }));
        }

        [Fact]
        public void Dash_HammerRecovery_AfterDelay_HoldsOtherReasons()
        {
            var boss = Host.Spawn(new Vector3(10f, 0f, 0f));
            Assert.True(Host.Skills(boss).secondary.ExecuteIfReady());
            Host.Run(0.3f);
            // The swing has ticked past 0.2 s; while its recovery waits, being slowed forces nothing.
            Slow(boss);
            // The swing started at 0. At 1.16 s there is no dash and by 1.36 s there is one. Its
            // 30 to 60 degree turn marks it as the hammer reason, since a slowed dash is not
            // turned.
            Host.Run(0.86f);
            Assert.Equal(0, Host.Count("SlideIntroState"));
            Host.Run(0.2f);
            Assert.Equal(1, Host.Count("SlideIntroState"));
            Assert.InRange(Math.Abs(Tilt(boss)), 30f, 60f);

            using (Host.Set("Shift", "HammerRecoveryDelay", 0f))
            {
                boss = Host.Spawn(new Vector3(10f, 0f, 0f));
                Assert.True(Host.Skills(boss).secondary.ExecuteIfReady());
                Host.Run(0.3f);
                // With no delay, the recovery dash comes within the first 0.3 s of the swing.
                Assert.Equal(1, Host.Count("SlideIntroState"));
                Assert.InRange(Math.Abs(Tilt(boss)), 30f, 60f);
            }
        }

        [Fact]
        public void Dash_None_WithoutDirectionInShockwaveOrDisabled()
        {
            // A slowed boss dashes. No enemy, a target straight above, the shockwave state and the
            // master switch each stop that dash.
            Assert.True(Dashes(new Vector3(10f, 0f, 0f), Slow));
            Assert.False(Dashes(new Vector3(10f, 0f, 0f), b => { Host.Ai(b).currentEnemy = null; Slow(b); }));
            Assert.False(Dashes(new Vector3(0f, 5f, 0f), Slow));
            Assert.False(Dashes(new Vector3(10f, 0f, 0f), b =>
            {
                Host.Weapon(b).SetNextState(new UltChannelState());
                Host.Frames(1);
                Slow(b);
            }));
            using (Host.Set("General", "Enabled", false))
                Assert.False(Dashes(new Vector3(10f, 0f, 0f), Slow));
        }

        [Fact]
        public void Lockout_AfterCasts_NotExtended_OffAtZero()
        {
            var boss = Host.Spawn(new Vector3(10f, 0f, 0f));
            Assert.True(Host.Skills(boss).special.ExecuteIfReady());
            Slow(boss);
            Host.Run(2f);
            // A cast inside the running lockout does not extend it.
            Host.Weapon(boss).SetNextState(new WeaponSlam());
            // The lockout from the special cast at 0 ends between 2.9 s and 3.1 s. The slam cast
            // at 2 s did not push it later.
            Host.Run(0.9f);
            Assert.Equal(0, Host.Count("SlideIntroState"));
            Host.Run(0.2f);
            Assert.Equal(1, Host.Count("SlideIntroState"));

            // A slam on its own also starts the lockout, so no dash follows within 0.2 s.
            Assert.False(Dashes(new Vector3(10f, 0f, 0f), b =>
            {
                Host.Weapon(b).SetNextState(new WeaponSlam());
                Host.Frames(1);
                Slow(b);
            }));
            using (Host.Set("Shift", "PostCastLockout", 0f))
                Assert.True(Dashes(new Vector3(10f, 0f, 0f), b => { Host.Skills(b).special.ExecuteIfReady(); Slow(b); }));
        }

        [Fact]
        public void Slide_EndsAtThreeQuarters_OrWholeWithoutReduction()
        {
            float SlideLength()
            {
                Host.Spawn(new Vector3(50f, 0f, 0f));
                Host.Run(1.2f);
                var slide = Host.Entries.Find(e => e.state == "SlideForwardState");
                var main = Host.Entries.Find(e => e.state == "GenericCharacterMain");
                return main.time - slide.time;
            }
            // The default gives 0.74 to 0.8 s. With RecoveryReduction at 0 the slide takes 0.98 to
            // 1.04 s, so the default cuts about a quarter.
            Assert.InRange(SlideLength(), 0.74f, 0.8f);
            using (Host.Set("Shift", "RecoveryReduction", 0f))
                Assert.InRange(SlideLength(), 0.98f, 1.04f);
        }
    }
}
