// Stand-in for RootMotion.FinalIK as the game's arms use it: LimbIK with its IKSolverLimb (bones,
// target, bend goal and modifier, weights, the pre-update hook) and TwistRelaxer. They hold their
// settings; the solver itself is inert (the host runs the hook at the solver's update).
using UnityEngine;

namespace RootMotion.FinalIK;

public class IKSolver : Il2CppSystem.Object
{
    public float IKPositionWeight = 1f;
    public UpdateDelegate OnPreUpdate;

    /// <summary>Runs the pre-update hooks, as the solver does before it solves.</summary>
    internal void PreUpdate() => OnPreUpdate?.Invoke();

    public sealed class UpdateDelegate : Il2CppSystem.MulticastDelegate
    {
        public void Invoke() => Invocation?.DynamicInvoke();

        public static implicit operator UpdateDelegate(Action action) =>
            action == null ? null! : new UpdateDelegate { Invocation = action };
    }
}

public class IKSolverTrigonometric : IKSolver
{
    public Transform target;
    public float IKRotationWeight = 1f;
    public TrigonometricBone bone1 = new(), bone2 = new(), bone3 = new();

    public class TrigonometricBone : Il2CppSystem.Object
    {
        public Transform transform;
        public Quaternion defaultLocalRotation = Quaternion.identity;
        /// <summary>The bone's turn from a (forward, bend normal) frame to its own, and its bend normal in its own space.</summary>
        internal Quaternion targetToLocalSpace = Quaternion.identity;
        internal Vector3 defaultLocalBendNormal = Vector3.up;

        /// <summary>The bone's rotation that points it along direction with its bend normal along bendNormal.</summary>
        public Quaternion GetRotation(Vector3 direction, Vector3 bendNormal) =>
            Quaternion.LookRotation(direction, bendNormal) * targetToLocalSpace;

        public Vector3 GetBendNormalFromCurrentRotation() => transform.rotation * defaultLocalBendNormal;
    }
}

public class IKSolverLimb : IKSolverTrigonometric
{
    public Transform bendGoal;
    public BendModifier bendModifier = BendModifier.Animation;
    public float bendModifierWeight = 1f;
    public float maintainRotationWeight;

    public enum BendModifier { Animation, Goal }
}

public class LimbIK : MonoBehaviour
{
    public IKSolverLimb solver = new();
}

public class TwistRelaxer : MonoBehaviour { }
