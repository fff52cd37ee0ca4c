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

    private Renderer targetRenderer;
    public Renderer TargetRenderer { get { return targetRenderer; } }
    public Material[] SharedMaterials { get { return targetRenderer.sharedMaterials; } }

    void Awake()
    {
        targetRenderer = GetComponent<Renderer>();
    }
}
