/*
 * Turns Mithrix toward his current aggro target while he swings or slams, and only on the server.
 * Init binds the config entries and adds a Harmony postfix to OnEnter of each of the four listed
 * attack states. The postfix aims the body once and records the start time. Tick is then run
 * repeatedly (the summary says per frame): it follows the target until FreezeDelay seconds have
 * passed, then holds one stored horizontal direction until the state ends. The two dictionaries
 * are keyed by body instance ID and are shared by both paths; Init must run before either path,
 * because both read _enabled.Value without a null check.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using EntityStates.BrotherMonster;
using HarmonyLib;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using UnityEngine.Networking;

namespace ElvoNia
{
    /// <summary>
    /// 让米斯历克斯在挥锤 / 重锤释放过程中始终把朝向对准当前仇恨目标。
    ///
    /// 以下路径都只在服务端执行：
    ///  1. EntityState.OnEnter 之后：立刻朝向目标，并记录释放起点。
    ///  2. 每帧 Tick（ContinuousTracking 开启时）：跟随目标重新对准。
    ///  3. 冻结（FreezeDelay）：释放一段时间之后，朝向锁定在那一刻，
    ///     此后整个释放过程都不再转动。
    ///
    /// 只做“转向”，不做位移也不做命中物理。
    /// </summary>
    internal static class MithrixAim
    {
        /// <summary>
        /// Harmony instance ID under which every OnEnter postfix in Init is registered.
        /// </summary>
        private const string HarmonyId = "com.obbenor.elvonia.mithrix";

        // 修正作用的目标状态：挥锤 / 重锤，以及第四阶段（失去锤子）的对应状态。
        private static readonly Type[] NormalStates =
        {
            typeof(WeaponSlam),        // 挥锤
            typeof(SprintBash),        // 蓄力重锤
        };
        /// <summary>
        /// Init patches these states as well, but IsTracked accepts them only while IncludeHurtForm
        /// is on, so that setting can change at runtime without re-patching.
        /// </summary>
        private static readonly Type[] HurtStates =
        {
            typeof(FistSlam),          // 失去锤子后的砸地
            typeof(SprintBashHurt),    // 失去锤子后的挥击
        };
        // 状态机上取不到 CharacterDirection 时的后备取法
        private static readonly MethodInfo GetDirection =
            AccessTools.PropertyGetter(typeof(EntityState), "characterDirection");
        /// <summary>
        /// Tick reads each machine's current state through this reflected getter rather than
        /// through a direct member access.
        /// </summary>
        private static readonly MethodInfo GetState =
            AccessTools.PropertyGetter(typeof(EntityStateMachine), "state");
        /// <summary>
        /// Reflected because AI targets other than currentEnemy are read from members that the code
        /// does not reach directly.
        /// </summary>
        private static readonly MethodInfo GetCustomTarget =
            AccessTools.PropertyGetter(typeof(BaseAI), "customTarget");
        private static readonly FieldInfo BufferedTarget =
            AccessTools.Field(typeof(BaseAI), "bufferedTarget");

        private static ManualLogSource _log;
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _continuous;
        private static ConfigEntry<bool> _includeHurt;
        private static ConfigEntry<bool> _debug;
        private static ConfigEntry<float> _freezeDelay;

        /// <summary>
        /// Counts OnEnter failures so that LogError writes only the first five.
        /// </summary>
        private static int _errorCount;
        /// <summary>
        /// Once set, this stays true for the rest of the process; nothing resets it, so per-frame
        /// tracking stays off even if the error never happens again.
        /// </summary>
        private static bool _tickStopped;
        /// <summary>
        /// Becomes true only after the catalog has resolved at least one of the two body indexes.
        /// </summary>
        private static bool _catalogChecked;

        // 挥锤/重锤刚进入时的服务端时间，按 characterBody 的 instanceID 记录。
        // 状态结束后即被 Tick 里的“消失”判定清掉。
        private static readonly Dictionary<int, float> _castStart = new Dictionary<int, float>();
        // 释放一段时间之后冻住的朝向（水平），key 同上。
        private static readonly Dictionary<int, Vector3> _frozen = new Dictionary<int, Vector3>();

        // 米斯历克斯本体与第四阶段本体的 BodyIndex，首次需要时查询。
        private static BodyIndex _brotherIndex = BodyIndex.None;
        private static BodyIndex _hurtIndex = BodyIndex.None;

        internal static bool Enabled
        {
            // Reads false before Init has bound the entry.
            get { return _enabled != null && _enabled.Value; }
        }

        internal static bool DebugEnabled
        {
            get { return _debug != null && _debug.Value; }
        }

        /// <summary>
        /// Binds five config entries under the General and Mithrix sections, then patches each
        /// OnEnter separately, so a state that is missing or fails to patch is logged and skipped
        /// without stopping the others.
        /// </summary>
        internal static void Init(ConfigFile config, ManualLogSource log)
        {
            _log = log;
            _enabled = config.Bind("General", "Enabled", true,
                "总开关：关闭后米斯历克斯的挥锤朝向完全保持原版。");
            _continuous = config.Bind("Mithrix", "ContinuousTracking", true,
                "开启：技能释放后整个攻击过程中每帧重新对准当前仇恨目标（含蓄力期间目标移动）。\n" +
                "关闭：只在进入技能状态的那一刻对准一次。");
            _includeHurt = config.Bind("Mithrix", "IncludeHurtForm", true,
                "是否同时作用于第四阶段失去锤子后的重砸（FistSlam）与挥击（SprintBashHurt）。");
            _debug = config.Bind("General", "DebugLog", false,
                "输出每次对准/无目标的调试日志，排查用。");
            _freezeDelay = config.Bind<float>("Mithrix", "FreezeDelay", 0.6f,
                "挥锤/重锤释放后允许继续跟随目标调整朝向的时长（秒）；超过之后角度冻结，整个释放过程不再转动。设为 0 = 释放瞬间就冻结。ContinuousTracking 关闭时此项无效。");

            var harmony = new Harmony(HarmonyId);

            MethodInfo postfix = AccessTools.Method(typeof(MithrixAim), nameof(OnEnterPostfix));

            // Joins both arrays (2 + 2 = 4 types). Hurt states are always patched here, and the
            // IncludeHurtForm setting is checked later, at runtime.
            Type[] targets = new Type[NormalStates.Length + HurtStates.Length];
            Array.Copy(NormalStates, 0, targets, 0, NormalStates.Length);
            Array.Copy(HurtStates, 0, targets, NormalStates.Length, HurtStates.Length);

            foreach (Type stateType in targets)
            {
                try
                {
                    // AccessTools.Method returns null when the type has no such method; that case
                    // takes the warning branch instead of throwing.
                    MethodInfo original = AccessTools.Method(stateType, "OnEnter");
                    if (original == null)
                    {
                        log.LogWarning("找不到目标方法：" + stateType.FullName + ".OnEnter，该状态不会被修正。");
                        continue;
                    }

                    // As a postfix it runs after the original OnEnter, so whatever facing the game
                    // set on entry is overwritten here.
                    harmony.Patch(original, postfix: new HarmonyMethod(postfix));
                    log.LogInfo("补丁已挂载：" + stateType.FullName + ".OnEnter");
                }
                catch (Exception e)
                {
                    log.LogError("挂载补丁失败：" + stateType.FullName + ".OnEnter —— " + e);
                }
            }
        }

        /// <summary>
        /// 挥锤 / 重锤状态进入之后，立刻把服务端朝向对准当前目标。
        /// </summary>
        public static void OnEnterPostfix(object __instance)
        {
            // __instance is the Harmony-injected state object.
            if (!_enabled.Value || !NetworkServer.active || __instance == null)
            {
                return;
            }

            try
            {
                var state = __instance as EntityState;
                if (state == null || !IsTracked(__instance.GetType()))
                {
                    return;
                }

                EntityStateMachine machine = state.outer;
                // The body is taken from the state machine's GameObject; states whose machine has
                // no CharacterBody are ignored.
                CharacterBody body = machine != null ? machine.GetComponent<CharacterBody>() : null;
                if (body == null)
                {
                    return;
                }

                // Tick later uses the same instance-ID key, so the start time recorded here is the
                // one TickState compares against.
                int key = body.GetInstanceID();
                // 记录起始时间，供 Tick 计算冻结时刻。
                _castStart[key] = Time.time;
                // Clears any frozen direction left from an earlier cast, so each new swing picks a
                // fresh direction once its freeze point arrives.
                _frozen.Remove(key);

                ForceFace(state);

                // With FreezeDelay at 0 or below, the direction is locked at entry. For example, a
                // target 10 units due east is stored as (1,0,0), and TickState reapplies that
                // vector for the whole cast.
                if (_freezeDelay != null && _freezeDelay.Value <= 0f && TryComputeDirection(body, out Vector3 now))
                {
                    _frozen[key] = now;
                }
            }
            catch (Exception e)
            {
                LogError("技能进入时对准失败", e);
            }
        }

        /// <summary>
        /// 每帧调用：对每个米斯历克斯的每台状态机，只要当前状态是被跟踪状态，就重新对准目标。
        /// 状态结束后 state 会变回 Idle 或换成别的状态，自然停止修正。
        /// </summary>
        internal static void Tick()
        {
            // When ContinuousTracking is off, only the single aim in OnEnterPostfix happens.
            if (!_enabled.Value || !_continuous.Value || _tickStopped || !NetworkServer.active)
            {
                return;
            }

            try
            {
                ReadOnlyCollection<CharacterBody> bodies = CharacterBody.readOnlyInstancesList;
                if (bodies == null)
                {
                    return;
                }

                for (int i = 0; i < bodies.Count; i++)
                {
                    CharacterBody body = bodies[i];
                    if (body == null || !IsMithrix(body))
                    {
                        continue;
                    }

                    // 一个实体身上可能同时挂着主状态机与技能状态机，逐台取状态而不是 GetComponent<…>().state
                    var machines = body.GetComponents<EntityStateMachine>();
                    int key = body.GetInstanceID();
                    bool anyTracked = false;
                    for (int m = 0; m < machines.Length; m++)
                    {
                        EntityStateMachine machine = machines[m];
                        if (machine == null || GetState == null)
                        {
                            continue;
                        }

                        var state = GetState.Invoke(machine, null) as EntityState;
                        if (state == null || !IsTracked(state.GetType()))
                        {
                            continue;
                        }

                        anyTracked = true;
                        // If two machines on one body both run tracked states, TickState is called
                        // twice with the same key in one frame.
                        TickState(body, key, state);
                    }

                    // No tracked state on any machine means the cast has ended; the entries are
                    // dropped so the next cast starts clean.
                    if (!anyTracked)
                    {
                        _castStart.Remove(key);
                        _frozen.Remove(key);
                    }
                }
            }
            catch (Exception e)
            {
                // 发现异常就停掉每帧修正，绝不让 hook 持续报错刷爆日志。
                _tickStopped = true;
                // The catch covers the whole loop, so one failure stops tracking for all bodies.
                _log.LogError("每帧跟踪出现异常，已停止持续跟踪（技能释放瞬间的对准仍然有效）：" + e);
            }
        }

        /// <summary>
        /// Matches exact types only; a subclass of a listed state is not tracked.
        /// </summary>
        private static bool IsTracked(Type type)
        {
            for (int i = 0; i < NormalStates.Length; i++)
            {
                if (type == NormalStates[i])
                {
                    return true;
                }
            }
            if (_includeHurt != null && _includeHurt.Value)
            {
                for (int i = 0; i < HurtStates.Length; i++)
                {
                    if (type == HurtStates[i])
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        internal static bool IsMithrix(CharacterBody body)
        {
            // 1) 按预制体名字判定 —— 不依赖 BodyCatalog 是否已注册完毕
            string bodyName = body.name;
            if (!string.IsNullOrEmpty(bodyName))
            {
                // Unity instance names usually carry a suffix such as "(Clone)", hence StartsWith.
                // BrotherHurtBody does not begin with "BrotherBody", so it needs its own check.
                if (bodyName.StartsWith("BrotherBody", StringComparison.Ordinal) ||
                    bodyName.StartsWith("BrotherHurtBody", StringComparison.Ordinal))
                {
                    return true;
                }
            }

            // 2) 按 BodyIndex 比对（Brother / BrotherHurt）
            EnsureBodyIndexes();
            // BodyIndex.None marks an index that was not found, so an unresolved index never matches a
            // body.
            if (_brotherIndex != BodyIndex.None && body.bodyIndex == _brotherIndex)
            {
                return true;
            }
            if (_hurtIndex != BodyIndex.None && body.bodyIndex == _hurtIndex)
            {
                return true;
            }

            return false;
        }

        private static void EnsureBodyIndexes()
        {
            if (_catalogChecked)
            {
                return;
            }

            // 还没查到就先用名字（见 IsMithrix）继续，不把这里的结果缓存死。
            try
            {
                // A name the catalog does not know yields BodyIndex.None, and the comparisons in
                // IsMithrix then skip that index.
                _brotherIndex = BodyCatalog.FindBodyIndex("BrotherBody");
                _hurtIndex = BodyCatalog.FindBodyIndex("BrotherHurtBody");
                // The result is cached only when at least one index was found. While both are
                // still BodyIndex.None, the catalog lookup is retried on every call.
                _catalogChecked = _brotherIndex != BodyIndex.None || _hurtIndex != BodyIndex.None;
            }
            catch (Exception)
            {
                // BodyCatalog 尚未就绪，沿用名字判定
            }
        }

        /// <summary>
        /// 状态进入起的最初 FreezeDelay 秒内：持续跟随目标（蓄力时目标走远也跟得上）；
        /// FreezeDelay 到点后：朝向锁定在那一刻，整个释放过程不再转动，
        /// 因此即便目标在挥锤途中移走，攻击也始终打向选定的方向。
        /// </summary>
        private static void TickState(CharacterBody body, int key, EntityState state)
        {
            // Without the config entry the delay counts as 0, so the direction freezes at the
            // first opportunity.
            float freeze = _freezeDelay != null ? _freezeDelay.Value : 0f;

            float start;
            // No start time means the entry was removed or never recorded. The current time
            // becomes the start, so the full FreezeDelay runs from here.
            if (!_castStart.TryGetValue(key, out start))
            {
                // Tick 第一次见到这个实例（可能 OnEnter 补丁没覆盖到），补记起点。
                _castStart[key] = Time.time;
                ForceFace(state);
                return;
            }

            // Example: FreezeDelay 0.6 and start 10.0. At time 10.5 the difference 0.5 is below
            // 0.6, so the code falls through to plain following; at 10.6 the branch is taken and
            // the direction freezes.
            if (freeze <= 0f || Time.time - start >= freeze)
            {
                Vector3 dir;
                if (!_frozen.TryGetValue(key, out dir))
                {
                    // 刚过冻结点：取一次当前目标方向并冻住；若这一帧没有目标，保持原版。
                    if (!TryComputeDirection(body, out dir))
                    {
                        // With no target, nothing is stored, so the freeze is tried again on the
                        // next call.
                        ForceFace(state);
                        return;
                    }

                    _frozen[key] = dir;
                    if (_debug.Value && _log != null)
                    {
                        _log.LogInfo("米斯历克斯 " + state.GetType().Name + " 释放 " + freeze.ToString("F2") + " 秒，朝向已冻结。");
                    }
                }

                // The stored direction is rewritten on every call, which holds the facing even if
                // something else turns the body between calls.
                ApplyDirection(state, dir);
                return;
            }

            // Before the freeze point, the body simply faces the target's current position.
            ForceFace(state);
        }

        /// <summary>
        /// 把状态的朝向对准当前目标。
        /// </summary>
        private static void ForceFace(EntityState state)
        {
            // Every path that calls this is already gated on the server; this check repeats that
            // gate here.
            if (!NetworkServer.active)
            {
                return;
            }

            EntityStateMachine machine = state.outer;
            if (machine == null)
            {
                return;
            }

            CharacterBody body = machine.GetComponent<CharacterBody>();
            if (body == null)
            {
                return;
            }

            Vector3 direction;
            if (!TryComputeDirection(body, out direction))
            {
                return;
            }

            ApplyDirection(state, direction);
        }

        /// <summary>按当前目标与 body 位置算出水平朝向；没有目标时返回 false。</summary>
        private static bool TryComputeDirection(CharacterBody body, out Vector3 direction)
        {
            // Leaves direction at zero on each failure path, so callers never see a partial value.
            direction = Vector3.zero;

            Vector3 targetPos;
            if (!TryGetTargetPosition(body, out targetPos))
            {
                if (_debug.Value && _log != null)
                {
                    _log.LogInfo("米斯历克斯：当前没有仇恨目标，保持原版朝向。");
                }
                return false;
            }

            direction = targetPos - body.transform.position;
            // Dropping the vertical part keeps the boss upright. For example, a target offset by
            // (3, 5, 4) gives (3, 0, 4), which normalizes to (0.6, 0, 0.8).
            direction.y = 0f;
            // A squared length of 0.0001 means a horizontal distance of 0.01 units; anything
            // closer counts as having no direction.
            if (direction.sqrMagnitude < 0.0001f)
            {
                // 目标几乎就在脚下，没有有意义的水平方向，保持原版朝向。
                direction = Vector3.zero;
                return false;
            }
            direction.Normalize();
            return true;
        }

        /// <summary>
        /// 把方向写入 CharacterDirection 的 forward 与 moveVector。
        /// </summary>
        private static void ApplyDirection(EntityState state, Vector3 direction)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            EntityStateMachine machine = state.outer;
            if (machine == null)
            {
                return;
            }

            CharacterBody body = machine.GetComponent<CharacterBody>();
            if (body == null)
            {
                return;
            }

            // The component is looked up on the machine's GameObject first; the reflected
            // EntityState property is used only when that lookup finds nothing.
            CharacterDirection cd = machine.GetComponent<CharacterDirection>();
            if (cd == null && GetDirection != null)
            {
                cd = GetDirection.Invoke(state, null) as CharacterDirection;
            }
            if (cd == null)
            {
                return;
            }

            // The angle is measured before the write, so the debug log can report the size of the
            // correction.
            float before = Vector3.Angle(cd.forward, direction);

            cd.forward = direction;
            // moveVector is set to the same unit vector as forward.
            cd.moveVector = direction;

            // Corrections of 0.5 degrees or less are not logged, so a direction that is already
            // held does not fill the debug log on every call.
            if (_debug.Value && _log != null && before > 0.5f)
            {
                string who = body.master != null ? body.master.name : "?";
                _log.LogInfo("米斯历克斯 " + state.GetType().Name + " 已对准 " + who + " 的目标，修正 " + before.ToString("F1") + " 度。");
            }
        }

        /// <summary>
        /// 取当前仇恨目标的位置。
        /// </summary>
        private static bool TryGetTargetPosition(CharacterBody body, out Vector3 position)
        {
            position = Vector3.zero;

            CharacterMaster master = body.master;
            if (master == null)
            {
                return false;
            }

            // When there is no BaseAI directly on the master, the first entry of AiComponents is
            // used.
            BaseAI ai = master.GetComponent<BaseAI>();
            if (ai == null)
            {
                var components = master.AiComponents;
                if (components != null && components.Count > 0)
                {
                    ai = components[0];
                }
            }
            if (ai == null)
            {
                return false;
            }

            // currentEnemy 是 AI 的当前目标，优先从这里读。
            if (TryPosition(ai.currentEnemy, out position))
            {
                return true;
            }

            // customTarget / bufferedTarget 无法直接访问，用反射读出值再按运行时类型分发。
            if (GetCustomTarget != null && TryPosition(GetCustomTarget.Invoke(ai, null), out position))
            {
                return true;
            }
            if (BufferedTarget != null && TryPosition(BufferedTarget.GetValue(ai), out position))
            {
                return true;
            }

            return false;
        }

        private static bool TryPosition(object value, out Vector3 position)
        {
            // A Target gives its bullseye position when it has one, otherwise its GameObject's
            // transform. Values that are plain Components or GameObjects fall through to the
            // checks below.
            var target = value as BaseAI.Target;
            if (target != null)
            {
                Vector3 bullseye;
                if (target.GetBullseyePosition(out bullseye))
                {
                    position = bullseye;
                    return true;
                }
                if (target.gameObject != null)
                {
                    position = target.gameObject.transform.position;
                    return true;
                }
            }

            var component = value as Component;
            if (component != null)
            {
                position = component.transform.position;
                return true;
            }

            var go = value as GameObject;
            if (go != null)
            {
                position = go.transform.position;
                return true;
            }

            position = Vector3.zero;
            return false;
        }

        private static void LogError(string context, Exception e)
        {
            // The post-increment compares the old value, so calls with counts 0 through 4 (five in
            // all) are logged; later errors are only counted.
            if (_errorCount++ < 5 && _log != null)
            {
                _log.LogError(context + "：" + e);
            }
        }
    }
}
