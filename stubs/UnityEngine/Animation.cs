// Stand-in for the Unity engine's animation types (Animator and its parameters, state and clip info, clips, avatars):
// only what the plug-in and the other stand-ins call. Nothing animates: the Animator keeps the parameters set on it,
// and its controller's clips and parameters; states report the default (no state, no transition).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorControllerParameterType { Float, Int, Bool, Trigger }
    public enum HumanBodyBones { Head, LeftUpperArm, RightUpperArm, LeftHand, RightHand }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public int tagHash { get; internal set; }
        public float normalizedTime { get; internal set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; internal set; }
        public float weight { get; internal set; }
    }

    public class AnimationEvent
    {
        public string functionName { get; set; } = "";
    }

    public class AnimationClip : Object
    {
        public float length { get; set; }
        public AnimationEvent[] events { get; set; } = Array.Empty<AnimationEvent>();
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = Array.Empty<AnimationClip>();
        /// <summary>The controller's parameters (what an Animator using it exposes).</summary>
        public AnimatorControllerParameter[] parameters { get; set; } = Array.Empty<AnimatorControllerParameter>();
        /// <summary>Names of the controller's layers (the first is the base layer).</summary>
        public string[] layerNames { get; set; } = { "Base Layer" };
    }

    public class Avatar : Object
    {
        public bool isHuman { get; set; }
    }

    public class Animator : Behaviour
    {
        // runtime state: not copied by Instantiate
        [NonSerialized] private readonly Dictionary<int, float> m_floats = new();
        [NonSerialized] private readonly Dictionary<int, int> m_ints = new();
        [NonSerialized] private readonly Dictionary<int, bool> m_bools = new();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool applyRootMotion { get; set; }
        public bool logWarnings { get; set; } = true;
        public bool isHuman => avatar && avatar.isHuman;

        public AnimatorControllerParameter[] parameters => runtimeAnimatorController ? runtimeAnimatorController.parameters : Array.Empty<AnimatorControllerParameter>();
        public int parameterCount => parameters.Length;
        public int layerCount => runtimeAnimatorController ? runtimeAnimatorController.layerNames.Length : 0;
        public string GetLayerName(int layerIndex) => runtimeAnimatorController ? runtimeAnimatorController.layerNames[layerIndex] : null;

        /// <summary>A hash of a state or parameter name (CRC-32 of the UTF-8 bytes).</summary>
        public static int StringToHash(string name)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(name ?? "");
            return (int)(Png.Crc(bytes, 0, bytes.Length) ^ 0xFFFFFFFFu);
        }

        /// <summary>
        /// Any name is stored and read back, whether or not the controller declares it; Unity
        /// ignores a parameter its controller lacks and warns about it.
        /// </summary>
        public void SetFloat(string name, float value) => m_floats[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => m_floats[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => m_floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetInteger(string name, int value) => m_ints[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => m_ints[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => m_ints.TryGetValue(id, out var v) ? v : 0;
        public void SetBool(string name, bool value) => m_bools[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => m_bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => m_bools.TryGetValue(id, out var v) && v;
        /// <summary>
        /// A trigger stays true until ResetTrigger, because no transition consumes it as it would
        /// in Unity, and GetBool reads it like any bool.
        /// </summary>
        public void SetTrigger(string name) => m_bools[StringToHash(name)] = true;
        public void SetTrigger(int id) => m_bools[id] = true;
        public void ResetTrigger(string name) => m_bools[StringToHash(name)] = false;
        public void ResetTrigger(int id) => m_bools[id] = false;

        /// <summary>
        /// The weights are fixed: 1 for the base layer and 0 for every other, where Unity returns
        /// the weight each layer has or was given.
        /// </summary>
        public float GetLayerWeight(int layerIndex) => layerIndex == 0 ? 1f : 0f;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public bool IsInTransition(int layerIndex) => false;
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => Array.Empty<AnimatorClipInfo>();
        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layerIndex) => Array.Empty<AnimatorClipInfo>();
        /// <summary>Bones of a humanoid avatar; the stand-in has no skeleton mapping, so none.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;

        // inverse kinematics targets (kept; nothing poses the bones)
        public void SetLookAtPosition(Vector3 lookAtPosition) => m_lookAt = lookAtPosition;
        public void SetLookAtWeight(float weight) => SetLookAtWeight(weight, 0f, 1f, 0f, 0.5f);
        /// <summary>
        /// Only the overall weight is kept; the body, head, eyes and clamp weights are ignored,
        /// where Unity uses them.
        /// </summary>
        public void SetLookAtWeight(float weight, float bodyWeight, float headWeight, float eyesWeight, float clampWeight) => m_lookAtWeight = weight;
        [NonSerialized] private Vector3 m_lookAt;
        [NonSerialized] private float m_lookAtWeight;

    }
}
