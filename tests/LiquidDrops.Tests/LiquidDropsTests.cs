using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using LiquidDropsExample;

// The engine's statics (property ids, globals, manager instances) are shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LiquidDrops.Tests
{
    public class LiquidDropsTests
    {
        /// <summary>A private field of the project's code, read as the engine's inspector would.</summary>
        static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        [Fact]
        public void Awake_InitsBuffersMeshesTexturesAndDecalWeights()
        {
            var scene = Scene.Load();
            var drops = scene.LiquidDrops;

            Assert.Equal(1000 + 500 + 2000 + 200 * 4, drops.BufferSizeCount);
            Assert.Equal((4300, 12), (drops.ParticleWorldPosBuffer.count, drops.ParticleWorldPosBuffer.stride));
            Assert.Equal((4300, 12), (drops.ParticleWorldNormalBuffer.count, drops.ParticleWorldNormalBuffer.stride));
            Assert.Equal((4300, 4), (drops.ParticleWorldRadiusBuffer.count, drops.ParticleWorldRadiusBuffer.stride));
            Assert.Equal((4300, 16), (drops.ParticleRenderingDataBuffer.count, drops.ParticleRenderingDataBuffer.stride));
            Assert.Equal((1500, 12), (drops.ParticleRigidDataBuffer.count, drops.ParticleRigidDataBuffer.stride));
            Assert.Equal((1500, 8), (drops.ParticleCollisionBuffer.count, drops.ParticleCollisionBuffer.stride));
            Assert.Same(drops.ParticleWorldPosBuffer, Shader.GetGlobal("ParticleWorldPosBuffer"));
            Assert.Same(drops.ParticleCollisionBuffer, Shader.GetGlobal("ParticleCollisionBuffer"));
            Assert.Same(drops.LiquidDropsCountBuffer, Shader.GetGlobal("ReadOnly_LiquidDropsCountBuffer"));
            Assert.Same(drops.RemainingCountBuffer, Shader.GetGlobal("RemainingDropsCountBuffer"));

            // Quads (0,3,1)(1,3,2), 4 vertices and 6 indices a drop.
            Assert.Equal(4300 * 4, drops.MeshVertexBuffer.count);
            var indices = new int[4300 * 6];
            drops.MeshIndexBuffer.GetData(indices);
            Assert.Equal(new[] { 0, 3, 1, 1, 3, 2, 4, 7, 5, 5, 7, 6 }, indices.Take(12));
            Assert.Equal(new[] { 17196, 17199, 17197, 17197, 17199, 17198 }, indices.Skip(4299 * 6));
            var decalMeshes = Field<Mesh[]>(drops, "decalMeshArray");
            Assert.Equal(new[] { 512 * 6, 8192 * 6 }, decalMeshes.Select(m => m.GetIndexBuffer().count));
            Assert.Equal(new[] { 512 * 4, 8192 * 4 }, decalMeshes.Select(m => m.GetVertexBuffer(0).count));

            foreach (var size in new[] { 1024, 2048 })
            {
                foreach (var i in new[] { 1, 2, 3 })
                {
                    var texture = Field<RenderTexture>(drops, $"decalTempTexture{i}_{size}");
                    Assert.True(texture.IsCreated());
                    Assert.Equal((size, size), (texture.width, texture.height));
                }
            }

            var weights = scene.DecalMaterial.GetFloatArray("_LDD_Weights");
            Assert.Equal(1.0f, weights[0] + 2.0f * (weights[1] + weights[2] + weights[3]), 5);

            Assert.Equal(4, drops.ChainLiquids.RootRadiusBuffer.count);
            Assert.NotNull(drops.ReserveDrops.ReserveBuffer);
            // The field system is started by Init, and its own Start adds it no second time.
            Assert.Equal(new[] { scene.FieldParticleSystem, scene.Fountain }, Field<IList<Main.Rendering.LiquidDrops.LiquidDrops_ParticleSystem>>(drops, "particleSystems"));
        }
    }
}
