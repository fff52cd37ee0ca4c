using System;
using UnityEngine;
using UnityEngine.Rendering;
using Settings = Main.Manager.RenderingManager_LiquidDrops.Settings;

namespace Main.Rendering.LiquidDrops
{
    /// <summary>
    /// Chains of drops that run down from a root. Each chain has a root radius, reset every frame
    /// before the sources grow it.
    /// </summary>
    [Serializable]
    public class LiquidDrops_ChainLiquids
    {
        const int ThreadGroupSize = 64;

        [SerializeField]
        private int chainCount = 4;
        public int ChainCount { get { return chainCount; } }
        [SerializeField]
        private ComputeShader chainCS;

        public ComputeBuffer RootRadiusBuffer { get; private set; }

        static int Id_RootRadiusBuffer = Shader.PropertyToID("RootRadiusBuffer");
        static int Id_ChainCount = Shader.PropertyToID("ChainCount");
        static int Id_MaxDropsCount = Shader.PropertyToID("MaxDropsCount");
        static int Id_VPVector = Shader.PropertyToID("VPVector");

        int kernel_UpdateChain;
        float[] defaultRootRadiusArray;

        public void Init(Settings settings)
        {
            RootRadiusBuffer = new ComputeBuffer(chainCount, 4);
            defaultRootRadiusArray = new float[chainCount];
            kernel_UpdateChain = chainCS.FindKernel("UpdateChain");
        }

        public void InitRootRadiusBuffer(ref CommandBuffer cmd)
        {
            cmd.SetBufferData(RootRadiusBuffer, defaultRootRadiusArray);
        }

        public void UpdateBuffers(ref CommandBuffer cmd, LiquidDrops.UpdateData data, Settings settings)
        {
            int dropsCount = settings.MaxDropsCount_Chain * chainCount;
            cmd.SetComputeBufferParam(chainCS, kernel_UpdateChain, Id_RootRadiusBuffer, RootRadiusBuffer);
            cmd.SetComputeIntParam(chainCS, Id_ChainCount, chainCount);
            cmd.SetComputeIntParam(chainCS, Id_MaxDropsCount, dropsCount);
            cmd.SetComputeVectorParam(chainCS, Id_VPVector, data.VPVector);
            cmd.DispatchCompute(chainCS, kernel_UpdateChain, (dropsCount + ThreadGroupSize - 1) / ThreadGroupSize, 1, 1);
        }

        public void Release()
        {
            RootRadiusBuffer?.Dispose();
        }
    }
}
