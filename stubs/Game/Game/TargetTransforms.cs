// Stand-in for the game's bone follower (TargetTransforms.TargetTransform): a roll bone turned to follow two
// other transforms, blended.
using UnityEngine;

namespace TargetTransforms
{
    public class TargetTransform : MonoBehaviour
    {
        public Transform m_upTransformA, m_upTransformB, m_lookTransformA, m_lookTransformB;
        public int m_upAxisA, m_upAxisB;
        public float m_upBlend, m_lookBlend;
    }
}
