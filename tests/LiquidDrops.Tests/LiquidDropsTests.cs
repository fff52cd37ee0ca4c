using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;
using LiquidDropsExample;
using Main.Rendering;
using Main.Rendering.LiquidDrops;

// The engine's statics (property ids, globals, manager instances) are shared: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LiquidDropsTests
{
    public class LiquidDropsTests
    {
        /// <summary>
        /// Only instance fields declared private or protected on the runtime type are found. A
        /// public field, or one declared on a base class, gives null, and Field then throws a
        /// NullReferenceException.
        /// </summary>
        static FieldInfo FieldOf(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        }

        /// <summary>A private field of the project's code, read as the engine's inspector would.</summary>
        static T Field<T>(object target, string name)
        {
            return (T)FieldOf(target, name).GetValue(target);
        }

        static RenderTexture[] TempTextures(LiquidDrops drops)
        {
            // Sizes vary in the outer loop and indices in the inner one. The result is the three
            // 1024 temps, then the three 2048 temps, which is the order that the texture-size and
            // naming assertions rely on.
            return (from size in new[] { 1024, 2048 } from i in new[] { 1, 2, 3 } select Field<RenderTexture>(drops, $"decalTempTexture{i}_{size}")).ToArray();
        }

        /// <summary>One frame through the renderer feature: every recorded command, printed.</summary>
        static List<string> Frame(Scene scene)
        {
            // Commands from all the buffers that the frame executed are joined in execution order.
            // Each command prints as Name(args), with arrays shown in brackets.
            return scene.RunFrame().Executed.SelectMany(cmd => cmd.Commands).Select(command => command.ToString()).ToList();
        }

        /// <summary>Each line's start stands in the frame after the one before it.</summary>
        static void InOrder(List<string> frame, params string[] starts)
        {
            // The search starts at -1 + 1 = 0, and each later search starts just past the previous
            // match. Two equal prefixes therefore need two separate lines, and an out-of-order
            // prefix fails with that prefix as the message.
            int at = -1;
            foreach (var start in starts)
            {
                at = frame.FindIndex(at + 1, line => line.StartsWith(start));
                Assert.True(at >= 0, start);
            }
        }

        [Fact]
        public void Awake_InitsBuffersMeshesTexturesAndDecalWeights()
        {
            var scene = Scene.Create();
            scene.Send("Awake");
            var drops = scene.LiquidDrops;

            // The four terms 1000, 2000 and 200 * 4 = 800 also show up as the per-stage counts
            // written in the frame test, and they add up to 4300 drops.
            Assert.Equal(1000 + 500 + 2000 + 200 * 4, drops.BufferSizeCount);
            // Strides are in bytes: 12 gives room for three 32-bit values, 16 for four, 8 for two
            // and 4 for one.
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
            // Drop 4299 starts at vertex 4299 * 4 = 17196. The pattern (0,3,1)(1,3,2) then gives
            // 17196, 17199, 17197, 17197, 17199, 17198.
            Assert.Equal(new[] { 17196, 17199, 17197, 17197, 17199, 17198 }, indices.Skip(4299 * 6));
            var decalMeshes = Field<Mesh[]>(drops, "decalMeshArray");
            // The two decal meshes hold 512 and 8192 quads. 512 gives 2048 vertices and 3072
            // indices, and 8192 gives 32768 and 49152, which are the meshes drawn in the decal
            // tests.
            Assert.Equal(new[] { 512 * 6, 8192 * 6 }, decalMeshes.Select(m => m.GetIndexBuffer().count));
            Assert.Equal(new[] { 512 * 4, 8192 * 4 }, decalMeshes.Select(m => m.GetVertexBuffer(0).count));

            // A texture that Create was not called on counts as width 0, so the expected list
            // shows both that all six exist and the order in which TempTextures reads them.
            Assert.Equal(new[] { 1024, 1024, 1024, 2048, 2048, 2048 }, TempTextures(drops).Select(t => t.IsCreated() ? t.width : 0));

            var weights = scene.DecalMaterial.GetFloatArray("_LDD_Weights");
            // The kernel is symmetric: a centre weight plus three weights used on both sides must
            // sum to 1.
            Assert.Equal(1.0f, weights[0] + 2.0f * (weights[1] + weights[2] + weights[3]), 5);
            // Taps 1 and 3 of a Gaussian whose variance is 100 * 100 * 0.001.
            Assert.Equal(MathF.Exp(-0.5f * (9.0f - 1.0f) / 10.0f), weights[1] / weights[0], 5);

            Assert.Equal(4, drops.ChainLiquids.RootRadiusBuffer.count);
            Assert.NotNull(drops.ReserveDrops.ReserveBuffer);
            // The field system is started by Init, and its own Start adds it no second time.
            var systems = Field<List<LiquidDrops_ParticleSystem>>(drops, "particleSystems");
            Assert.Equal(new[] { scene.FieldParticleSystem }, systems);
            scene.Send("Start");
            Assert.Equal(new[] { scene.FieldParticleSystem, scene.Fountain }, systems);
        }

        [Fact]
        public void ParticleSystems_RegisterAtTheirListPosition_InactiveOnesSkipped_AndUnregister()
        {
            var scene = Scene.Load();
            // The fountain is second in the particle-system list, so its id is 1, and the field
            // system has id 0.
            Assert.Contains("SetComputeIntParam(LiquidDropsParticleSystem, ParticleSystemId, 1)", Frame(scene));

            scene.Fountain.gameObject.SetActive(false);
            // Once the fountain is inactive, only id 0 is set and UpdateChain is dispatched a
            // single time.
            var frame = Frame(scene);
            Assert.Equal(new[] { "SetComputeIntParam(LiquidDropsParticleSystem, ParticleSystemId, 0)" }, frame.Where(l => l.Contains("ParticleSystemId")));
            Assert.Single(frame, l => l.StartsWith("DispatchCompute(LiquidDropsParticleSystem, UpdateChain,"));

            // Destroying the field system's object takes it out of the list and leaves only the
            // fountain.
            scene.Destroy(scene.FieldParticleSystem.gameObject);
            Assert.Equal(new[] { scene.Fountain }, Field<List<LiquidDrops_ParticleSystem>>(scene.LiquidDrops, "particleSystems"));
        }

        [Fact]
        public void Skinners_RegisterCollisionTargets_AndUnregisterKeepingTheListsAligned()
        {
            var scene = Scene.Create();
            var bodyRenderer = scene.Body.GetComponent<Renderer>();
            // A null first material slot is added before Awake, so registration sees it.
            bodyRenderer.sharedMaterials = bodyRenderer.sharedMaterials.Prepend(null).ToArray();
            scene.Send("Awake");
            scene.Send("Start");
            var drops = scene.LiquidDrops;
            var skinners = Field<List<LiquidDrops_DQSkinner>>(drops, "dqSkinnerDrops");
            var targets = Field<List<LiquidDrops.CollisionTarget>>(drops, "collisionTargets");
            var orthoRenderers = Field<List<LiquidDrops.OrthoRendererTarget>>(drops, "orthoRenderers");

            Assert.Equal(new[] { scene.Body, scene.Face, scene.Prop }, skinners);
            var (body, face) = (targets[0], targets[1]);
            // Prop, the third skinner, gets no collision target. Its slot holds null so that
            // targets stays index-aligned with the skinners.
            Assert.Null(targets[2]);
            Assert.Same(scene.OrthoBounds, orthoRenderers.Single().OrthoRenderer);
            Assert.Equal(new[] { body, face }, orthoRenderers[0].CollisionTargets);
            Assert.Same(orthoRenderers[0], face.OrthoRendererTarget);
            Assert.Same(bodyRenderer, body.targetRenderer);
            Assert.Equal((eGeneralTextureSize.p2048, LiquidDrops.eMaxParticleType.c8192), (face.DecalTextureSize, face.MaxParticleType));
            // (SubMeshIndex, buffers, depth, decal pass): the null slot and Face_Eye, which has no
            // buffers pass, get none; Face_Skin has no depth pass.
            Func<LiquidDrops.CollisionTarget.RenderingData, (int, int, int, int)> passes = r => (r.SubMeshIndex, r.ShaderPassIndex, r.TargetDepthShaderPassIndex, r.DecalProjectionShaderPassIndex);
            Assert.Equal(new[] { (1, 1, 2, 3), (1, 0, 1, 2) }, body.RenderingDataList.Select(passes));
            Assert.Equal(2, body.RenderingDataCount);
            Assert.Equal(new[] { (1, 0, 0, 1) }, face.RenderingDataList.Select(passes));

            // Removing Face drops its entry from both lists at the same index and removes it from
            // the ortho renderer's targets.
            scene.Destroy(scene.Face.gameObject);
            Assert.Equal(new[] { scene.Body, scene.Prop }, skinners);
            Assert.Equal(new[] { body, null }, targets);
            Assert.Equal(new[] { body }, orthoRenderers.Single().CollisionTargets);

            // A second removal of the same skinner changes none of the counts.
            drops.RemoveDQSkinnerDrops(scene.Face);
            Assert.Equal((2, 2, 1), (skinners.Count, targets.Count, orthoRenderers.Count));

            // With Body gone, only Prop's null slot is left. The ortho renderer, which has no
            // targets left, is removed.
            scene.Destroy(scene.Body.gameObject);
            Assert.Equal(new LiquidDrops.CollisionTarget[] { null }, targets);
            Assert.Empty(orthoRenderers);
        }

        [Fact]
        public void Frame_RecordsEachStageInOrderUnderItsBudget()
        {
            var scene = Scene.Load();
            var frame = Frame(scene);

            // The buffers written with 1000, 2000 and 800 come before the particle-system, skinner
            // and chain stages respectively. Each value is one term of the 4300 total.
            InOrder(frame,
                "SetBufferData(ComputeBuffer(4 x 4), [0, 0, 0, 0])",
                "SetBufferData(ComputeBuffer(1 x 4), [0])",
                "SetBufferData(ComputeBuffer(1 x 4), [1000])",
                "DispatchCompute(LiquidDropsParticleSystem, Update,",
                "DispatchCompute(LiquidDropsParticleSystem, UpdateChain,",
                "SetBufferData(ComputeBuffer(64 x 4), [0, 0,",
                "DispatchCompute(LiquidDropsReserve, Reserve,",
                "SetComputeIntParam(LiquidDropsDQSkinner, TargetId, 1)",
                "SetComputeIntParam(LiquidDropsDQSkinner, TargetId, 2)",
                "SetComputeIntParam(LiquidDropsDQSkinner, TargetId, 3)",
                "SetBufferData(ComputeBuffer(1 x 4), [2000])",
                "DispatchCompute(LiquidDropsDQSkinner, Update,",
                "DispatchCompute(LiquidDropsDQSkinner, UpdateChain,",
                "DrawMesh(Mesh(2048 vertices, 3072 indices)",
                "SetBufferData(ComputeBuffer(1 x 4), [800])",
                "DispatchCompute(LiquidDropsChain, UpdateChain, 13, 1, 1)");
            // 17200 = 4300 * 4 and 25800 = 4300 * 6, so the last command draws every drop. The
            // identity matrix enters through its own ToString.
            Assert.Equal($"DrawMesh(Mesh(17200 vertices, 25800 indices), {Matrix4x4.identity}, LiquidDropsDraw, 0, 0)", frame.Last());

            var data = Field<LiquidDrops.UpdateData>(scene.LiquidDrops, "updateData");
            var vp = scene.Camera.projectionMatrix * scene.Camera.worldToCameraMatrix;
            // VPVector.y and .z are the lengths of rows 1 and 2 of the upper 3x3 of projection
            // times view.
            Assert.Equal(MathF.Sqrt(vp.m10 * vp.m10 + vp.m11 * vp.m11 + vp.m12 * vp.m12), data.VPVector.y, 5);
            Assert.Equal(MathF.Sqrt(vp.m20 * vp.m20 + vp.m21 * vp.m21 + vp.m22 * vp.m22), data.VPVector.z, 5);
            // 1920 / 16 = 120, and 1080 / 16 = 67.5 comes out as 67, so the fraction is dropped.
            Assert.Equal((1920f / 16f, 67f), (data.ScreenSize.x, data.ScreenSize.y));
        }

        [Fact]
        public void Decals_PrintEachMaterialWithSsldOn_ThroughTheTempsOfItsTextureSize()
        {
            var scene = Scene.Load();
            // An empty slot gets no decal but still counts a sub-mesh position.
            var bodyRenderer = scene.Body.GetComponent<Renderer>();
            bodyRenderer.sharedMaterials = bodyRenderer.sharedMaterials.Prepend(null).ToArray();
            var temps = TempTextures(scene.LiquidDrops);
            for (int i = 0; i < temps.Length; i++)
            {
                // Indices 0-2 and 3-5 both become Temp1_, Temp2_ and Temp3_, and the printed (WxH)
                // tells the sizes apart.
                temps[i].name = $"Temp{i % 3 + 1}_";
            }
            var frame = Frame(scene);

            // Temp2 and Temp3 are bound as two colour targets with Temp2's depth, cleared and
            // drawn into. Each target texture is then copied to Temp1, bound as _Decal_SrcTexture,
            // and overwritten from Temp2 (SSLD) or Temp3 (SSLDColor) with pass 2.
            var start = frame.IndexOf("SetGlobalBuffer(Decal_ParticleRadiusBuffer, ComputeBuffer(512 x 4))");
            Assert.Equal(new[]
            {
                "SetGlobalBuffer(Decal_ParticleRadiusBuffer, ComputeBuffer(512 x 4))",
                "SetGlobalBuffer(Decal_ParticleRenderingDataBuffer, ComputeBuffer(512 x 16))",
                "SetGlobalBuffer(Decal_ParticleDataBuffer, ComputeBuffer(512 x 8))",
                "SetGlobalBuffer(Decal_ParticleCountBuffer, ComputeBuffer(1 x 4))",
                $"SetViewProjectionMatrices({Matrix4x4.identity}, {Matrix4x4.identity})",
                "SetGlobalInt(_Decal_SubMeshIndex, 2)",
                "SetRenderTarget([Temp2_(1024x1024), Temp3_(1024x1024)], depth of Temp2_(1024x1024))",
                "ClearRenderTarget(True, True, RGBA(0, 0, 0, 0))",
                "SetGlobalFloat(_Decal_ProjectionScale, 1.5)",
                $"DrawMesh(Mesh(2048 vertices, 3072 indices), {Matrix4x4.identity}, LiquidDropsDecal, 0, 0)",
                "Blit(Body_Skin_SSLD(1024x1024), Temp1_(1024x1024))",
                "SetGlobalTexture(_Decal_SrcTexture, Temp1_(1024x1024))",
                "Blit(Temp2_(1024x1024), Body_Skin_SSLD(1024x1024), LiquidDropsDecal, 2)",
                "Blit(Body_Skin_SSLDColor(1024x1024), Temp1_(1024x1024))",
                "SetGlobalTexture(_Decal_SrcTexture, Temp1_(1024x1024))",
                "Blit(Temp3_(1024x1024), Body_Skin_SSLDColor(1024x1024), LiquidDropsDecal, 2)",
            }, frame.Skip(start).Take(16));

            // Body_Skin, Face_Skin, Face_Eye, Prop_Metal: each at its position in its skinner's materials.
            Assert.Equal(new[] { 2, 0, 1, 0 }, frame.Where(l => l.StartsWith("SetGlobalInt(_Decal_SubMeshIndex")).Select(l => l[^2] - '0'));
            // Body_Cloth never appears, so that material gets no decal.
            Assert.DoesNotContain(frame, l => l.Contains("Body_Cloth"));
            // Face, set to p2048 and c8192, draws the 8192-quad mesh through the 2048 temps but
            // writes into its 1024 textures.
            InOrder(frame,
                $"DrawMesh(Mesh(32768 vertices, 49152 indices), {Matrix4x4.identity}, LiquidDropsDecal, 0, 0)",
                "Blit(Temp2_(2048x2048), Face_Skin_SSLD(1024x1024), LiquidDropsDecal, 2)",
                "Blit(Temp3_(2048x2048), Face_Skin_SSLDColor(1024x1024), LiquidDropsDecal, 2)",
                "Blit(Temp3_(1024x1024), Prop_Metal_SSLDColor(1024x1024), LiquidDropsDecal, 2)");
        }

        [Fact]
        public void AddLiquidDrop_EmitsEachRequestOnceInTheNextFrame()
        {
            var scene = Scene.Load();
            // The requests go through the interface and are only recorded on the next frame.
            LiquidDrops.IAddLiquidDrop fountain = scene.Fountain;
            fountain.AddLiquidDrop(100);
            fountain.AddLiquidDrop(new Color32(255, 0, 0, 255), 30, 2.5f);
            fountain.AddLiquidDrop(new Color32(0, 0, 255, 255), 65);

            // The slice keeps the text from "Emit" to just before the closing bracket. A request
            // without colour or speed gets alpha 200 / 255 = 0.78431374 and speed 1. A count of
            // 100 or 65 dispatches 2 groups, where 30 needs 1.
            Assert.Equal(new[]
            {
                "EmitPositionWS, (1, 0.5, 0, 0)", "EmitColor, (1, 1, 1, 0.78431374)", "EmitCount, 100", "EmitStartSpeed, 1", "Emit, 2, 1, 1",
                "EmitPositionWS, (1, 0.5, 0, 0)", "EmitColor, (1, 0, 0, 1)", "EmitCount, 30", "EmitStartSpeed, 2.5", "Emit, 1, 1, 1",
                "EmitPositionWS, (1, 0.5, 0, 0)", "EmitColor, (0, 0, 1, 1)", "EmitCount, 65", "EmitStartSpeed, 1", "Emit, 2, 1, 1",
            }, Frame(scene).Where(l => l.Contains(", Emit")).Select(l => l[(l.IndexOf(", Emit") + 2)..^1]));
            // A second frame emits nothing, so each request is consumed once.
            Assert.DoesNotContain(Frame(scene), l => l.Contains(", Emit"));
        }

        [Fact]
        public void ClearDQSkinnerDrops_ZeroesEverySkinnersCount()
        {
            var scene = Scene.Load();
            var skinners = new[] { scene.Body, scene.Face, scene.Prop };
            foreach (var skinner in skinners)
            {
                // A non-zero count is written first so that the clear has something to zero.
                skinner.ParticleCountBuffer.SetData(new uint[] { 37 });
            }

            scene.LiquidDrops.ClearDQSkinnerDrops();

            var count = new uint[1];
            foreach (var skinner in skinners)
            {
                skinner.ParticleCountBuffer.GetData(count);
                Assert.Equal(0u, count[0]);
            }
        }

        [Fact]
        public void OnDestroy_ReleasesBuffersTexturesAndChains()
        {
            var scene = Scene.Load();
            var drops = scene.LiquidDrops;

            scene.Send("OnDestroy");

            Assert.All(new GpuBuffer[]
            {
                drops.ParticleWorldPosBuffer, drops.ParticleWorldNormalBuffer, drops.ParticleWorldRadiusBuffer, drops.ParticleRenderingDataBuffer,
                drops.ParticleRigidDataBuffer, drops.ParticleCollisionBuffer, drops.LiquidDropsCountBuffer, drops.RemainingCountBuffer,
                drops.MeshVertexBuffer, drops.MeshIndexBuffer, drops.ChainLiquids.RootRadiusBuffer, drops.ReserveDrops.ReserveBuffer,
            }, buffer => Assert.False(buffer.IsValid()));
            Assert.All(TempTextures(drops), texture => Assert.False(texture.IsCreated()));
        }

        [Fact]
        public void UpdateBuffers_RecordsNothingBeforeInit()
        {
            var scene = Scene.Create();
            var cmd = new CommandBuffer();
            var renderingData = new RenderingData();

            // Awake was never sent, so nothing is initialised and no command is recorded.
            scene.LiquidDrops.UpdateBuffers(ref cmd, ref renderingData);

            Assert.Empty(cmd.Commands);
        }

        [Fact]
        public void InactiveSkinnerKeepsItsTargetId_DisabledRendererIsSkipped()
        {
            var scene = Scene.Load();
            scene.Face.gameObject.SetActive(false);
            scene.Body.GetComponent<Renderer>().enabled = false;

            var frame = Frame(scene);

            // With Face inactive and Body's renderer disabled, only Prop is processed. It keeps
            // TargetId 3 rather than being renumbered to 1.
            Assert.Equal(new[] { "SetComputeIntParam(LiquidDropsDQSkinner, TargetId, 3)" }, frame.Where(l => l.Contains("TargetId")));
            Assert.Single(frame, l => l.StartsWith("DispatchCompute(LiquidDropsDQSkinner, Update,"));
            Assert.Single(frame, l => l.StartsWith("DispatchCompute(LiquidDropsDQSkinner, UpdateChain,"));
            Assert.DoesNotContain(frame, l => l.Contains("Body_Skin"));
        }

        [Fact]
        public void DecalTextureSizeOtherThan1024Or2048_KeepsThePreviousSkinnersTemps()
        {
            var scene = Scene.Create();
            // The private size is changed by reflection before Awake, so initialisation reads
            // p4096.
            FieldOf(scene.Face, "decalTextureSize").SetValue(scene.Face, eGeneralTextureSize.p4096);
            scene.Send("Awake");
            scene.Send("Start");

            var frame = Frame(scene);

            // The unnamed temp prints as its type name. Its 1024 size shows that Body's temps are
            // reused, and no 2048 temp appears.
            Assert.Contains("Blit(Face_Skin_SSLD(1024x1024), RenderTexture(1024x1024))", frame);
            Assert.DoesNotContain(frame, l => l.Contains("2048x2048"));
        }
    }
}
