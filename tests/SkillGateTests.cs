/*
 * Tests the gate that the plug-in puts in front of the boss's skills, together with the jump it
 * injects before a hammer swing. Try spawns a boss, lets the caller change it, calls
 * ExecuteIfReady as the game's AI does, and checks that the skill's machine changed exactly when
 * the call reported success. The other tests drive the shockwave state, the machines' interrupt
 * check and the jump's cooldown, lockout and queue. They read the boss's height through
 * corePosition.
 */
using System;
using EntityStates;
using EntityStates.BrotherMonster;
using RoR2;
using UnityEngine;
using Xunit;

namespace ElvoNia.Tests
{
    public class SkillGateTests
    {
        // Spawns a boss with its target at target, lets setup change it, and tries the picked
        // skill as the game's AI does. A refusal must leave the skill's machine as it was.
        private static bool Try(Vector3 target, Func<SkillLocator, GenericSkill> pick, Action<CharacterBody> setup = null)
        {
            var boss = Host.Spawn(target);
            setup?.Invoke(boss);
            var skill = pick(Host.Skills(boss));
            var before = skill.stateMachine.state;
            bool fired = skill.ExecuteIfReady();
            // The state objects are compared by reference, so a refusal must leave the same object
            // in place and a success must replace it, even with a state of the same type.
            Assert.Equal(fired, !ReferenceEquals(before, skill.stateMachine.state));
            return fired;
        }

        private static void Sprint(CharacterBody boss)
        {
            boss.isSprinting = true;
            // Sets the speed that a sprint gives: base speed times the sprint multiplier.
            boss.moveSpeed = boss.baseMoveSpeed * boss.sprintingSpeedMultiplier;
        }

        [Fact]
        public void Gate_Secondary_RangeHeightTargetAndJumpLock()
        {
            Func<SkillLocator, GenericSkill> secondary = s => s.secondary;
            // Without an enemy the secondary is refused.
            Assert.False(Try(new Vector3(30f, 0f, 0f), secondary, b => Host.Ai(b).currentEnemy = null));
            // 30 m is in range and 45 m is not.
            Assert.True(Try(new Vector3(30f, 0f, 0f), secondary));
            Assert.False(Try(new Vector3(45f, 0f, 0f), secondary));
            // 15 m above is refused and 15 m below is allowed, so only height above the boss is
            // limited.
            Assert.False(Try(new Vector3(20f, 15f, 0f), secondary));
            Assert.True(Try(new Vector3(20f, -15f, 0f), secondary));
            // Just after an injected jump, with the target then 10 m above and 10 m away.
            Assert.False(Try(new Vector3(10f, 20f, 0f), secondary, b => Host.Frames(1)));
        }

        [Fact]
        public void Gate_Primary_LeavesRoomForSecondary()
        {
            Func<SkillLocator, GenericSkill> primary = s => s.primary;
            // At 30 m with the secondary ready, the primary is refused so that the secondary gets
            // the chance. With the secondary spent and recharging, the primary is accepted.
            Assert.False(Try(new Vector3(30f, 0f, 0f), primary));
            Assert.True(Try(new Vector3(30f, 0f, 0f), primary, b =>
            {
                Host.Skills(b).secondary.stock = 0;
                Host.Skills(b).secondary.cooldownRemaining = 5f;
            }));
            // Entries[^1] is the last state entered, here the one the primary just started.
            Assert.Equal("WeaponSlam", Host.Entries[^1].state);
            // With the target 15 m above, the primary is refused. It is allowed when there is no
            // enemy, or while sprinting, where it starts SprintBash instead of WeaponSlam.
            Assert.False(Try(new Vector3(5f, 15f, 0f), primary));
            Assert.True(Try(new Vector3(5f, 15f, 0f), primary, b => Host.Ai(b).currentEnemy = null));
            Assert.True(Try(new Vector3(5f, 15f, 0f), primary, Sprint));
            Assert.Equal("SprintBash", Host.Entries[^1].state);
        }

        [Fact]
        public void Gate_Shockwave_RefusesAllFourSkills()
        {
            var boss = Host.Spawn(new Vector3(30f, 0f, 0f));
            Host.Weapon(boss).SetNextState(new UltChannelState());
            Host.Frames(1);
            var skills = Host.Skills(boss);
            foreach (var skill in new[] { skills.primary, skills.secondary, skills.utility, skills.special })
                Assert.False(skill.ExecuteIfReady());
            Assert.IsType<UltChannelState>(Host.Weapon(boss).state);
        }

        [Fact]
        public void Gate_Exemptions_HeightOffOtherBodyAndDisabled()
        {
            using (Host.Set("Hammer", "MaxHeightAbove", 0f))
                Assert.True(Try(new Vector3(20f, 15f, 0f), s => s.secondary));
            Assert.True(Try(new Vector3(10f, 0f, 0f), s => s.utility, b =>
            {
                // A new name and another body index make this a body that is not the boss, and the
                // gate lets its utility through.
                b.name = "LemurianBody(Clone)";
                b.bodyIndex = BodyCatalog.FindBodyIndex("TargetBody");
            }));
            using (Host.Set("General", "Enabled", false))
                Assert.True(Try(new Vector3(10f, 0f, 0f), s => s.utility));
        }

        [Fact]
        public void Shockwave_CanInterruptState_OnlyByAnotherShockwave()
        {
            var boss = Host.Spawn(new Vector3(10f, 0f, 0f));
            var weapon = Host.Weapon(boss);
            // Before the shockwave, any state may interrupt the weapon machine.
            Assert.True(weapon.CanInterruptState(new Idle()));
            weapon.SetNextState(new UltChannelState());
            Host.Frames(1);
            Assert.False(weapon.CanInterruptState(new Idle()));
            Assert.False(weapon.CanInterruptState(new WeaponSlam()));
            Assert.True(weapon.CanInterruptState(new UltChannelState()));
            // The weapon machine's shockwave does not hold the body machine.
            Assert.True(Host.BodyMachine(boss).CanInterruptState(new Idle()));
        }

        [Fact]
        public void Jump_ThenHammer_WhileSprinting()
        {
            var boss = Host.Spawn(new Vector3(10f, 20f, 0f));
            Sprint(boss);
            // One frame is enough for the injected jump, and the boss is at JumpHeight at once.
            Host.Frames(1);
            Assert.Equal(GenericCharacterMain.JumpHeight, boss.corePosition.y);
            // The secondary is refused in the frame of the jump. On the next frame the hammer
            // starts without a skill call, and the sprint is kept.
            Assert.False(Host.Skills(boss).secondary.ExecuteIfReady());
            Host.Frames(1);
            Assert.IsType<WeaponSlam>(Host.Weapon(boss).state);
            Assert.True(boss.isSprinting);

            // No second jump within the 5 s cooldown.
            Host.Target(boss).transform.position = new Vector3(10f, 30f, 0f);
            // The first jump came 0.02 s in. At 4.94 s the boss is still at 10 m, and by 5.14 s it
            // has jumped again to 20 m.
            Host.Run(4.9f);
            Assert.Equal(10f, boss.corePosition.y);
            Host.Run(0.2f);
            Assert.Equal(20f, boss.corePosition.y);
        }

        [Fact]
        public void Jump_NotTakenWhenFarCooldownOffOrDisabled_NoHammerWithoutLockout()
        {
            void NoJump(float distance)
            {
                var boss = Host.Spawn(new Vector3(distance, 20f, 0f));
                Host.Run(0.5f);
                Assert.Equal(0f, boss.corePosition.y);
            }
            // A target 50 m away, a jump Cooldown of 0 or the master switch each keep the boss on
            // the ground for 0.5 s.
            NoJump(50f);
            using (Host.Set("Jump", "Cooldown", 0f)) NoJump(10f);
            using (Host.Set("General", "Enabled", false)) NoJump(10f);

            // With SwingLockout at 0 the jump still happens but no swing follows, and the
            // secondary can then be cast by hand.
            using (Host.Set("Jump", "SwingLockout", 0f))
            {
                var boss = Host.Spawn(new Vector3(10f, 20f, 0f));
                Host.Run(0.5f);
                Assert.Equal(10f, boss.corePosition.y);
                Assert.IsType<Idle>(Host.Weapon(boss).state);
                Assert.True(Host.Skills(boss).secondary.ExecuteIfReady());
            }
        }

        [Fact]
        public void Jump_QueuedJumpDropped_WhenStaleOrByShockwave()
        {
            // The body machine is kept out of its main state, so no ProcessJump takes the jump;
            // then the target comes down, so no new jump is queued.
            bool Jumps(float wait, bool shockwave)
            {
                var boss = Host.Spawn(new Vector3(10f, 20f, 0f));
                // Idle keeps the body machine out of GenericCharacterMain, so the jump queued in
                // this frame waits.
                Host.BodyMachine(boss).SetNextState(new Idle());
                Host.Frames(1);
                if (shockwave)
                {
                    Host.Weapon(boss).SetNextState(new UltChannelState());
                    Host.Frames(2);
                }
                Host.Run(wait);
                // Lowering the target to 5 m keeps a fresh jump from being queued when both
                // machines return to main.
                Host.Target(boss).transform.position = new Vector3(10f, 5f, 0f);
                Host.Weapon(boss).SetNextStateToMain();
                Host.BodyMachine(boss).SetNextStateToMain();
                Host.Frames(2);
                return boss.corePosition.y > 0f;
            }
            // Held about 0.36 s, the queued jump is still taken. Held about 0.66 s, it is dropped.
            // The shockwave drops it at once.
            Assert.True(Jumps(0.3f, false));
            Assert.False(Jumps(0.6f, false));
            Assert.False(Jumps(0f, true));
        }
    }
}
