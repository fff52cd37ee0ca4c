using UnityEngine;
using Main.Rendering;

/// <summary>
/// The skinned character that liquid drops stick to. The skinning itself runs on the GPU.
/// </summary>
public class DualQuaternionSkinner : MonoBehaviour
{
    [SerializeField]
    private OrthoBoundingRenderer orthoBoundingRenderer;
    public OrthoBoundingRenderer OrthoBoundingRenderer { get { return orthoBoundingRenderer; } }
    [SerializeField]
    private int onePassSubMeshIndex;
    public int OnePassSubMeshIndex { get { return onePassSubMeshIndex; } }

    public Renderer TargetRenderer { get { return GetComponent<Renderer>(); } }
    public Material[] SharedMaterials { get { return TargetRenderer.sharedMaterials; } }
}
