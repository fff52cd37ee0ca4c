using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Main.Rendering.LiquidDrops
{
    /// <summary>
    /// Counts, each frame, the free drops that hit each collision target, so that the target's
    /// skinner can take them over as drops of its own.
    /// </summary>
    [Serializable]
    public class LiquidDrops_ReserveDrops
    {
        const int ThreadGroupSize = 64;

        [SerializeField]
        private int maxTargetCount = 64;
        [SerializeField]
        private ComputeShader reserveCS;

        /// <summary>
        /// One count per target id. Id 0 means no target, so its slot belongs to no skinner.
        /// </summary>
        public ComputeBuffer ReserveBuffer { get; private set; }

        static int Id_ReserveBuffer = Shader.PropertyToID("ReserveBuffer");
        static int Id_SlotCount = Shader.PropertyToID("SlotCount");

        int kernel_Reserve;
        uint[] defaultReserveArray;

        public void Init()
        {
            ReserveBuffer = new ComputeBuffer(maxTargetCount, 4);
            defaultReserveArray = new uint[maxTargetCount];
            kernel_Reserve = reserveCS.FindKernel("Reserve");
        }

        public void UpdateReserveBuffers(ref CommandBuffer cmd, List<LiquidDrops.CollisionTarget> collisionTargets)
        {
            // The ids run from 0 to the target count, one slot each.
            int slotCount = collisionTargets.Count + 1;
            cmd.SetBufferData(ReserveBuffer, defaultReserveArray);
            cmd.SetComputeBufferParam(reserveCS, kernel_Reserve, Id_ReserveBuffer, ReserveBuffer);
            cmd.SetComputeIntParam(reserveCS, Id_SlotCount, slotCount);
            cmd.DispatchCompute(reserveCS, kernel_Reserve, (slotCount + ThreadGroupSize - 1) / ThreadGroupSize, 1, 1);
        }
    }
}
