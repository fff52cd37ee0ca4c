using UnityEngine;
using UnityEngine.Rendering;
using Main.Manager;
using Settings = Main.Manager.RenderingManager_LiquidDrops.Settings;

namespace Main.Rendering.LiquidDrops
{
    /// <summary>
    /// The drops that stick to one skinned character: it takes over the free drops reserved for
    /// its target id, and its buffers feed the decal pass.
    /// </summary>
    public class LiquidDrops_DQSkinner : MonoBehaviour, LiquidDrops.IDQSkinnerDrops
    {
        const int ThreadGroupSize = 64;
        // Drops per eMaxParticleType, as many as the decal mesh of that type has quads.
        static readonly int[] maxParticleCountArray = new int[] { 512, 8192 };

        [SerializeField]
        private DualQuaternionSkinner dqSkinner;
        public DualQuaternionSkinner DQSkinner { get { return dqSkinner; } }
        public GameObject GameObjectRef { get { return gameObject; } }
        [SerializeField]
        private eGeneralTextureSize decalTextureSize = eGeneralTextureSize.p1024;
        public eGeneralTextureSize DecalTextureSize { get { return decalTextureSize; } }
        [SerializeField]
        private LiquidDrops.eMaxParticleType maxParticleType = LiquidDrops.eMaxParticleType.c512;
        public LiquidDrops.eMaxParticleType MaxParticleType { get { return maxParticleType; } }
        [SerializeField]
        private ComputeShader dqSkinnerCS;

        public ComputeBuffer ParticleRadiusBuffer { get; private set; }
        public ComputeBuffer ParticleRenderingDataBuffer { get; private set; }
        public ComputeBuffer ParticleDataBuffer { get; private set; }
        public ComputeBuffer ParticleCountBuffer { get; private set; }

        static int Id_ParticleRadiusBuffer = Shader.PropertyToID("ParticleRadiusBuffer");
        static int Id_ParticleRenderingDataBuffer = Shader.PropertyToID("ParticleRenderingDataBuffer");
        static int Id_ParticleDataBuffer = Shader.PropertyToID("ParticleDataBuffer");
        static int Id_ParticleCountBuffer = Shader.PropertyToID("ParticleCountBuffer");
        static int Id_MaxParticleCount = Shader.PropertyToID("MaxParticleCount");
        static int Id_ReserveBuffer = Shader.PropertyToID("ReserveBuffer");
        static int Id_TargetId = Shader.PropertyToID("TargetId");
        static int Id_MaxDropsCount = Shader.PropertyToID("MaxDropsCount");
        static int Id_VPMatrix = Shader.PropertyToID("VPMatrix");
        static int Id_VPVector = Shader.PropertyToID("VPVector");
        static int Id_RootRadiusBuffer = Shader.PropertyToID("RootRadiusBuffer");

        LiquidDrops liquidDrops;
        int maxParticleCount;
        uint[] defaultCountArray = new uint[1];
        int kernel_AddParticle;
        int kernel_Update;
        int kernel_UpdateChain;

        void Start()
        {
            maxParticleCount = maxParticleCountArray[(int)maxParticleType];
            ParticleRadiusBuffer = new ComputeBuffer(maxParticleCount, 4);
            ParticleRenderingDataBuffer = new ComputeBuffer(maxParticleCount, ParticleRenderingData.CalcStride());
            ParticleDataBuffer = new ComputeBuffer(maxParticleCount, ParticleCollisionData.CalcStride());
            ParticleCountBuffer = new ComputeBuffer(1, 4);

            kernel_AddParticle = dqSkinnerCS.FindKernel("AddParticle");
            kernel_Update = dqSkinnerCS.FindKernel("Update");
            kernel_UpdateChain = dqSkinnerCS.FindKernel("UpdateChain");

            liquidDrops = ManagerBase<RenderingManager_LiquidDrops>.Instance.LiquidDrops;
            liquidDrops.AddDQSkinnerDrops(this, decalTextureSize, maxParticleType);
        }

        void OnDestroy()
        {
            liquidDrops.RemoveDQSkinnerDrops(this);

            ParticleRadiusBuffer.Dispose();
            ParticleRenderingDataBuffer.Dispose();
            ParticleDataBuffer.Dispose();
            ParticleCountBuffer.Dispose();
        }

        void SetParticleBuffers(ref CommandBuffer cmd, int kernel)
        {
            cmd.SetComputeBufferParam(dqSkinnerCS, kernel, Id_ParticleRadiusBuffer, ParticleRadiusBuffer);
            cmd.SetComputeBufferParam(dqSkinnerCS, kernel, Id_ParticleRenderingDataBuffer, ParticleRenderingDataBuffer);
            cmd.SetComputeBufferParam(dqSkinnerCS, kernel, Id_ParticleDataBuffer, ParticleDataBuffer);
            cmd.SetComputeBufferParam(dqSkinnerCS, kernel, Id_ParticleCountBuffer, ParticleCountBuffer);
            cmd.SetComputeIntParam(dqSkinnerCS, Id_MaxParticleCount, maxParticleCount);
        }

        public void CheckAndAddParticle(ref CommandBuffer cmd, LiquidDrops_ChainLiquids chain, int targetId, LiquidDrops_ReserveDrops reserveDrops)
        {
            SetParticleBuffers(ref cmd, kernel_AddParticle);
            cmd.SetComputeBufferParam(dqSkinnerCS, kernel_AddParticle, Id_ReserveBuffer, reserveDrops.ReserveBuffer);
            cmd.SetComputeIntParam(dqSkinnerCS, Id_TargetId, targetId);
            cmd.DispatchCompute(dqSkinnerCS, kernel_AddParticle, maxParticleCount / ThreadGroupSize, 1, 1);
        }

        public void UpdateBuffers(ref CommandBuffer cmd, LiquidDrops.UpdateData data, Settings settings)
        {
            SetParticleBuffers(ref cmd, kernel_Update);
            cmd.SetComputeIntParam(dqSkinnerCS, Id_MaxDropsCount, settings.MaxDropsCount_DQSkinner);
            cmd.SetComputeMatrixParam(dqSkinnerCS, Id_VPMatrix, data.VPMatrix);
            cmd.DispatchCompute(dqSkinnerCS, kernel_Update, maxParticleCount / ThreadGroupSize, 1, 1);
        }

        public void UpdateBuffers_Chain(ref CommandBuffer cmd, LiquidDrops_ChainLiquids chain, LiquidDrops.UpdateData data)
        {
            SetParticleBuffers(ref cmd, kernel_UpdateChain);
            cmd.SetComputeBufferParam(dqSkinnerCS, kernel_UpdateChain, Id_RootRadiusBuffer, chain.RootRadiusBuffer);
            cmd.SetComputeVectorParam(dqSkinnerCS, Id_VPVector, data.VPVector);
            cmd.DispatchCompute(dqSkinnerCS, kernel_UpdateChain, maxParticleCount / ThreadGroupSize, 1, 1);
        }

        public void ClearParticleCount()
        {
            ParticleCountBuffer.SetData(defaultCountArray);
        }
    }
}
