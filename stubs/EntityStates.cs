// Stand-in for the game's EntityStates assembly: the base state, the character's main state, the
// melee attack and the final boss's states that the plug-in names. Each boss state declares its own
// OnEnter and returns its machine to main after a fixed length; none deals damage or moves the body.
using System.Runtime.CompilerServices;
using RoR2;
using UnityEngine;

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;

        /// <summary>Fixed time since the state was entered.</summary>
        public float fixedAge { get; protected set; }

        protected CharacterDirection characterDirection
        {
            get { return outer != null ? outer.GetComponent<CharacterDirection>() : null; }
        }

        public virtual void OnEnter() { }

        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
    }

    /// <summary>The stand-in's own base for a state that ends after a fixed length.</summary>
    public abstract class TimedState : EntityState
    {
        private readonly float _length;

        protected TimedState(float length) { _length = length; }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= _length) Finish();
        }

        protected virtual void Finish() { outer.SetNextStateToMain(); }
    }

    /// <summary>A machine's resting state.</summary>
    public class Idle : EntityState { }

    /// <summary>The body machine's main state: each frame it handles the jump input.</summary>
    public class GenericCharacterMain : EntityState
    {
        public const float JumpHeight = 10f;

        protected bool jumpInputReceived;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            ProcessJump(false);
        }

        /// <summary>Jumps, lifting the body at once, when the jump input was received, and clears the input.
        /// The stand-in sets no requirement for a jump, so the flag changes nothing.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void ProcessJump(bool ignoreRequirements)
        {
            if (jumpInputReceived) outer.transform.position += Vector3.up * JumpHeight;
            jumpInputReceived = false;
        }
    }

    /// <summary>A swing that counts its attack ticks while it runs.</summary>
    public class BasicMeleeAttack : TimedState
    {
        protected int meleeAttackTicks;

        protected BasicMeleeAttack(float length) : base(length) { }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            meleeAttackTicks++;
        }
    }
}

namespace EntityStates.BrotherMonster
{
    public class WeaponSlam : TimedState
    {
        public WeaponSlam() : base(1.5f) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() { base.OnEnter(); }
    }

    public class FistSlam : TimedState
    {
        public FistSlam() : base(1.5f) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() { base.OnEnter(); }
    }

    public class SprintBash : BasicMeleeAttack
    {
        /// <summary>How long a new press may still replace the swing.</summary>
        public static float durationBeforePriorityReduces = 0.2f;

        public SprintBash() : base(1.5f) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() { base.OnEnter(); }
    }

    public class SprintBashHurt : BasicMeleeAttack
    {
        public SprintBashHurt() : base(1.5f) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() { base.OnEnter(); }
    }

    /// <summary>The start of the dash; it leads into a SlideForwardState.</summary>
    public class SlideIntroState : TimedState
    {
        public SlideIntroState() : base(0.2f) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() { base.OnEnter(); }

        protected override void Finish() { outer.SetNextState(new SlideForwardState()); }
    }

    public class BaseSlideState : TimedState
    {
        /// <summary>The length of every slide.</summary>
        public static float duration = 1f;

        /// <summary>The turn applied to the slide's heading.</summary>
        public Quaternion slideRotation;

        public BaseSlideState() : base(duration) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() { base.OnEnter(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdate() { base.FixedUpdate(); }
    }

    public class SlideForwardState : BaseSlideState { }

    public class EnterSkyLeap : TimedState
    {
        public EnterSkyLeap() : base(0.5f) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() { base.OnEnter(); }
    }

    public class HoldSkyLeap : TimedState
    {
        public HoldSkyLeap() : base(1f) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() { base.OnEnter(); }
    }

    public class UltEnterState : TimedState
    {
        public UltEnterState() : base(0.5f) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnEnter() { base.OnEnter(); }
    }

    /// <summary>The shockwave channel.</summary>
    public class UltChannelState : TimedState
    {
        public UltChannelState() : base(3f) { }
    }
}
