// Stand-in for the game (the RoR2 assembly): bodies, masters and their AI target, skills and state
// machines with the plain host rules, and BrotherSpawner, which spawns the final boss with its
// skills and a target the way the game does. There is no combat, damage or pathing.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using EntityStates;
using EntityStates.BrotherMonster;
using RoR2.CharacterAI;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { None = -1 }

    public static class BodyCatalog
    {
        // The body names that the stand-in game registers.
        private static readonly string[] BodyNames = { "BrotherBody", "BrotherHurtBody", "TargetBody" };

        public static BodyIndex FindBodyIndex(string bodyName)
        {
            return (BodyIndex)Array.IndexOf(BodyNames, bodyName);
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        private static readonly List<CharacterBody> InstancesList = new List<CharacterBody>();

        /// <summary>Every live body.</summary>
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = InstancesList.AsReadOnly();

        public CharacterMaster master;
        public BodyIndex bodyIndex = BodyIndex.None;
        public bool isSprinting;
        public float baseMoveSpeed = 10f;
        public float moveSpeed = 10f;
        public float sprintingSpeedMultiplier = 1.45f;

        public Vector3 corePosition { get { return transform.position; } }

        private void Awake() { InstancesList.Add(this); }

        private void OnDestroy() { InstancesList.Remove(this); }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public readonly List<BaseAI> AiComponents = new List<BaseAI>();
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 forward;
        public Vector3 moveVector;
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
    }

    public class GenericSkill : MonoBehaviour
    {
        public EntityStateMachine stateMachine;
        /// <summary>Creates the state that the skill enters when it executes.</summary>
        public Func<EntityState> activationState;
        public float baseRechargeInterval;
        public int maxStock = 1;
        public int stock = 1;
        public float cooldownRemaining;

        public CharacterBody characterBody { get { return GetComponent<CharacterBody>(); } }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool IsReady() { return stock > 0; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool CanExecute() { return stateMachine != null && IsReady(); }

        /// <summary>Enters the activation state and spends a stock, when the skill can execute and the machine lets the state in.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            EntityState state = activationState();
            if (!stateMachine.CanInterruptState(state)) return false;
            stateMachine.SetState(state);
            stock--;
            if (cooldownRemaining <= 0f) cooldownRemaining = baseRechargeInterval;
            return true;
        }

        private void FixedUpdate()
        {
            if (stock >= maxStock) return;
            cooldownRemaining -= Time.fixedDeltaTime;
            if (cooldownRemaining > 0f) return;
            stock++;
            cooldownRemaining = stock < maxStock ? baseRechargeInterval : 0f;
        }
    }

    public class EntityStateMachine : MonoBehaviour
    {
        /// <summary>Called after a machine has entered a state, for the host's own display.</summary>
        public static Action<EntityStateMachine> stateEntered;

        public string customName;
        public Type mainStateType;
        private EntityState _nextState;

        public EntityState state { get; private set; }

        /// <summary>Queues a state that the machine enters on its next FixedUpdate.</summary>
        public void SetNextState(EntityState newState) { _nextState = newState; }

        public void SetNextStateToMain() { SetNextState((EntityState)Activator.CreateInstance(mainStateType)); }

        public bool HasPendingState() { return _nextState != null; }

        /// <summary>The plain host rule: any new state may interrupt the running one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool CanInterruptState(EntityState newState) { return true; }

        /// <summary>Enters the state at once.</summary>
        public void SetState(EntityState newState)
        {
            _nextState = null;
            newState.outer = this;
            state = newState;
            newState.OnEnter();
            stateEntered?.Invoke(this);
        }

        private void FixedUpdate()
        {
            if (_nextState != null) SetState(_nextState);
            state?.FixedUpdate();
        }
    }

    /// <summary>Spawns the final boss the way the stand-in game does.</summary>
    public static class BrotherSpawner
    {
        /// <summary>
        /// Makes the boss at the origin facing +z, with its machines and skills, and a master whose
        /// AI targets a second body at targetPosition. hurt spawns the form that lost its hammer.
        /// </summary>
        public static CharacterBody Spawn(Vector3 targetPosition, bool hurt = false)
        {
            var target = new GameObject("TargetBody(Clone)");
            target.transform.position = targetPosition;
            target.AddComponent<CharacterBody>().bodyIndex = BodyCatalog.FindBodyIndex("TargetBody");

            string bodyName = hurt ? "BrotherHurtBody" : "BrotherBody";
            var go = new GameObject(bodyName + "(Clone)");
            var body = go.AddComponent<CharacterBody>();
            body.bodyIndex = BodyCatalog.FindBodyIndex(bodyName);
            var direction = go.AddComponent<CharacterDirection>();
            direction.forward = direction.moveVector = new Vector3(0f, 0f, 1f);
            var bodyMachine = Machine(go, "Body", typeof(GenericCharacterMain));
            var weaponMachine = Machine(go, "Weapon", typeof(Idle));

            var locator = go.AddComponent<SkillLocator>();
            locator.primary = Skill(go, weaponMachine, 4f, hurt
                ? (Func<EntityState>)(() => new FistSlam())
                : () => body.isSprinting ? new SprintBash() : new WeaponSlam());
            locator.secondary = Skill(go, weaponMachine, 5f, hurt
                ? (Func<EntityState>)(() => new SprintBashHurt())
                : () => new SprintBash());
            locator.utility = Skill(go, bodyMachine, 3f, () => new SlideIntroState());
            locator.special = Skill(go, weaponMachine, 20f, () => new EnterSkyLeap());

            var masterObject = new GameObject("BrotherMaster(Clone)");
            body.master = masterObject.AddComponent<CharacterMaster>();
            var ai = masterObject.AddComponent<BaseAI>();
            body.master.AiComponents.Add(ai);
            ai.currentEnemy = new BaseAI.Target { gameObject = target };
            return body;
        }

        private static EntityStateMachine Machine(GameObject go, string name, Type mainStateType)
        {
            var machine = go.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.mainStateType = mainStateType;
            machine.SetState((EntityState)Activator.CreateInstance(mainStateType));
            return machine;
        }

        private static GenericSkill Skill(GameObject go, EntityStateMachine machine, float recharge, Func<EntityState> activation)
        {
            var skill = go.AddComponent<GenericSkill>();
            skill.stateMachine = machine;
            skill.baseRechargeInterval = recharge;
            skill.activationState = activation;
            return skill;
        }
    }
}

namespace RoR2.CharacterAI
{
    public class BaseAI : MonoBehaviour
    {
        public Target currentEnemy;
        public Target bufferedTarget;

        public Target customTarget { get; set; }

        public class Target
        {
            public GameObject gameObject;

            /// <summary>The core position of the target's body; false when the target has no body.</summary>
            public bool GetBullseyePosition(out Vector3 position)
            {
                var body = gameObject != null ? gameObject.GetComponent<CharacterBody>() : null;
                position = body != null ? body.corePosition : Vector3.zero;
                return body != null;
            }
        }
    }
}
