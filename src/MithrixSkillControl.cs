/*
 * Server-side control over the skills of bodies that MithrixAim.IsMithrix accepts. Harmony
 * prefixes veto skill use that the rules below forbid, while Tick runs each frame and decides when
 * to force the utility slide, queue a plain jump, or fire a non-sprint primary. Each forced
 * execution sets _forcing and _forcingSkill around ExecuteIfReady so that the same prefixes let
 * exactly that call through. A forced slide's ShiftPlan moves from _pending to _active as the
 * slide states enter, and postfixes apply its tilt, its direction and a shortened recovery. All
 * per-body state is kept in dictionaries keyed by instance ID and pruned by age in
 * CleanupStalePlans.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.BrotherMonster;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ElvoNia
{
    internal static class MithrixSkillControl
    {
        private const string HarmonyId = "com.obbenor.elvonia.skills";
        /// <summary>
        /// Indexes into the per-body float array from GetLastUsed. ReasonCount sets the array's
        /// size, so any new reason needs its own index below it.
        /// </summary>
        private const int ReasonSlow = 0;
        private const int ReasonHammerRecovery = 1;
        private const int ReasonDistance = 2;
        private const int ReasonCount = 3;

        /// <summary>
        /// Type handles compared against live states. The slide and shockwave checks use
        /// IsInstanceOfType, so subclasses match, while TrackHammerRecovery requires the exact bash
        /// types.
        /// </summary>
        private static readonly Type SlideBaseType = typeof(BaseSlideState);
        private static readonly Type SlideIntroType = typeof(SlideIntroState);
        private static readonly Type BashType = typeof(SprintBash);
        private static readonly Type BashHurtType = typeof(SprintBashHurt);
        private static readonly Type SlamType = typeof(WeaponSlam);
        private static readonly Type FistSlamType = typeof(FistSlam);
        private static readonly Type SkyLeapEnterType = typeof(EnterSkyLeap);
        private static readonly Type SkyLeapHoldType = typeof(HoldSkyLeap);
        private static readonly Type UltEnterType = typeof(UltEnterState);
        private static readonly Type MainStateType = typeof(GenericCharacterMain);
        private static readonly Type ShockwaveType = typeof(UltChannelState);

        /// <summary>
        /// Reflection handles resolved once when the class loads. Any of them may be null if the
        /// member is not found, and each use checks for that and skips its feature. SlideDuration
        /// and BashPriorityDuration are later read with a null target, that is, as static fields.
        /// </summary>
        private static readonly FieldInfo SlideDuration = AccessTools.Field(SlideBaseType, "duration");
        private static readonly FieldInfo SlideRotation = AccessTools.Field(SlideBaseType, "slideRotation");
        private static readonly FieldInfo MeleeTicks = AccessTools.Field(typeof(BasicMeleeAttack), "meleeAttackTicks");
        private static readonly FieldInfo BashPriorityDuration = AccessTools.Field(BashType, "durationBeforePriorityReduces");
        private static readonly MethodInfo GetFixedAge = AccessTools.PropertyGetter(typeof(EntityState), "fixedAge");
        private static readonly MethodInfo GetState = AccessTools.PropertyGetter(typeof(EntityStateMachine), "state");
        private static readonly MethodInfo GetSkillBody = AccessTools.PropertyGetter(typeof(GenericSkill), "characterBody");
        /// <summary>
        /// Setting this on a GenericCharacterMain before ProcessJump runs makes that call treat the
        /// frame as a jump press.
        /// </summary>
        private static readonly FieldInfo JumpInputReceived = AccessTools.Field(MainStateType, "jumpInputReceived");

        /// <summary>
        /// _pending holds a slide plan from the moment the utility is forced until a slide-entry
        /// postfix consumes it. _active then holds it while the slide runs, so each Tick can
        /// reapply it.
        /// </summary>
        private static readonly Dictionary<int, ShiftPlan> _pending = new Dictionary<int, ShiftPlan>();
        private static readonly Dictionary<int, ShiftPlan> _active = new Dictionary<int, ShiftPlan>();
        /// <summary>
        /// _lastUsed stores, per body, the Time.time each forced-slide reason last fired.
        /// _recoveries stores the hammer swing that may currently be cancelled by a slide.
        /// </summary>
        private static readonly Dictionary<int, float[]> _lastUsed = new Dictionary<int, float[]>();
        private static readonly Dictionary<int, HammerRecoveryRecord> _recoveries = new Dictionary<int, HammerRecoveryRecord>();
        /// <summary>
        /// Time of the special or hammer cast that started the current slide lockout.
        /// </summary>
        private static readonly Dictionary<int, float> _lastProtectedCast = new Dictionary<int, float>();
        /// <summary>
        /// _lastJump records injected jumps for the jump cooldown and the swing lockout.
        /// _jumpPending is a jump waiting for ProcessJump, and _jumpHammerPending is a jump waiting
        /// to be followed by a forced primary.
        /// </summary>
        private static readonly Dictionary<int, float> _lastJump = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> _jumpPending = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> _jumpHammerPending = new Dictionary<int, float>();

        /// <summary>
        /// Bound in Init and read through .Value at each use. Tick and the patches read them
        /// without null checks, so Init must run first.
        /// </summary>
        private static ConfigEntry<float> _reasonCooldown;
        private static ConfigEntry<float> _distanceMin, _distanceMax, _tiltRecoveryMin, _tiltRecoveryMax;
        private static ConfigEntry<float> _tiltDistanceMin, _tiltDistanceMax, _recoveryReduction;
        private static ConfigEntry<float> _recoveryShare;
        private static ConfigEntry<float> _slowThreshold, _m2MaxDistance, _maxHeightAbove;
        private static ConfigEntry<float> _jumpMaxDistance, _jumpCooldown, _jumpSwingLockout;
        private static ConfigEntry<float> _hammerRecoveryDelay;
        private static ConfigEntry<float> _castLockout;
        private static ManualLogSource _log;
        /// <summary>
        /// Counts the errors passed to LogError, which logs only the first five.
        /// </summary>
        private static int _errorCount;
        /// <summary>
        /// Set once Tick throws. From then on Tick does nothing for the rest of the session.
        /// </summary>
        private static bool _tickStopped;
        /// <summary>
        /// True only while TryForceShift or TryHammerAfterJump is inside ExecuteIfReady. The skill
        /// and interrupt prefixes use it to let that single forced call through.
        /// </summary>
        private static bool _forcing;
        private static GenericSkill _forcingSkill;

        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;

            _reasonCooldown = config.Bind("Shift", "ReasonCooldown", 2f,
                "同一个理由两次使用之间的最小间隔（秒）。默认 2 秒。");
            _distanceMin = config.Bind("Shift", "DistanceMin", 40f,
                "「距离仇恨目标」理由的最小距离（米）。");
            _distanceMax = config.Bind("Shift", "DistanceMax", 70f,
                "「距离仇恨目标」理由的最大距离（米）。");
            _tiltRecoveryMin = config.Bind("Shift", "TiltRecoveryMin", 30f,
                "挥锤后摇理由的倾斜角下限（度），左右随机。");
            _tiltRecoveryMax = config.Bind("Shift", "TiltRecoveryMax", 60f,
                "挥锤后摇理由的倾斜角上限（度），左右随机。");
            _tiltDistanceMin = config.Bind("Shift", "TiltDistanceMin", 0f,
                "距离理由的倾斜角下限（度），左右随机。");
            _tiltDistanceMax = config.Bind("Shift", "TiltDistanceMax", 30f,
                "距离理由的倾斜角上限（度），左右随机。");
            _recoveryReduction = config.Bind("Shift", "RecoveryReduction", 0.5f,
                "闪身后摇缩减比例。0.5 = 后摇减半；设为 0 关闭。");
            _recoveryShare = config.Bind("Shift", "RecoveryShare", 0.5f,
                "后摇占整个滑步状态尾段的比例。0.5 = 状态后半段视为后摇；设 1 则等价于整个状态时长按缩减比例缩短。");
            _slowThreshold = config.Bind("Shift", "SlowSpeedThreshold", 0.02f,
                "当前移速低于「基础移速×奔跑倍率」多少比例才算「移速低于预期」。");
            _m2MaxDistance = config.Bind("Hammer", "M2MaxDistance", 40f,
                "M2 挥锤允许使用的最大距离（米）。");
            _maxHeightAbove = config.Bind("Hammer", "MaxHeightAbove", 13f,
                "挥锤与非奔跑重锤允许的「目标高出自身」最大高度差（米），也是触发普通跳跃的起始高度差：目标高出不超过此值用锤，超过此值且距离足够近时尝试普通跳跃（按空格）。目标比自身低不受限；设为 0 关闭全部高度相关机制。");
            _jumpMaxDistance = config.Bind("Jump", "MaxDistance", 40f,
                "目标高出自身超过上限时，尝试普通跳跃所需的最大距离（米，3D 直线距离）。注意：这是按空格的普通跳跃，不是 R 飞跃技能。");
            _jumpCooldown = config.Bind("Jump", "Cooldown", 5f,
                "两次普通跳跃之间的最小间隔（秒）。设为 0 关闭跳跃。");
            _jumpSwingLockout = config.Bind("Jump", "SwingLockout", 2f,
                "主动跳跃后禁用 M2 挥锤的时长（秒）；同一窗口内一旦目标高出自身不超过 MaxHeightAbove，立刻强制使用非奔跑 M1 重锤。设为 0 关闭这套跳跃后续逻辑。");
            _hammerRecoveryDelay = config.Bind("Shift", "HammerRecoveryDelay", 1f,
                "挥锤后摇开始后，延迟多少秒才允许用闪身取消后摇。默认 1 秒；设为 0 回到 1.0.1 的立即取消。");
            _castLockout = config.Bind("Shift", "PostCastLockout", 3f,
                "释放 R（飞跃）或 M1 重锤后禁止使用闪身的时长（秒）。默认 3 秒；设为 0 关闭。");

            // Each Patch call is independent: a missing target only logs a warning, so the
            // remaining features still install.
            var harmony = new Harmony(HarmonyId);
            Patch(harmony, typeof(GenericSkill), "CanExecute", nameof(CanExecutePrefix), true);
            Patch(harmony, typeof(GenericSkill), "IsReady", nameof(IsReadyPrefix), true);
            Patch(harmony, typeof(EntityStateMachine), "CanInterruptState", nameof(ForceInterruptPrefix), true);
            Patch(harmony, SlideIntroType, "OnEnter", nameof(SlideIntroPostfix), false);
            Patch(harmony, SlideBaseType, "OnEnter", nameof(SlideEnterPostfix), false);
            Patch(harmony, SlideBaseType, "FixedUpdate", nameof(SlideFixedUpdatePostfix), false);
            // ProcessJump is looked up by its single bool parameter to select that exact overload.
            Patch(harmony, MainStateType, "ProcessJump", nameof(JumpPulsePrefix), true, new[] { typeof(bool) });
            // ExecuteIfReady is patched for every skill, and the postfix itself narrows this down
            // to the special slot.
            Patch(harmony, typeof(GenericSkill), "ExecuteIfReady", nameof(SpecialExecutedPostfix), false);
            // Entering any of these five states counts as a protected cast and starts the slide
            // lockout.
            Patch(harmony, SkyLeapEnterType, "OnEnter", nameof(ProtectedCastPostfix), false);
            Patch(harmony, SkyLeapHoldType, "OnEnter", nameof(ProtectedCastPostfix), false);
            Patch(harmony, UltEnterType, "OnEnter", nameof(ProtectedCastPostfix), false);
            Patch(harmony, SlamType, "OnEnter", nameof(ProtectedCastPostfix), false);
            Patch(harmony, FistSlamType, "OnEnter", nameof(ProtectedCastPostfix), false);
        }

        /// <summary>
        /// Resolves the target method and the named patch method on this class, then attaches the
        /// patch as a prefix or a postfix. Every failure is logged and swallowed.
        /// </summary>
        private static void Patch(Harmony harmony, Type type, string methodName, string patchName, bool isPrefix, Type[] parameters = null)
        {
            try
            {
                var original = parameters == null
                    ? AccessTools.Method(type, methodName)
                    : AccessTools.Method(type, methodName, parameters);
                var patch = AccessTools.Method(typeof(MithrixSkillControl), patchName);
                if (original == null || patch == null)
                {
                    _log.LogWarning("找不到补丁目标：" + type.FullName + "." + methodName + " / " + patchName);
                    return;
                }
                var method = new HarmonyMethod(patch);
                if (isPrefix) harmony.Patch(original, prefix: method);
                else harmony.Patch(original, postfix: method);
                _log.LogInfo("补丁已挂载：" + type.FullName + "." + methodName + " ← " + patchName);
            }
            catch (Exception e) { _log.LogError("挂载补丁失败：" + type.FullName + "." + methodName + " —— " + e); }
        }

        // ---- 限制玩家无法操作的技能 -------------------------------------

        public static bool CanExecutePrefix(GenericSkill __instance, ref bool __result)
        {
            // When disabled or not running as the server, returning true lets the original
            // CanExecute decide.
            if (!MithrixAim.Enabled || !NetworkServer.active) return true;
            // During a forced execution only the forced skill passes. A forced utility is still
            // refused while the post-cast lockout runs, and a forced primary always passes here.
            if (_forcing && ReferenceEquals(__instance, _forcingSkill))
            {
                var body = GetBody(__instance);
                if (body != null && IsShiftLocked(body))
                {
                    var loc = body.GetComponent<SkillLocator>();
                    if (loc != null && ReferenceEquals(__instance, loc.utility)) { __result = false; return false; }
                }
                return true;
            }
            // Returning false from a Harmony prefix skips the original method, so the false
            // written to __result becomes the answer.
            if (!IsBlocked(__instance)) return true;
            __result = false;
            return false;
        }

        public static bool IsReadyPrefix(GenericSkill __instance, ref bool __result)
        {
            // IsReady gets the same veto as CanExecute, but without the lockout refusal for a
            // forced utility.
            if (!MithrixAim.Enabled || !NetworkServer.active) return true;
            if (_forcing && ReferenceEquals(__instance, _forcingSkill)) return true;
            if (!IsBlocked(__instance)) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Decides whether a skill may be used outside a forced call. Inside the shockwave every
        /// slot is blocked. The utility is always blocked, so slides happen only through
        /// TryForceShift. The secondary needs a target within M2MaxDistance, an allowed height and
        /// no jump lockout. A non-sprinting primary is blocked whenever the secondary could swing
        /// instead. Other slots pass.
        /// </summary>
        private static bool IsBlocked(GenericSkill skill)
        {
            if (skill == null) return false;
            var body = GetBody(skill);
            if (body == null || !MithrixAim.IsMithrix(body)) return false;
            var loc = body.GetComponent<SkillLocator>();
            if (loc == null) return false;
            if (InShockwave(body)) return true;
            if (ReferenceEquals(skill, loc.utility)) return true;

            Vector3 target;
            float distance;
            bool hasTarget = TryGetTarget(body, out target, out distance);
            // With no target the height difference is taken as 0, so HeightBlocks cannot block on
            // it.
            float heightAbove = hasTarget ? target.y - body.corePosition.y : 0f;

            if (ReferenceEquals(skill, loc.secondary))
            {
                if (JumpSwingLocked(body)) return true;
                if (!hasTarget) return true;
                if (distance > _m2MaxDistance.Value) return true;
                if (HeightBlocks(heightAbove)) return true;
            }
            else if (ReferenceEquals(skill, loc.primary))
            {
                // A sprinting primary is never blocked by the height and swing rules below.
                if (body.isSprinting) return false;
                if (hasTarget && HeightBlocks(heightAbove)) return true;
                // Example: the target is 20 m away and 5 m higher, and the secondary has stock and
                // no cooldown. HammerSwingAvailable is true, so the primary is refused and only
                // the secondary stays usable.
                if (HammerSwingAvailable(loc, hasTarget, distance, heightAbove)) return true;
            }
            return false;
        }

        // 目标高出自身超过 MaxHeightAbove 时挥锤/非奔跑锤不可用（同时是跳跃触发阈值）。
        private static bool HeightBlocks(float heightAbove)
        {
            // A limit of 0 or less turns the height rule off. Example with a limit of 13: a target
            // 13 m higher is allowed, while one 13.5 m higher is blocked.
            var max = _maxHeightAbove.Value;
            return max > 0f && heightAbove > max;
        }

        /// <summary>
        /// True when any state machine on the body is in UltChannelState or a subclass of it.
        /// </summary>
        private static bool InShockwave(CharacterBody body)
        {
            if (body == null || GetState == null) return false;
            var machines = body.GetComponents<EntityStateMachine>();
            for (int i = 0; i < machines.Length; i++)
            {
                var machine = machines[i];
                if (machine == null) continue;
                var state = GetState.Invoke(machine, null) as EntityState;
                if (state != null && ShockwaveType.IsInstanceOfType(state)) return true;
            }
            return false;
        }

        /// <summary>
        /// Applies the secondary's rules from IsBlocked and adds readiness: stock above zero and a
        /// cooldown within 0.01 s of done.
        /// </summary>
        private static bool HammerSwingAvailable(SkillLocator locator, bool hasTarget, float distance, float heightAbove)
        {
            var secondary = locator.secondary;
            if (secondary == null || !hasTarget) return false;
            if (JumpSwingLocked(locator.GetComponent<CharacterBody>())) return false;
            if (distance > _m2MaxDistance.Value || HeightBlocks(heightAbove)) return false;
            return secondary.stock > 0 && secondary.cooldownRemaining <= 0.01f;
        }

        /// <summary>
        /// True for SwingLockout seconds after an injected jump, and a value of 0 turns the lockout
        /// off. Example: a jump at t=10 with a 2 s window locks the secondary until t=12.
        /// </summary>
        private static bool JumpSwingLocked(CharacterBody body)
        {
            float window = _jumpSwingLockout.Value;
            if (body == null || window <= 0f) return false;
            float start;
            return _lastJump.TryGetValue(body.GetInstanceID(), out start)
                && Time.time - start < window;
        }

        /// <summary>
        /// Prefers a CharacterBody on the skill's own object and falls back to the characterBody
        /// property. Any reflection exception yields null, which callers treat as not a controlled
        /// body.
        /// </summary>
        private static CharacterBody GetBody(GenericSkill skill)
        {
            var body = skill.GetComponent<CharacterBody>();
            if (body != null) return body;
            if (GetSkillBody == null) return null;
            try { return GetSkillBody.Invoke(skill, null) as CharacterBody; }
            catch (Exception) { return null; }
        }

        // ---- 冲击波阶段强制接续 ------------------------------------------

        public static bool ForceInterruptPrefix(EntityStateMachine __instance, EntityState __0, ref bool __result)
        {
            // __0 is the incoming state. While forcing, every interrupt is granted so the forced
            // skill can replace whatever is running.
            if (!NetworkServer.active) return true;
            if (_forcing)
            {
                __result = true;
                return false;
            }
            if (__instance == null || __0 == null || GetState == null) return true;
            var current = GetState.Invoke(__instance, null) as EntityState;
            // Only a running shockwave state is protected. Another shockwave state may still
            // replace it, and any other state is refused.
            if (current == null || !ShockwaveType.IsInstanceOfType(current)) return true;
            if (ShockwaveType.IsInstanceOfType(__0)) return true;
            __result = false;
            return false;
        }

        // ---- 普通跳跃注入一次空格按下 -------------------------------------

        // 只注入游戏自身会消耗的那一次普通跳跃按下；R 的飞跃仍由游戏原逻辑处理。
        public static void JumpPulsePrefix(object __instance)
        {
            if (!MithrixAim.Enabled || !NetworkServer.active) return;
            // The Count check skips the body lookup on every jump evaluation while nothing is
            // queued.
            if (_jumpPending.Count == 0 || JumpInputReceived == null) return;
            try
            {
                var state = __instance as EntityState;
                if (state == null || state.outer == null) return;
                var body = state.outer.GetComponent<CharacterBody>();
                if (body == null || !MithrixAim.IsMithrix(body)) return;
                int key = body.GetInstanceID();
                float queuedAt;
                if (!_jumpPending.TryGetValue(key, out queuedAt)) return;
                // The entry is removed before the age check, so a request older than 0.5 s is
                // dropped rather than retried.
                _jumpPending.Remove(key);
                if (Time.time - queuedAt > 0.5f) return;

                // Setting the flag before the original ProcessJump runs makes it consume exactly
                // one press. The time is then stored both for the cooldown and swing lockout and
                // for the follow-up hammer in TryHammerAfterJump.
                JumpInputReceived.SetValue(state, true);
                _lastJump[key] = Time.time;
                _jumpHammerPending[key] = Time.time;
                if (MithrixAim.DebugEnabled && _log != null)
                    _log.LogInfo("米斯历克斯普通跳跃：已注入一次空格按下（不是 R 飞跃）。");
            }
            catch (Exception e) { LogError("跳跃脉冲注入失败", e); }
        }

        // ---- R / M1 释放锁定闪身 -----------------------------------------

        public static void SpecialExecutedPostfix(GenericSkill __instance, bool __result)
        {
            // Only a successful execution of the special slot counts as a cast.
            if (!__result || !MithrixAim.Enabled || !NetworkServer.active) return;
            try
            {
                var body = GetBody(__instance);
                if (body == null || !MithrixAim.IsMithrix(body)) return;
                var loc = body.GetComponent<SkillLocator>();
                if (loc == null || !ReferenceEquals(__instance, loc.special)) return;
                MarkProtectedCast(body);
            }
            catch (Exception e) { LogError("R 释放记录失败", e); }
        }

        /// <summary>
        /// Shared postfix for the sky leap enter and hold states, the ult enter state and both slam
        /// states. Any of them on a controlled body starts the lockout.
        /// </summary>
        public static void ProtectedCastPostfix(object __instance)
        {
            if (!MithrixAim.Enabled || !NetworkServer.active) return;
            try
            {
                var state = __instance as EntityState;
                if (state == null || state.outer == null) return;
                var body = state.outer.GetComponent<CharacterBody>();
                if (body == null || !MithrixAim.IsMithrix(body)) return;
                MarkProtectedCast(body);
            }
            catch (Exception e) { LogError("施法锁定记录失败", e); }
        }

        private static void MarkProtectedCast(CharacterBody body)
        {
            int key = body.GetInstanceID();
            float start;
            // A cast during an active lockout does not restart it. Example with a 3 s lockout:
            // casts at t=10 and t=12 both leave the start at t=10, so the slide unlocks at t=13.
            if (_lastProtectedCast.TryGetValue(key, out start) && Time.time - start < _castLockout.Value) return;
            _lastProtectedCast[key] = Time.time;
            if (MithrixAim.DebugEnabled && _log != null)
                _log.LogInfo("米斯历克斯释放 R / 重锤：闪身锁定 " + _castLockout.Value.ToString("F1") + " 秒。");
        }

        private static bool IsShiftLocked(CharacterBody body)
        {
            // A lockout of 0 or less disables the check. Otherwise the slide is locked for
            // PostCastLockout seconds after the recorded cast.
            if (body == null || _castLockout.Value <= 0f) return false;
            float start;
            return _lastProtectedCast.TryGetValue(body.GetInstanceID(), out start) && Time.time - start < _castLockout.Value;
        }

        // ---- 闪身：倾斜角注入 ---------------------------------------------

        public static void SlideIntroPostfix(object __instance)
        {
            if (!MithrixAim.Enabled || !NetworkServer.active) return;
            try
            {
                var state = __instance as EntityState;
                if (state == null || state.outer == null) return;
                var body = state.outer.GetComponent<CharacterBody>();
                if (body == null || !MithrixAim.IsMithrix(body)) return;
                int key = body.GetInstanceID();
                ShiftPlan plan;
                if (!_pending.TryGetValue(key, out plan)) return;
                // Plans older than 2 s are discarded here instead of being applied.
                if (Time.time - plan.time > 2f)
                {
                    _pending.Remove(key);
                    return;
                }
                // Replaces the intro with SlideForwardState and turns the body toward the target.
                // The plan stays in _pending so that the following slide-state entry can consume
                // it.
                state.outer.SetNextState(new SlideForwardState());
                ApplyDirection(state.outer, plan.direction);
            }
            catch (Exception e) { LogError("闪身前奏处理失败", e); }
        }

        public static void SlideEnterPostfix(object __instance)
        {
            if (!MithrixAim.Enabled || !NetworkServer.active) return;
            try
            {
                var state = __instance as EntityState;
                if (state == null || state.outer == null) return;
                var body = state.outer.GetComponent<CharacterBody>();
                if (body == null || !MithrixAim.IsMithrix(body)) return;
                int key = body.GetInstanceID();
                ShiftPlan plan;
                if (!_pending.TryGetValue(key, out plan)) return;
                // The plan is consumed whether or not it is still fresh, so one plan steers at
                // most one slide entry.
                _pending.Remove(key);
                if (Time.time - plan.time > 2f) return;     // 注入得太久之前，本轮不再生效

                // Moving the plan to _active lets MaintainActiveShift keep reapplying tilt and
                // direction for as long as the slide runs.
                _active[key] = plan;
                ApplyTilt(state, plan.tilt);
                ApplyDirection(state.outer, plan.direction);
                if (MithrixAim.DebugEnabled)
                    _log.LogInfo("米斯历克斯闪身：倾斜 " + plan.tilt.ToString("F1") + " 度。");
            }
            catch (Exception e) { LogError("滑步进入处理失败", e); }
        }

        public static void SlideFixedUpdatePostfix(object __instance)
        {
            if (!MithrixAim.Enabled || !NetworkServer.active) return;
            try
            {
                // With the defaults (reduction 0.5, share 0.5), trigger is 1 − 0.25 = 0.75, so a 1
                // s slide ends at fixedAge 0.75. Share 1 with reduction 0.5 gives 0.5.
                float reduction = Mathf.Clamp01(_recoveryReduction.Value);
                if (reduction <= 0f) return;
                if (SlideDuration == null || GetFixedAge == null) return;
                float duration = (float)SlideDuration.GetValue(null);
                if (duration <= 0f) return;
                // 后摇只取状态时长的一段尾巴：在 duration×(1−share×reduction) 处提前结束，
                // 尾段按缩减比例砍掉。闪身前奏保持整段。
                float share = Mathf.Clamp01(_recoveryShare.Value);
                float trigger = 1f - share * reduction;
                // Trigger reaches 1 when share or reduction is 0, and reaches 0 when both are 1.
                // Either end leaves the slide untouched.
                if (trigger <= 0f || trigger >= 1f) return;
                var state = __instance as EntityState;
                if (state == null || state.outer == null) return;
                if ((float)GetFixedAge.Invoke(state, null) < duration * trigger) return;
                var machine = state.outer;
                // Switches to the main state only when nothing else is already queued, so an
                // existing pending transition is not overwritten.
                if (!machine.HasPendingState()) machine.SetNextStateToMain();
            }
            catch (Exception e) { LogError("闪身后摇处理失败", e); }
        }

        /// <summary>
        /// Rotates the slide by tilt degrees around the world up axis, and a negative angle tilts
        /// to the other side.
        /// </summary>
        private static void ApplyTilt(EntityState state, float tilt)
        {
            if (SlideRotation == null) return;
            SlideRotation.SetValue(state, Quaternion.AngleAxis(tilt, Vector3.up));
        }

        private static void ApplyDirection(EntityStateMachine machine, Vector3 direction)
        {
            // Near-zero directions are ignored so the body keeps its current facing. Both forward
            // and moveVector are set so that facing and movement agree.
            if (machine == null || direction.sqrMagnitude < 0.0001f) return;
            var cd = machine.GetComponent<CharacterDirection>();
            if (cd == null) return;
            cd.forward = direction;
            cd.moveVector = direction;
        }

        // ---- 每帧条件控制 -------------------------------------------------

        internal static void Tick()
        {
            if (!MithrixAim.Enabled || _tickStopped || !NetworkServer.active) return;
            try
            {
                ReadOnlyCollection<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
                if (bodies == null) return;
                for (int i = 0; i < bodies.Count; i++)
                {
                    var body = bodies[i];
                    if (body == null || !MithrixAim.IsMithrix(body)) continue;
                    Vector3 target;
                    float distance;
                    bool hasTarget = TryGetTarget(body, out target, out distance);
                    Vector3 direction = hasTarget ? Horizontal(body.corePosition, target) : Vector3.zero;
                    int key = body.GetInstanceID();
                    // During the shockwave every queued slide and jump for the body is dropped,
                    // and nothing new is considered this frame.
                    if (InShockwave(body))
                    {
                        _pending.Remove(key); _active.Remove(key);
                        _jumpPending.Remove(key); _jumpHammerPending.Remove(key);
                        continue;
                    }

                    float heightAbove = hasTarget ? target.y - body.corePosition.y : 0f;
                    // The jump and the follow-up hammer are handled before any slide decision in
                    // each frame.
                    TryConditionalJump(key, hasTarget, distance, heightAbove);
                    TryHammerAfterJump(body, key, hasTarget, heightAbove);

                    float[] used = GetLastUsed(key);
                    bool hammerRecoveryArmed, hammerRecoveryPending;
                    // armed means the current hammer swing may be cancelled by a slide now.
                    // pending means a swing is still inside its window, which holds back the other
                    // reasons so the utility stays available for it.
                    EvaluateHammerRecovery(body, key, used, out hammerRecoveryArmed, out hammerRecoveryPending);

                    // 保护性施法的锁定窗口内不再尝试闪身。
                    bool protectedCast = IsShiftLocked(body);
                    int forcedReason = -1;
                    float forcedTilt = 0f;
                    if (!protectedCast)
                    {
                        bool slow = IsSlowed(body);
                        // Priority order: hammer recovery, then slowed movement with no tilt, then
                        // target distance inside DistanceMin..DistanceMax. Slow and distance check
                        // their own reason cooldown here, while EvaluateHammerRecovery already
                        // checked readiness for recovery.
                        if (hammerRecoveryArmed)
                        {
                            // 锤击后摇理由优先触发。
                            forcedReason = ReasonHammerRecovery;
                            forcedTilt = RandomTilt(_tiltRecoveryMin.Value, _tiltRecoveryMax.Value);
                        }
                        else if (!hammerRecoveryPending && slow && ReasonReady(used, ReasonSlow))
                        {
                            forcedReason = ReasonSlow;
                            forcedTilt = 0f;
                        }
                        else if (!hammerRecoveryPending && hasTarget
                                 && distance >= _distanceMin.Value && distance <= _distanceMax.Value
                                 && ReasonReady(used, ReasonDistance))
                        {
                            forcedReason = ReasonDistance;
                            forcedTilt = RandomTilt(_tiltDistanceMin.Value, _tiltDistanceMax.Value);
                        }
                    }

                    // A slide needs a horizontal direction to the target. With no target the
                    // direction is zero and nothing is forced, not even for the slow reason.
                    if (forcedReason >= 0 && direction.sqrMagnitude > 0.0001f)
                        TryForceShift(body, key, used, forcedReason, forcedTilt, direction, distance);

                    // Runs every frame even when no new slide is forced, so an ongoing slide stays
                    // aimed.
                    MaintainActiveShift(body, key, direction);
                }
                CleanupStalePlans();
            }
            catch (Exception e)
            {
                // Any exception stops all per-frame control, so an error that repeats every frame
                // is logged only once.
                _tickStopped = true;
                if (_log != null) _log.LogError("技能条件控制每帧逻辑异常，已停止：" + e);
            }
        }

        /// <summary>
        /// Queues a jump only when the target is more than MaxHeightAbove higher and within
        /// MaxDistance in 3D, no jump is already queued, and the cooldown has passed. Example with
        /// defaults: a target 15 m higher and 30 m away, with the last jump 6 s ago, is queued.
        /// </summary>
        private static void TryConditionalJump(int key, bool hasTarget, float distance, float heightAbove)
        {
            float cooldown = _jumpCooldown.Value;
            float limit = _maxHeightAbove.Value;
            if (cooldown <= 0f || limit <= 0f || !hasTarget) return;
            if (heightAbove <= limit) return;                 // 不超上限的高度差由挥锤处理
            if (distance > _jumpMaxDistance.Value) return;
            if (_jumpPending.ContainsKey(key)) return;
            float last;
            if (_lastJump.TryGetValue(key, out last) && Time.time - last < cooldown) return;
            _jumpPending[key] = Time.time;
            if (MithrixAim.DebugEnabled && _log != null)
                _log.LogInfo("米斯历克斯尝试普通跳跃：目标高出 " + heightAbove.ToString("F1")
                    + "m，距离 " + distance.ToString("F1") + "m，已排队空格按下。");
        }

        /// <summary>
        /// Waits up to SwingLockout seconds after an injected jump for the target to come within
        /// MaxHeightAbove, then fires the primary once.
        /// </summary>
        private static void TryHammerAfterJump(CharacterBody body, int key, bool hasTarget, float heightAbove)
        {
            // SwingLockout 同时控制本轮“跳上去后立刻用锤”的请求窗口；设为 0 则不再跳跃后用锤。
            float window = _jumpSwingLockout.Value;
            float jumpTime;
            if (!_jumpHammerPending.TryGetValue(key, out jumpTime)) return;
            if (window <= 0f || !hasTarget || Time.time - jumpTime > window)
            {
                _jumpHammerPending.Remove(key);
                return;
            }
            // The request stays open while the target is still too high.
            if (HeightBlocks(heightAbove)) return; // 没有真正跳到 MaxHeightAbove 内，继续等待

            var locator = body.GetComponent<SkillLocator>();
            if (locator == null || locator.primary == null) return;
            var primary = locator.primary;
            if (primary.stock <= 0 || primary.cooldownRemaining > 0.01f) return;

            // 非奔跑 M1 重锤：执行期间临时取消奔跑状态并放行，执行后立刻恢复奔跑状态。
            bool wasSprinting = body.isSprinting;
            // Sprinting is switched off only for the ExecuteIfReady call, which makes this a
            // non-sprint swing. The finally block restores sprinting and clears the forcing flags
            // even if the execution throws.
            _forcing = true; _forcingSkill = primary;
            bool fired;
            try { body.isSprinting = false; fired = primary.ExecuteIfReady(); }
            finally { body.isSprinting = wasSprinting; _forcing = false; _forcingSkill = null; }
            // If the swing did not fire, the request stays and is retried each frame until its
            // window ends.
            if (!fired) return;

            _jumpHammerPending.Remove(key);
            if (MithrixAim.DebugEnabled && _log != null)
                _log.LogInfo("跳跃后目标高度已达标，立刻使用重锤：高出 "
                    + heightAbove.ToString("F1") + "m。");
        }

        /// <summary>
        /// Forces the utility when it is ready and not locked, records the use of the reason, and
        /// marks a hammer recovery as spent so each swing triggers at most one slide.
        /// </summary>
        private static void TryForceShift(CharacterBody body, int key, float[] used, int reason,
                                          float tilt, Vector3 direction, float distance)
        {
            if (InShockwave(body)) return;
            if (IsShiftLocked(body)) return;
            var locator = body.GetComponent<SkillLocator>();
            if (locator == null || locator.utility == null) return;
            var utility = locator.utility;
            if (utility.stock <= 0 || utility.cooldownRemaining > 0.01f) return;

            // The plan is stored before executing because the slide postfixes look it up once the
            // slide states enter. If the execution fails, the plan is withdrawn.
            _pending[key] = new ShiftPlan { tilt = tilt, direction = direction, time = Time.time };
            _forcing = true; _forcingSkill = utility;
            bool fired;
            try { fired = utility.ExecuteIfReady(); }
            finally { _forcing = false; _forcingSkill = null; }
            if (!fired) { _pending.Remove(key); return; }
            used[reason] = Time.time;
            if (reason == ReasonHammerRecovery) MarkRecoveryFired(key);
            if (MithrixAim.DebugEnabled && _log != null)
            {
                // The names are indexed by reason, so their order must follow the Reason
                // constants.
                string[] names = { "移速低于预期", "挥锤后摇", "距离 " + _distanceMin.Value.ToString("F0") + "~" + _distanceMax.Value.ToString("F0") + "m" };
                _log.LogInfo("米斯历克斯闪身已强制触发：理由「" + names[reason] + "」，距离 "
                    + (float.IsInfinity(distance) ? -1f : distance).ToString("F1") + "m，倾斜 "
                    + tilt.ToString("F1") + " 度。");
            }
        }

        /// <summary>
        /// Reapplies the plan to every machine whose state is a slide, following the target when a
        /// direction is available. Once no slide is running the plan is dropped. The updated copy
        /// is written back because ShiftPlan is a struct.
        /// </summary>
        private static void MaintainActiveShift(CharacterBody body, int key, Vector3 direction)
        {
            ShiftPlan plan;
            if (!_active.TryGetValue(key, out plan)) return;

            bool found = false;
            var machines = body.GetComponents<EntityStateMachine>();
            for (int i = 0; i < machines.Length; i++)
            {
                var machine = machines[i];
                if (machine == null) continue;
                if (GetState == null) continue;
                var state = GetState.Invoke(machine, null) as EntityState;
                if (state == null || !SlideBaseType.IsInstanceOfType(state)) continue;
                found = true;
                if (direction.sqrMagnitude > 0.0001f) plan.direction = direction;
                ApplyDirection(machine, plan.direction);
                ApplyTilt(state, plan.tilt);
            }
            if (!found) { _active.Remove(key); return; }
            _active[key] = plan;
        }

        private static void CleanupStalePlans()
        {
            // Age limits: pending plans last 2 s and queued jumps 1 s. Active plans last 10 s from
            // the moment they were queued. Recovery records last delay + max(1, ReasonCooldown) +
            // 2, which is 5 s with defaults, just past EvaluateHammerRecovery's deadline.
            if (_pending.Count > 0)
            {
                // Keys are collected first because a Dictionary cannot be modified while it is
                // being enumerated.
                var stale = new List<int>();
                foreach (var pair in _pending)
                    if (Time.time - pair.Value.time > 2f) stale.Add(pair.Key);
                for (int i = 0; i < stale.Count; i++) _pending.Remove(stale[i]);
            }
            if (_active.Count > 0)
            {
                var stale = new List<int>();
                foreach (var pair in _active)
                    if (Time.time - pair.Value.time > 10f) stale.Add(pair.Key);
                for (int i = 0; i < stale.Count; i++) _active.Remove(stale[i]);
            }

            // 只留下最多可能还在等待延迟的后摇记录。
            float recoveryMax = Mathf.Max(0f, _hammerRecoveryDelay.Value) + Mathf.Max(1f, _reasonCooldown.Value) + 2f;
            if (_recoveries.Count > 0)
            {
                var stale = new List<int>();
                foreach (var pair in _recoveries)
                    if (Time.time - pair.Value.start > recoveryMax) stale.Add(pair.Key);
                for (int i = 0; i < stale.Count; i++) _recoveries.Remove(stale[i]);
            }
            if (_lastProtectedCast.Count > 0)
            {
                // With the default 3 s lockout, cast times are kept for 13 s.
                float max = Mathf.Max(3f, _castLockout.Value) + 10f;
                var stale = new List<int>();
                foreach (var pair in _lastProtectedCast)
                    if (Time.time - pair.Value > max) stale.Add(pair.Key);
                for (int i = 0; i < stale.Count; i++) _lastProtectedCast.Remove(stale[i]);
            }
            if (_lastJump.Count > 0)
            {
                // With the default 5 s cooldown, jump times are kept for 15 s.
                float max = Mathf.Max(5f, _jumpCooldown.Value) + 10f;
                var stale = new List<int>();
                foreach (var pair in _lastJump)
                    if (Time.time - pair.Value > max) stale.Add(pair.Key);
                for (int i = 0; i < stale.Count; i++) _lastJump.Remove(stale[i]);
            }
            if (_jumpPending.Count > 0)
            {
                var stale = new List<int>();
                foreach (var pair in _jumpPending)
                    if (Time.time - pair.Value > 1f) stale.Add(pair.Key);
                for (int i = 0; i < stale.Count; i++) _jumpPending.Remove(stale[i]);
            }
            if (_jumpHammerPending.Count > 0)
            {
                // 超过等待窗口的跳跃后用锤请求不再保留。
                float max = Mathf.Max(0f, _jumpSwingLockout.Value) + 2f;
                // With the default 2 s SwingLockout, follow-up requests are kept for 4 s.
                var stale = new List<int>();
                foreach (var pair in _jumpHammerPending)
                    if (Time.time - pair.Value > max) stale.Add(pair.Key);
                for (int i = 0; i < stale.Count; i++) _jumpHammerPending.Remove(stale[i]);
            }
        }

        /// <summary>
        /// Creates the array on first use with every entry at -999, so each reason counts as ready
        /// immediately.
        /// </summary>
        private static float[] GetLastUsed(int key)
        {
            float[] used;
            if (!_lastUsed.TryGetValue(key, out used))
            {
                used = new float[ReasonCount];
                for (int i = 0; i < used.Length; i++) used[i] = -999f;
                _lastUsed[key] = used;
            }
            return used;
        }

        private static bool ReasonReady(float[] used, int reason)
        {
            // Example: with a 2 s cooldown and a last use at t=10, the reason is ready again from
            // t=12.
            return Time.time - used[reason] >= _reasonCooldown.Value;
        }

        /// <summary>
        /// Picks a magnitude between the bounds, given in either order, and then a random sign.
        /// Example: bounds 60 and 30 may give 45 or -45.
        /// </summary>
        private static float RandomTilt(float min, float max)
        {
            float low = Mathf.Min(min, max), high = Mathf.Max(min, max);
            float angle = UnityEngine.Random.Range(low, high);
            return UnityEngine.Random.value < 0.5f ? angle : -angle;
        }

        private static bool IsSlowed(CharacterBody body)
        {
            // Compares the current speed with the base speed, multiplied by the sprint multiplier
            // (at least 1) when sprinting. Example: base 7, sprinting ×1.45, threshold 0.02 gives
            // an expected 10.15, so the body counts as slowed below 9.947.
            float multiplier = body.isSprinting ? Mathf.Max(1f, body.sprintingSpeedMultiplier) : 1f;
            float expected = body.baseMoveSpeed * multiplier;
            if (expected <= 0f) return false;
            return body.moveSpeed < expected * (1f - Mathf.Clamp01(_slowThreshold.Value));
        }

        // 挥击开始（meleeAttackTicks > 0）且超过优先级覆盖时间后，为本次挥击登记一条后摇记录。
        private static void TrackHammerRecovery(CharacterBody body, int key)
        {
            if (GetState == null) return;
            var machines = body.GetComponents<EntityStateMachine>();
            for (int i = 0; i < machines.Length; i++)
            {
                var machine = machines[i];
                if (machine == null) continue;
                EntityState state = GetState.Invoke(machine, null) as EntityState;
                if (state == null) continue;
                Type type = state.GetType();
                // The type must match exactly: only SprintBash and SprintBashHurt count. The first
                // machine found in one of them decides, and the method returns after it.
                if (type != BashType && type != BashHurtType) continue;
                int ticks = MeleeTicks != null ? (int)MeleeTicks.GetValue(state) : 0;
                if (ticks <= 0) return;                       // 挥击尚未开始，等待确认
                float fixedAge = GetFixedAge != null ? (float)GetFixedAge.Invoke(state, null) : 0f;
                float priority = BashPriorityDuration != null ? (float)BashPriorityDuration.GetValue(null) : 0f;
                if (priority <= 0f) priority = 0.3f;          // 默认优先覆盖时间
                if (fixedAge < priority) return;              // 挥击准备帧，可能被再次按击覆盖
                HammerRecoveryRecord prior;
                // The identity of the state instance keeps one record per swing. A new swing
                // replaces the previous record and resets fired.
                if (_recoveries.TryGetValue(key, out prior) && ReferenceEquals(prior.state, state)) return;  // 本次挥击已记录
                _recoveries[key] = new HammerRecoveryRecord { state = state, start = Time.time, fired = false };
                return;
            }
        }

        /// <summary>
        /// Example with defaults (delay 1 s, cooldown 2 s): a record made at t=10 is pending from
        /// t=10 to t=13, and armed from t=11 once the recovery reason is ready.
        /// </summary>
        private static void EvaluateHammerRecovery(CharacterBody body, int key, float[] used,
                                                   out bool armed, out bool pending)
        {
            armed = false;
            pending = false;
            TrackHammerRecovery(body, key);
            HammerRecoveryRecord record;
            if (!_recoveries.TryGetValue(key, out record) || record.fired) return;

            float delay = Mathf.Max(0f, _hammerRecoveryDelay.Value);
            float deadline = delay + Mathf.Max(1f, _reasonCooldown.Value);
            float elapsed = Time.time - record.start;
            if (elapsed > deadline) return;           // 过期但未被覆盖：保留到滞后清理
            pending = true;
            if (elapsed >= delay && ReasonReady(used, ReasonHammerRecovery)) armed = true;
        }

        /// <summary>
        /// The struct is copied out, changed and stored back. Changing only the copy would leave
        /// the dictionary entry unchanged.
        /// </summary>
        private static void MarkRecoveryFired(int key)
        {
            HammerRecoveryRecord record;
            if (!_recoveries.TryGetValue(key, out record)) return;
            record.fired = true;
            _recoveries[key] = record;
        }

        /// <summary>
        /// Prefers a BaseAI on the master, otherwise the first AiComponents entry. It uses the
        /// enemy's bullseye and falls back to the transform position. Without a target, distance
        /// stays at positive infinity.
        /// </summary>
        private static bool TryGetTarget(CharacterBody body, out Vector3 position, out float distance)
        {
            position = Vector3.zero;
            distance = float.PositiveInfinity;
            var master = body.master;
            if (master == null) return false;
            var ai = master.GetComponent<RoR2.CharacterAI.BaseAI>();
            if (ai == null && master.AiComponents != null && master.AiComponents.Count > 0)
                ai = master.AiComponents[0];
            if (ai == null) return false;

            Vector3 bullseye;
            var enemy = ai.currentEnemy;
            if (enemy != null && enemy.GetBullseyePosition(out bullseye)) position = bullseye;
            else if (enemy != null && enemy.gameObject != null) position = enemy.gameObject.transform.position;
            else return false;

            // Distance is the straight 3D line from the body's core, and callers compute the
            // height difference separately.
            distance = Vector3.Distance(body.corePosition, position);
            return true;
        }

        /// <summary>
        /// Flattens the offset onto the horizontal plane. It returns zero when the two points are
        /// nearly stacked vertically, which callers treat as having no direction.
        /// </summary>
        private static Vector3 Horizontal(Vector3 from, Vector3 to)
        {
            var delta = to - from;
            delta.y = 0f;
            return delta.sqrMagnitude < 0.0001f ? Vector3.zero : delta.normalized;
        }

        private static void LogError(string context, Exception e)
        {
            // The counter is shared by all contexts, so only the first five errors overall are
            // logged.
            if (_errorCount++ < 5 && _log != null)
                _log.LogError(context + "：" + e);
        }

        /// <summary>
        /// One record per body: the swing's state instance, when it was recorded, and whether a
        /// slide has already used it.
        /// </summary>
        private struct HammerRecoveryRecord
        {
            public EntityState state;
            public float start;
            public bool fired;
        }

        /// <summary>
        /// tilt is in degrees, direction is a horizontal unit vector toward the target, and time is
        /// when the plan was queued, used for the freshness checks.
        /// </summary>
        private struct ShiftPlan { public float tilt; public Vector3 direction; public float time; }
    }
}
