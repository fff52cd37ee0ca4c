// Stand-in for Unity's Universal Render Pipeline (UnityEngine.Rendering.Universal), not URP itself:
// only the members that this project and its example host call.
using System.Collections.Generic;

namespace UnityEngine.Rendering.Universal
{
    public struct RenderingData { }

    public abstract class ScriptableRenderPass
    {
        public abstract void Execute(ScriptableRenderContext context, ref RenderingData renderingData);
    }

    public abstract class ScriptableRendererFeature
    {
        public abstract void Create();

        public abstract void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData);
    }

    public class ScriptableRenderer
    {
        /// <summary>The stand-in's own: the passes enqueued this frame, for the host to execute.</summary>
        public readonly List<ScriptableRenderPass> EnqueuedPasses = new List<ScriptableRenderPass>();

        public void EnqueuePass(ScriptableRenderPass pass) { EnqueuedPasses.Add(pass); }
    }
}
