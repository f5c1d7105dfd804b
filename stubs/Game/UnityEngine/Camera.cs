// Stand-in for UnityEngine.Camera: a view with its field of view and clip planes, and the view and
// projection matrices the engine derives from them (camera space looks down -z).
namespace UnityEngine;

public sealed class Camera : Behaviour
{
    public float fieldOfView { get; set; } = 60f;
    public float nearClipPlane { get; } = 0.3f;
    public float farClipPlane { get; } = 1000f;
    public float aspect => (float)Screen.width / Screen.height;

    public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1, 1, -1)) * transform.worldToLocalMatrix;

    public Matrix4x4 projectionMatrix
    {
        get
        {
            var f = 1f / MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2);
            float n = nearClipPlane, fa = farClipPlane;
            var m = Matrix4x4.zero;
            m.m00 = f / aspect;
            m.m11 = f;
            m.m22 = -(fa + n) / (fa - n);
            m.m23 = -2 * fa * n / (fa - n);
            m.m32 = -1;
            return m;
        }
    }
}
