using UnityEngine;

namespace Main.Rendering
{
    /// <summary>
    /// The ortho view that bounds one or more skinned characters. LiquidDrops groups the
    /// collision targets of the skinners that share one.
    /// </summary>
    public class OrthoBoundingRenderer : MonoBehaviour, IOrthoBoundingRenderer
    {
    }
}
