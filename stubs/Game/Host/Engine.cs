// Host-only part of the stand-in engine (namespace GameHost, not reachable by the plug-in unnoticed):
// the frame step that the game's player loop would run (clocks, update, late update, destroys, each
// camera's pre-cull, end of frame), quitting, and the engine state a host sets up (shaders, humanoid
// bones, mouse buttons).
using RootMotion.FinalIK;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace GameHost;

public static class Engine
{
    /// <summary>The update phase: every script's Update.</summary>
    public static event Action? Update;
    /// <summary>The late update phase: every script's LateUpdate, then the IK solvers' pre-update hooks.</summary>
    public static event Action? LateUpdate;
    /// <summary>Before each enabled camera culls.</summary>
    public static event Action<Camera>? PreCull;
    /// <summary>The application quits.</summary>
    public static event Action? Quit;

    /// <summary>
    /// Runs one frame of <paramref name="dt"/> seconds: advances Time (frameCount, and time and
    /// unscaledTime by dt), raises Update and LateUpdate, runs the IK pre-update hooks, the
    /// destroys queued during the frame, PreCull for each enabled camera, and writes the
    /// screenshots asked for.
    /// </summary>
    public static void Step(float dt)
    {
        Time.frameCount++;
        Time.unscaledTime += dt;
        Time.deltaTime = dt;
        Time.time += dt;
        Update?.Invoke();
        LateUpdate?.Invoke();
        foreach (var ik in Object.FindObjectsOfType<LimbIK>())
            if (ik.enabled) ik.solver.PreUpdate();
        Object.DestroyQueued();
        foreach (var camera in Object.FindObjectsOfType<Camera>().Where(c => c.enabled))
            PreCull?.Invoke(camera);
        ScreenCapture.WritePending();
    }

    /// <summary>The application quits: raises Quit.</summary>
    public static void QuitApplication() => Quit?.Invoke();

    /// <summary>A shader the game has loaded, with the properties it declares; Shader.Find finds it.</summary>
    public static Shader LoadShader(string name, params (string Name, ShaderPropertyType Type)[] properties)
    {
        var shader = new Shader(name, properties) { hideFlags = HideFlags.DontUnloadUnusedAsset };
        lock (Shader.Loaded) Shader.Loaded[name] = shader;
        return shader;
    }

    /// <summary>Maps a humanoid bone of an animator's avatar to a transform.</summary>
    public static void SetBone(Animator animator, HumanBodyBones bone, Transform transform) => animator.Bones[bone] = transform;

    /// <summary>The player holds or releases a mouse button (Input.GetMouseButton).</summary>
    public static void SetMouseButton(int button, bool held)
    {
        lock (Input.Held)
            if (held) Input.Held.Add(button);
            else Input.Held.Remove(button);
    }
}
