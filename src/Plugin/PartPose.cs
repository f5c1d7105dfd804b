using System;
using UnityEngine;

namespace ForgeSkin.Plugin;

internal sealed partial class PartPose
{
    /// <summary>Whether a renderer under this part belongs to another part: some node on the way up
    /// from it, short of this part's own transform, is another part's root.</summary>
    private bool UnderOtherPart(Transform renderer)
    {
        for (var t = renderer; t != null && t != _transform; t = t.parent)
            if (_partRoots.Contains(t.Pointer)) return true;
        return false;
    }
}
