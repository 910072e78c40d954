/*
 * Checks where the plug-in turns the boss when a weapon state begins and while it runs. Each test
 * spawns a fresh boss through Host, which destroys the previous one. It then starts a state,
 * either through a skill or by setting the weapon machine's next state and stepping a frame, and
 * reads the body's forward. Directions are compared on the horizontal plane only, and a boss that
 * was not turned keeps its spawn heading (0, 1). Settings change through Host.Set inside using
 * blocks, so each change is undone before the next check.
 */
using System;
using EntityStates.BrotherMonster;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace ElvoNia.Tests
{
    public class AimTests
    {
        // Spawns a boss, lets setup change its AI, enters WeaponSlam on the weapon machine and
        // returns the boss's forward just after the entry.
        private static Vector3 ForwardAfterEntry(Vector3 target, Action<BaseAI> setup = null)
        {
            var boss = Host.Spawn(target);
            // setup runs after the spawn and before the entry, so whatever target it leaves is the
            // one the entry aims at.
            setup?.Invoke(Host.Ai(boss));
            Host.Weapon(boss).SetNextState(new WeaponSlam());
            // The state is checked only after one engine step, so the forward returned is the one
            // produced in WeaponSlam's first frame.
            Host.Frames(1);
            Assert.IsType<WeaponSlam>(Host.Weapon(boss).state);
            return Host.Forward(boss);
        }

        [Fact]
        public void Aim_HammerEntry_FacesTarget()
        {
            var boss = Host.Spawn(new Vector3(30f, 5f, -40f));
            Assert.True(Host.Skills(boss).primary.ExecuteIfReady());
            Assert.IsType<WeaponSlam>(Host.Weapon(boss).state);
            // The target is at (30, 5, -40). Dropping the height leaves (30, -40), of length 50,
            // so the expected heading is (0.6, -0.8) and the 5 m of height plays no part. The move
            // vector is checked as well, so the boss is steered as well as turned.
            Host.AssertDirection(0.6f, -0.8f, Host.Forward(boss));
            Host.AssertDirection(0.6f, -0.8f, boss.GetComponent<CharacterDirection>().moveVector);
        }

        [Fact]
        public void Aim_TargetFallbacks_AndNoDirection()
        {
            GameObject Point(float x, float z)
            {
                var go = new GameObject("Point");
                go.transform.position = new Vector3(x, 0f, z);
                return go;
            }
            // The enemy's game object without a body: its position.
            Host.AssertDirection(-1f, 0f, ForwardAfterEntry(new Vector3(-10f, 0f, 0f),
                ai => ai.currentEnemy = new BaseAI.Target { gameObject = Point(-10f, 0f) }));
            // No enemy: customTarget, then bufferedTarget.
            Host.AssertDirection(1f, 0f, ForwardAfterEntry(new Vector3(10f, 0f, 0f), ai =>
            {
                // customTarget reuses the spawned enemy at (10, 0, 0) and wins over the buffered
                // point at (0, -10), giving (1, 0).
                ai.customTarget = new BaseAI.Target { gameObject = ai.currentEnemy.gameObject };
                ai.bufferedTarget = new BaseAI.Target { gameObject = Point(0f, -10f) };
                ai.currentEnemy = null;
            }));
            Host.AssertDirection(0f, -1f, ForwardAfterEntry(new Vector3(10f, 0f, 0f), ai =>
            {
                // With only bufferedTarget left, the point at (0, 0, -10) gives (0, -1).
                ai.bufferedTarget = new BaseAI.Target { gameObject = Point(0f, -10f) };
                ai.currentEnemy = null;
            }));
            // No target at all, or one straight above: the heading stays.
            Host.AssertDirection(0f, 1f, ForwardAfterEntry(new Vector3(10f, 0f, 0f), ai => ai.currentEnemy = null));
            // The target is 0.005 m to the side and 20 m up. That horizontal offset counts as no
            // direction, so the spawn heading (0, 1) remains, even though the stub's normalized
            // would still give a unit vector above 1e-5.
            Host.AssertDirection(0f, 1f, ForwardAfterEntry(new Vector3(0.005f, 20f, 0f)));
        }

        [Fact]
        public void Aim_TracksUntilFreezeDelay_ThenHoldsHeading()
        {
            var boss = Host.Spawn(new Vector3(10f, 0f, 0f));
            var target = Host.Target(boss).transform;
            Assert.True(Host.Skills(boss).secondary.ExecuteIfReady());
            Assert.IsType<SprintBash>(Host.Weapon(boss).state);
            target.position = new Vector3(0f, 0f, -10f);
            // 28 frames, or 0.56 s, after the entry, with the target moved behind, the heading has
            // followed it.
            Host.Run(0.56f);
            Host.AssertDirection(0f, -1f, Host.Forward(boss));
            target.position = new Vector3(-10f, 0f, 0f);
            // Run(0.06) is 3 frames, ending 0.62 s after the entry. The move to (-1, 0) is taken
            // in the first of them, at 0.58 s, still before the 0.6 s freeze delay.
            Host.Run(0.06f);
            Host.AssertDirection(-1f, 0f, Host.Forward(boss));
            // Past 0.6 s the heading is frozen while the target keeps moving.
            target.position = new Vector3(0f, 0f, 10f);
            Host.Run(0.3f);
            Host.AssertDirection(-1f, 0f, Host.Forward(boss));
        }

        [Fact]
        public void Aim_FreezeDelayZeroOrNoTracking_KeepsEntryHeading()
        {
            foreach (var setting in new[] { Host.Set("Mithrix", "FreezeDelay", 0f), Host.Set("Mithrix", "ContinuousTracking", false) })
            {
                using (setting)
                {
                    var boss = Host.Spawn(new Vector3(10f, 0f, 0f));
                    Assert.True(Host.Skills(boss).secondary.ExecuteIfReady());
                    Host.Target(boss).transform.position = new Vector3(0f, 0f, -10f);
                    // Ten frames after the entry, with the target moved to (0, 0, -10), the boss
                    // still faces the entry direction (1, 0).
                    Host.Run(0.2f);
                    Host.AssertDirection(1f, 0f, Host.Forward(boss));
                }
            }
        }

        [Fact]
        public void Aim_RecordsDroppedAfterCast_NextCastTracksAfresh()
        {
            var boss = Host.Spawn(new Vector3(10f, 0f, 0f));
            Host.Weapon(boss).SetNextState(new WeaponSlam());
            // 100 frames end the slam and leave the weapon machine Idle, well past the 0.6 s
            // freeze delay of that cast.
            Host.Run(2f);
            Assert.IsType<EntityStates.Idle>(Host.Weapon(boss).state);
            // A cast that the entry patch does not see is first met by the per-frame tracking.
            using (Host.Set("General", "Enabled", false))
            {
                Host.Weapon(boss).SetNextState(new WeaponSlam());
                Host.Frames(1);
            }
            Host.Target(boss).transform.position = new Vector3(0f, 0f, -10f);
            // Five frames after the target moves, the boss faces it. This cast is therefore timed
            // from its own start, not from the slam that ended over 2 s earlier.
            Host.Run(0.1f);
            Host.AssertDirection(0f, -1f, Host.Forward(boss));
        }

        [Fact]
        public void Aim_HurtForm_FollowsIncludeHurtForm()
        {
            var boss = Host.Spawn(new Vector3(30f, 5f, -40f), hurt: true);
            Assert.True(Host.Skills(boss).primary.ExecuteIfReady());
            Assert.IsType<FistSlam>(Host.Weapon(boss).state);
            // The hurt form's primary is FistSlam, and it is aimed the same way: (30, -40) divided
            // by 50 gives (0.6, -0.8).
            Host.AssertDirection(0.6f, -0.8f, Host.Forward(boss));

            using (Host.Set("Mithrix", "IncludeHurtForm", false))
            {
                boss = Host.Spawn(new Vector3(10f, 0f, 0f), hurt: true);
                Assert.True(Host.Skills(boss).secondary.ExecuteIfReady());
                Assert.IsType<SprintBashHurt>(Host.Weapon(boss).state);
                Host.Run(0.2f);
                // With IncludeHurtForm off, SprintBashHurt neither turns on entry nor tracks, so
                // the target at (10, 0, 0) leaves the spawn heading (0, 1).
                Host.AssertDirection(0f, 1f, Host.Forward(boss));
            }
        }

        [Fact]
        public void Aim_Switches_EnabledServerAndDebugLog()
        {
            using (Host.Set("General", "Enabled", false))
                Host.AssertDirection(0f, 1f, ForwardAfterEntry(new Vector3(10f, 0f, 0f)));
            // false makes the boss run as a client. The finally restores host mode so that later
            // checks run on the host.
            NetworkServer.active = false;
            try { Host.AssertDirection(0f, 1f, ForwardAfterEntry(new Vector3(10f, 0f, 0f))); }
            finally { NetworkServer.active = true; }

            // DebugLog is true in the tests' settings file.
            string log = Host.Capture(() =>
            {
                ForwardAfterEntry(new Vector3(10f, 0f, 0f));
                Host.Run(0.7f);
                ForwardAfterEntry(new Vector3(10f, 0f, 0f), ai => ai.currentEnemy = null);
            });
            // The 90.0 is the turn from the spawn heading (0, 1) to the target direction (1, 0).
            // The 0.7 s run takes the slam past the 0.6 s freeze delay, and the last entry has no
            // enemy, so the capture holds three kinds of line.
            Assert.Contains("修正 90.0 度", log);
            Assert.Contains("朝向已冻结", log);
            Assert.Contains("当前没有仇恨目标", log);
            using (Host.Set("General", "DebugLog", false))
            {
                log = Host.Capture(() =>
                {
                    ForwardAfterEntry(new Vector3(10f, 0f, 0f));
                    Host.Run(0.7f);
                    ForwardAfterEntry(new Vector3(10f, 0f, 0f), ai => ai.currentEnemy = null);
                });
            }
            // With DebugLog off, the same actions write nothing at all to the console.
            Assert.Equal("", log);
        }
    }
}
