using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Main.Manager;

namespace Main.Rendering.LiquidDrops
{
    /// <summary>
    /// A source of free drops. Queued drops are emitted at its position in the next frame.
    /// </summary>
    public class LiquidDrops_ParticleSystem : MonoBehaviour, LiquidDrops.IAddLiquidDrop
    {
        private struct AddRequest
        {
            public Color Color;
            public int Count;
            public float StartSpeed;
        }

        const int ThreadGroupSize = 64;

        [SerializeField]
        private ComputeShader particleCS;
        [SerializeField]
        private Color32 color = new Color32(255, 255, 255, 255);
        [SerializeField]
        private float startSpeed = 1.0f;

        public GameObject GameObjectRef { get { return gameObject; } }

        static int Id_ParticleSystemId = Shader.PropertyToID("ParticleSystemId");
        static int Id_EmitPositionWS = Shader.PropertyToID("EmitPositionWS");
        static int Id_EmitColor = Shader.PropertyToID("EmitColor");
        static int Id_EmitCount = Shader.PropertyToID("EmitCount");
        static int Id_EmitStartSpeed = Shader.PropertyToID("EmitStartSpeed");
        static int Id_VPMatrix = Shader.PropertyToID("VPMatrix");
        static int Id_CameraPositionWS = Shader.PropertyToID("CameraPositionWS");
        static int Id_VPVector = Shader.PropertyToID("VPVector");
        static int Id_RootRadiusBuffer = Shader.PropertyToID("RootRadiusBuffer");

        LiquidDrops liquidDrops;
        List<AddRequest> addRequests = new List<AddRequest>();
        bool started;
        int id;
        int kernel_Emit;
        int kernel_Update;
        int kernel_UpdateChain;

        void Start()
        {
            // LiquidDrops.Init starts its field system before the engine sends Start, so this
            // runs once.
            if (started) { return; }
            started = true;

            kernel_Emit = particleCS.FindKernel("Emit");
            kernel_Update = particleCS.FindKernel("Update");
            kernel_UpdateChain = particleCS.FindKernel("UpdateChain");

            liquidDrops = ManagerBase<RenderingManager_LiquidDrops>.Instance.LiquidDrops;
            id = liquidDrops.AddParticleSystem(this);
        }

        public void CallStartMethod()
        {
            Start();
        }

        void OnDestroy()
        {
            liquidDrops.RemoveParticleSystem(this);
        }

        public void AddLiquidDrop(int count)
        {
            AddLiquidDrop(color, count);
        }

        /// <summary>
        /// A negative startSpeed takes this system's own.
        /// </summary>
        public void AddLiquidDrop(Color32 color, int count, float startSpeed = -1.0f)
        {
            addRequests.Add(new AddRequest() { Color = color, Count = count, StartSpeed = startSpeed < 0.0f ? this.startSpeed : startSpeed });
        }

        public void CheckAndUpdateBuffers(ref CommandBuffer cmd, LiquidDrops.UpdateData data)
        {
            cmd.SetComputeIntParam(particleCS, Id_ParticleSystemId, id);
            foreach (var request in addRequests)
            {
                cmd.SetComputeVectorParam(particleCS, Id_EmitPositionWS, transform.position);
                cmd.SetComputeVectorParam(particleCS, Id_EmitColor, request.Color);
                cmd.SetComputeIntParam(particleCS, Id_EmitCount, request.Count);
                cmd.SetComputeFloatParam(particleCS, Id_EmitStartSpeed, request.StartSpeed);
                cmd.DispatchCompute(particleCS, kernel_Emit, (request.Count + ThreadGroupSize - 1) / ThreadGroupSize, 1, 1);
            }
            addRequests.Clear();

            cmd.SetComputeMatrixParam(particleCS, Id_VPMatrix, data.VPMatrix);
            cmd.SetComputeVectorParam(particleCS, Id_CameraPositionWS, data.CameraPositionWS);
            cmd.DispatchCompute(particleCS, kernel_Update, RigidThreadGroups(), 1, 1);
        }

        public void UpdateBuffers_Chain(ref CommandBuffer cmd, LiquidDrops_ChainLiquids chain, LiquidDrops.UpdateData data)
        {
            cmd.SetComputeBufferParam(particleCS, kernel_UpdateChain, Id_RootRadiusBuffer, chain.RootRadiusBuffer);
            cmd.SetComputeVectorParam(particleCS, Id_VPVector, data.VPVector);
            cmd.DispatchCompute(particleCS, kernel_UpdateChain, RigidThreadGroups(), 1, 1);
        }

        /// <summary>
        /// The free drops are those with rigid data.
        /// </summary>
        int RigidThreadGroups()
        {
            return (liquidDrops.ParticleRigidDataBuffer.count + ThreadGroupSize - 1) / ThreadGroupSize;
        }
    }
}
