using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Main.Manager
{
    /// <summary>
    /// Each frame, records the liquid drops' buffer updates and then draws their mesh.
    /// </summary>
    public class LiquidDropsRendererFeature : ScriptableRendererFeature
    {
        class LiquidDropsPass : ScriptableRenderPass
        {
            public Material DropMaterial;
            public int DropShaderPass;

            public override void Execute(ScriptableRenderContext context, ref RenderingData renderingData)
            {
                var cmd = CommandBufferPool.Get(nameof(LiquidDropsPass));
                var liquidDrops = ManagerBase<RenderingManager_LiquidDrops>.Instance.LiquidDrops;
                liquidDrops.UpdateBuffers(ref cmd, ref renderingData);
                liquidDrops.DrawMesh(ref cmd, DropMaterial, DropShaderPass);
                context.ExecuteCommandBuffer(cmd);
                CommandBufferPool.Release(cmd);
            }
        }

        [SerializeField]
        private Material dropMaterial;
        [SerializeField]
        private int dropShaderPass;

        LiquidDropsPass pass;

        public override void Create()
        {
            pass = new LiquidDropsPass() { DropMaterial = dropMaterial, DropShaderPass = dropShaderPass };
        }

        public override void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData)
        {
            renderer.EnqueuePass(pass);
        }
    }
}
