// Stand-in for UnityEngine.Rendering: the enums the plug-in names, and CommandBuffer (its clears of a
// render target take effect when executed; drawing records nothing, as nothing is drawn).
namespace UnityEngine.Rendering;

public enum ShadowCastingMode { Off, On }

public enum ShaderPropertyType { Color, Vector, Float, Texture }

[Flags]
public enum CopyTextureSupport
{
    None = 0,
    Basic = 1,
    DifferentTypes = 4,
    TextureToRT = 8,
    RTToTexture = 16,
}

public class CommandBuffer : Il2CppSystem.Object
{
    internal readonly List<Action> Commands = new();
    private RenderTexture? _target;

    public void SetRenderTarget(RenderTexture rt) => Commands.Add(() => _target = rt);

    public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) =>
        Commands.Add(() => { if (clearColor) _target?.Fill(backgroundColor); });

    public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }

    public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) { }

    public void Clear() => Commands.Clear();
    public void Release() => Commands.Clear();
}
