/*
 * Owns the GPU state that every liquid-drop source shares: world position, normal, radius,
 * rendering and collision buffers sized to the combined drop capacity, a running drop counter, a
 * per-group remaining-budget counter, a quad mesh with one quad per drop slot, and decal meshes
 * and scratch textures. Init must run first, because UpdateBuffers does nothing until it sets
 * inited. Each frame, UpdateBuffers records camera data into a CommandBuffer. It resets the
 * counter and then runs particle systems, reserve drops, skinners, decals and chains in that
 * order, loading each group's budget before its stage. AddDQSkinnerDrops and RemoveDQSkinnerDrops
 * keep the skinner list and the collision-target list index-aligned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Main.Manager;
using Settings = Main.Manager.RenderingManager_LiquidDrops.Settings;
namespace Main.Rendering.LiquidDrops
{
	public class LiquidDrops : MonoBehaviour
	{
        public interface IAddLiquidDrop
        {
            void AddLiquidDrop(int count);
            void AddLiquidDrop(Color32 color, int count, float startSpeed = -1.0f);
        }

        /// <summary>
        /// Each value is an index into decalMeshArray. RegenerateDecalBuffers maps position 0 to
        /// 512 quads and position 1 to 8192, so the order of these members must match
        /// maxParticleCountArray there.
        /// </summary>
        public enum eMaxParticleType : int
        {
            c512 = 0,
            c8192,
        }

        /// <summary>
        /// Per-frame camera snapshot. UpdateBuffers fills it and hands the same instance to every
        /// particle system, skinner and chain call, so its values are only current during that
        /// call.
        /// </summary>
        public class UpdateData
        {
            public Matrix4x4 CameraRotationMatrix;
            public Matrix4x4 CameraRotationMatrixInverse;
            public Matrix4x4 VPMatrix;
            public Matrix4x4 ViewMatrix;
            public Matrix4x4 ProjectionMatrix;
            public Matrix4x4 CameraToWorldMatrix;
            public Vector3 VPVector;
            public Vector2 ScreenSize;
            public Vector3 CameraPositionWS;

            /// <summary>
            /// Each component is the length of the xyz part of one row of VPMatrix, which is the
            /// scale that row applies to a world direction. For example, a VP whose upper 3x3 is
            /// diag(2,3,4) gives (2,3,4) whatever its translation column holds.
            /// </summary>
            public void CalcVPVector()
            {
                VPVector = new Vector3(Mathf.Sqrt(VPMatrix.m00 * VPMatrix.m00 + VPMatrix.m01 * VPMatrix.m01 + VPMatrix.m02 * VPMatrix.m02    ),
                                       Mathf.Sqrt(VPMatrix.m10 * VPMatrix.m10 + VPMatrix.m11 * VPMatrix.m11 + VPMatrix.m12 * VPMatrix.m12    ),
                                       Mathf.Sqrt(VPMatrix.m20 * VPMatrix.m20 + VPMatrix.m21 * VPMatrix.m21 + VPMatrix.m22 * VPMatrix.m22));
            }
        }

        /// <summary>
        /// Groups the collision targets that share one ortho bounding renderer. AddDQSkinnerDrops
        /// creates a group on first use, and RemoveDQSkinnerDrops drops it from orthoRenderers once
        /// its list is empty.
        /// </summary>
        public class OrthoRendererTarget
        {
            public IOrthoBoundingRenderer OrthoRenderer;
            public List<CollisionTarget> CollisionTargets = new List<CollisionTarget>();
        }

        /// <summary>
        /// Built by AddDQSkinnerDrops, one for each registered skinner that has an ortho bounding
        /// renderer. It records the renderer, decal size, decal mesh choice and one RenderingData
        /// per material that has the buffers pass.
        /// </summary>
        [Serializable]
        public class CollisionTarget
        {
            /// <summary>
            /// Pass indices come from Material.FindPass. When a material lacks the depth or
            /// decal-projection pass, that index keeps its default of 0.
            /// </summary>
            public class RenderingData
            {
                public int SubMeshIndex;
                public Material Material;
                public int ShaderPassIndex;
                public int TargetDepthShaderPassIndex;
                public int DecalProjectionShaderPassIndex;
            }

            public OrthoRendererTarget OrthoRendererTarget;
            public Renderer targetRenderer;
            public eGeneralTextureSize DecalTextureSize;
            public eMaxParticleType MaxParticleType;
            /// <summary>
            /// Matches RenderingDataList.Count only while entries are added through
            /// AddRenderingData and never straight to the list.
            /// </summary>
            public int RenderingDataCount;
            public List<RenderingData> RenderingDataList = new();

            public void AddRenderingData(RenderingData value)
            {
                RenderingDataList.Add(value);
                RenderingDataCount++;
            }
        }

        /// <summary>
        /// Its members line up with the calls UpdateBuffers makes on each skinner entry every
        /// frame: CheckAndAddParticle first, then UpdateBuffers, then UpdateBuffers_Chain.
        /// ClearParticleCount is reached through ClearDQSkinnerDrops.
        /// </summary>
        public interface IDQSkinnerDrops
        {
            public DualQuaternionSkinner DQSkinner { get; }
            public GameObject GameObjectRef { get; }

            public void CheckAndAddParticle(ref CommandBuffer cmd, LiquidDrops_ChainLiquids chain, int targetId, LiquidDrops_ReserveDrops reserveDrops);
            public void UpdateBuffers(ref CommandBuffer cmd, LiquidDrops.UpdateData data, Settings settings);
            public void UpdateBuffers_Chain(ref CommandBuffer cmd, LiquidDrops_ChainLiquids chain, LiquidDrops.UpdateData data);
            public void ClearParticleCount();
        }

        /// <summary>
        /// Field order and types must match the layout in RegenerateDecalBuffers: float3 position,
        /// then float2 uv, 20 bytes per vertex.
        /// </summary>
        private struct DecalMeshVertexData
        {
            public Vector3 position;
            public Vector2 uv;
        }

        /// <summary>
        /// Field order must match the layout in RegenerateMeshBuffers: float3 position, float4
        /// color, float2 uv, 36 bytes per vertex. Color is never written, so every vertex starts
        /// with all-zero color.
        /// </summary>
        private struct VertexData
        {
            public Vector3 position;
            public Color color;
            public Vector2 uv;
        }

        /// <summary>
        /// These three components must be assigned in the inspector. Init reads
        /// chainLiquids.ChainCount and calls Init or CallStartMethod on each of them.
        /// </summary>
        [SerializeField]
        private LiquidDrops_ChainLiquids chainLiquids;
        public LiquidDrops_ChainLiquids ChainLiquids { get { return chainLiquids; } }
        [SerializeField]
        private LiquidDrops_ReserveDrops reserveDrops;
        public LiquidDrops_ReserveDrops ReserveDrops { get { return reserveDrops; } }
        [SerializeField]
        private LiquidDrops_ParticleSystem fieldParticleSystem;
        public LiquidDrops_ParticleSystem FieldParticleSystem { get { return fieldParticleSystem; } }

        [SerializeField]
        private Material decalMaterial;
        [SerializeField]
        private ComputeShader decalCS;

        /// <summary>
        /// RecreateDecalTempTextures replaces all six textures in Init, so any asset assigned here
        /// is swapped for a new random-write texture. Each size has one copy target and two
        /// multiple-render-target targets.
        /// </summary>
        [SerializeField]
        private RenderTexture decalTempTexture1_1024;
        [SerializeField]
        private RenderTexture decalTempTexture2_1024;
        [SerializeField]
        private RenderTexture decalTempTexture3_1024;

        [SerializeField]
        private RenderTexture decalTempTexture1_2048;
        [SerializeField]
        private RenderTexture decalTempTexture2_2048;
        [SerializeField]
        private RenderTexture decalTempTexture3_2048;

        [Header("Debug")]
        [SerializeField]
        private Vector2Int collisitonTargetTextureSize = new Vector2Int(1024, 1024);
        [SerializeField]
        private Vector2Int decalTempTextureSize = new Vector2Int(1024, 1024);
        /// <summary>
        /// One mesh per eMaxParticleType value, indexed by that value. RegenerateDecalBuffers
        /// overwrites every slot with a new mesh.
        /// </summary>
        [SerializeField]
        private Mesh[] decalMeshArray = new Mesh[Enum.GetNames(typeof(eMaxParticleType)).Length];
        /// <summary>
        /// Together with decalBlur, this is read only by UpdateDecalBlurWeights, which runs in
        /// Init. Later inspector changes take effect only after the next Init.
        /// </summary>
        [SerializeField, Range(1.0f, 10.0f)]
        private float decalBlurOffset = 1.0f;
        [SerializeField, Range(10.0f, 1000.0f)]
        private float decalBlur = 10.0f;

        /// <summary>
        /// AddParticleSystem returns a position in this list. RemoveParticleSystem removes by
        /// reference, so entries after the removed one shift down and no longer sit at the ids they
        /// were given.
        /// </summary>
        [SerializeField]
        private List<LiquidDrops_ParticleSystem> particleSystems;
        /// <summary>
        /// Must stay index-aligned with collisionTargets. Entry i here pairs with
        /// collisionTargets[i], which is null when the skinner has no ortho renderer.
        /// </summary>
        [SerializeField]
        private List<LiquidDrops_DQSkinner> dqSkinnerDrops = new List<LiquidDrops_DQSkinner>();
        [SerializeField, Range(0.0f, 1.0f)]
        private float debugContactDepthOffset = 0.01f;

        private Mesh generatedMesh;
        private List<OrthoRendererTarget> orthoRenderers = new List<OrthoRendererTarget>();
        /// <summary>
        /// Holds exactly one entry per dqSkinnerDrops entry, possibly null.
        /// reserveDrops.UpdateReserveBuffers receives the whole list each frame.
        /// </summary>
        private List<CollisionTarget> collisionTargets = new List<CollisionTarget>();
        RenderTargetIdentifier[][] collisionTargetTextureArray;
        RenderTexture dummyRT;
        RenderTargetIdentifier[] decalTargetArray;
        private UpdateData updateData = new UpdateData();

        /// <summary>
        /// Never written, so it holds a single 0. UpdateBuffers uploads it to reset
        /// LiquidDropsCountBuffer at the start of each frame.
        /// </summary>
        private uint[] defaultCountArray = new uint[1];
        /// <summary>
        /// Reused scratch slot for the per-stage remaining budget that UpdateBuffers uploads before
        /// each group of sources.
        /// </summary>
        private uint[] nextCountArray = new uint[1];

        public int ParticleCount { get; private set; }
        /// <summary>
        /// Total drop slots: the particle-system, rope and skinner maxima plus the chain maximum
        /// times ChainCount. Every shared per-drop buffer and the quad mesh are sized from it.
        /// </summary>
        public int BufferSizeCount { get; private set; }

        /// <summary>
        /// Strides set in Init: 12 bytes (float3) for position and normal, 4 bytes (float) for
        /// radius. Rendering, rigid and collision data use the CalcStride of their structs.
        /// </summary>
        public ComputeBuffer ParticleWorldPosBuffer { get; private set; }
        public ComputeBuffer ParticleWorldNormalBuffer { get; private set; }
        public ComputeBuffer ParticleWorldRadiusBuffer { get; private set; }
        public ComputeBuffer ParticleRenderingDataBuffer { get; private set; }
        public ComputeBuffer ParticleRigidDataBuffer { get; private set; }
        public ComputeBuffer ParticleCollisionBuffer { get; private set; }

        private static int Id_MaxParticleCount = Shader.PropertyToID("MaxParticleCount");
        private static int Id_ViewMatrix0 = Shader.PropertyToID("ViewMatrix0");
        private static int Id_ViewMatrix1 = Shader.PropertyToID("ViewMatrix1");
        private static int Id_ViewMatrix2 = Shader.PropertyToID("ViewMatrix2");
        private static int Id_ViewMatrix3 = Shader.PropertyToID("ViewMatrix3");
        private static int Id_ViewMatrix4 = Shader.PropertyToID("ViewMatrix4");
        private static int Id_ViewMatrix5 = Shader.PropertyToID("ViewMatrix5");

        private static int Id_ProjectionMatrix0 = Shader.PropertyToID("ProjectionMatrix0");
        private static int Id_ProjectionMatrix1 = Shader.PropertyToID("ProjectionMatrix1");
        private static int Id_ProjectionMatrix2 = Shader.PropertyToID("ProjectionMatrix2");
        private static int Id_ProjectionMatrix3 = Shader.PropertyToID("ProjectionMatrix3");
        private static int Id_ProjectionMatrix4 = Shader.PropertyToID("ProjectionMatrix4");
        private static int Id_ProjectionMatrix5 = Shader.PropertyToID("ProjectionMatrix5");

        private static int Id_VPRadiusValue0 = Shader.PropertyToID("VPRadiusValue0");
        private static int Id_VPRadiusValue1 = Shader.PropertyToID("VPRadiusValue1");
        private static int Id_VPRadiusValue2 = Shader.PropertyToID("VPRadiusValue2");
        private static int Id_VPRadiusValue3 = Shader.PropertyToID("VPRadiusValue3");
        private static int Id_VPRadiusValue4 = Shader.PropertyToID("VPRadiusValue4");
        private static int Id_VPRadiusValue5 = Shader.PropertyToID("VPRadiusValue5");

        private static int Id_CollisionTargetTexture0 = Shader.PropertyToID("CollisionTargetTexture0");
        private static int Id_CollisionTargetTexture1 = Shader.PropertyToID("CollisionTargetTexture1");
        private static int Id_CollisionTargetTexture2 = Shader.PropertyToID("CollisionTargetTexture2");
        private static int Id_CollisionTargetTexture3 = Shader.PropertyToID("CollisionTargetTexture3");
        private static int Id_CollisionTargetTexture4 = Shader.PropertyToID("CollisionTargetTexture4");
        private static int Id_CollisionTargetTexture5 = Shader.PropertyToID("CollisionTargetTexture5");

        private static int Id_CollisionPositionWSTexture0 = Shader.PropertyToID("CollisionPositionWSTexture0");
        private static int Id_CollisionPositionWSTexture1 = Shader.PropertyToID("CollisionPositionWSTexture1");
        private static int Id_CollisionPositionWSTexture2 = Shader.PropertyToID("CollisionPositionWSTexture2");
        private static int Id_CollisionPositionWSTexture3 = Shader.PropertyToID("CollisionPositionWSTexture3");
        private static int Id_CollisionPositionWSTexture4 = Shader.PropertyToID("CollisionPositionWSTexture4");
        private static int Id_CollisionPositionWSTexture5 = Shader.PropertyToID("CollisionPositionWSTexture5");

        private static int Id_TriangleIdTexture0 = Shader.PropertyToID("TriangleIdTexture0");
        private static int Id_TriangleIdTexture1 = Shader.PropertyToID("TriangleIdTexture1");
        private static int Id_TriangleIdTexture2 = Shader.PropertyToID("TriangleIdTexture2");
        private static int Id_TriangleIdTexture3 = Shader.PropertyToID("TriangleIdTexture3");
        private static int Id_TriangleIdTexture4 = Shader.PropertyToID("TriangleIdTexture4");
        private static int Id_TriangleIdTexture5 = Shader.PropertyToID("TriangleIdTexture5");

        private static int Id_ParticleCollisionBuffer = Shader.PropertyToID("ParticleCollisionBuffer");
        private static int Id_ParticleWorldPosBuffer = Shader.PropertyToID("ParticleWorldPosBuffer");
        private static int Id_ParticleWorldNormalBuffer = Shader.PropertyToID("ParticleWorldNormalBuffer");
        private static int Id_ParticleWorldRadiusBuffer = Shader.PropertyToID("ParticleWorldRadiusBuffer");

        /// <summary>
        /// Init binds both the writable and the ReadOnly names to the same LiquidDropsCountBuffer.
        /// The RemainingDropsCountBuffer pair is bound to RemainingCountBuffer the same way, so
        /// shaders may use either name.
        /// </summary>
        public static int Id_LiquidDropsCountBuffer = Shader.PropertyToID("LiquidDropsCountBuffer");
        public static int Id_ReadOnly_LiquidDropsCountBuffer = Shader.PropertyToID("ReadOnly_LiquidDropsCountBuffer");
        public static int Id_RemainingDropsCountBuffer = Shader.PropertyToID("RemainingDropsCountBuffer");
        public static int Id_ReadOnly_RemainingDropsCountBuffer = Shader.PropertyToID("ReadOnly_RemainingDropsCountBuffer");

        public ComputeBuffer LiquidDropsCountBuffer { get; private set; }
        public ComputeBuffer RemainingCountBuffer { get; private set; }

        /// <summary>
        /// Taken from generatedMesh after Init adds the Raw target flag, so compute work can
        /// address the quad vertices and indices as raw buffers.
        /// </summary>
        public GraphicsBuffer MeshVertexBuffer { get; private set; }
        public GraphicsBuffer MeshIndexBuffer { get; private set; }

        Vector2Int textureBufferSize = Vector2Int.zero;
        /// <summary>
        /// Slot 0 and slot 1 are the two render targets the decal mesh draws into.
        /// UpdateDecalTextures points them at the 1024 or 2048 set.
        /// </summary>
        RenderTargetIdentifier[] decalTempTextureArray = new RenderTargetIdentifier[2];
        /// <summary>
        /// Holds the current material's _SSLDTex and _SSLDColorTex, which are the final
        /// destinations of each decal pass.
        /// </summary>
        Texture[] targetTextureArray = new Texture[2];
        Texture[] tempTextureArray = new Texture[2];

        /// <summary>
        /// Pass names looked up with Material.FindPass in AddDQSkinnerDrops. A material without
        /// DrawBuffersShaderPass gets no RenderingData.
        /// </summary>
        static string DrawBuffersShaderPass = "LiquidDropsBuffers";
        static string DrawTargetDepthShaderPass = "LiquidDropsDepth";
        static string DecalProjectionPass = "DecalProjection";

        static int Id_LD_ContactStartIndex = Shader.PropertyToID("_LD_ContactStartIndex");
        static int Id_LD_ContactDepthOffset = Shader.PropertyToID("_LD_ContactDepthOffset");

        static int Id_NormalDepthTexture = Shader.PropertyToID("_NormalDepthTexture");

        static int Id_DecaledTexture = Shader.PropertyToID("_DecaledTexture");
        static int Id_VPVectorZ = Shader.PropertyToID("_VPVectorZ");

        static int Id_SSLDTex = Shader.PropertyToID("_SSLDTex");
        static int Id_SSLDColorTex = Shader.PropertyToID("_SSLDColorTex");
        static int Id_BreakDissolveTex = Shader.PropertyToID("_BreakDissolveTex");

        
        /// <summary>
        /// Material float flag. UpdateDecalTextures treats a value above 0.5 as on.
        /// </summary>
        static readonly int Id__N_F_SSLD = Shader.PropertyToID("_N_F_SSLD");
        static readonly int Id__N_F_DISSOLVE = Shader.PropertyToID("_N_F_DISSOLVE");
        

        static int Id_LDD_Offset = Shader.PropertyToID("_LDD_Offset");

        static int Id_Decal_ParticleRadiusBuffer = Shader.PropertyToID("Decal_ParticleRadiusBuffer");
        static int Id_Decal_ParticleRenderingDataBuffer = Shader.PropertyToID("Decal_ParticleRenderingDataBuffer");
        static int Id_Decal_ParticleDataBuffer = Shader.PropertyToID("Decal_ParticleDataBuffer");
        static int Id_Decal_ParticleCountBuffer = Shader.PropertyToID("Decal_ParticleCountBuffer");

        static int Id_Decal_SrcTexture = Shader.PropertyToID("_Decal_SrcTexture");
        static int Id_Decal_SubMeshIndex = Shader.PropertyToID("_Decal_SubMeshIndex");
        static int Id_SSLDProjectionScale = Shader.PropertyToID("_SSLDProjectionScale");

        static int Id_Decal_ProjectionScale = Shader.PropertyToID("_Decal_ProjectionScale");

        Settings settings;
        bool inited;
        float[] decalBlurWeights = new float[4];
        RenderTexture decalTempTexture1;
        RenderTexture decalTempDepthTexture;
        RenderTexture[] decalTargetTextures;
        Vector4 tempDecalBlurOffsetH;
        Vector4 tempDecalBlurOffsetV;
        Vector4 currentDecalBlurOffsetH_1024;
        Vector4 currentDecalBlurOffsetV_1024;
        Vector4 currentDecalBlurOffsetH_2048;
        Vector4 currentDecalBlurOffsetV_2048;

        /// <summary>
        /// Each flag that UpdateBuffers reads gates one stage, and all start true. Turning
        /// onGUI_UpdateData off freezes updateData at its last camera values. Only
        /// onGUI_UpdateChain is serialized.
        /// </summary>
        bool onGUI_InitCollisionBuffer = true;
        bool onGUI_UpdateData = true;
        bool onGUI_InitRootRadiusBuffer = true;
        bool onGUI_ParticleSystemsUpdate = true;
        bool onGUI_ParticleSystemsChain = true;
        bool onGUI_DQSkinnersAddParticle = true;
        bool onGUI_DQSkinnersUpdate = true;
        bool onGUI_DQSkinnersChain = true;
        [SerializeField]
        bool onGUI_UpdateChain = true;
        bool onGUI_UpdateCollisions = true;
        bool onGUI_UpdateContactTargetTexture = true;
        bool onGUI_UpdateDecalTextures = true;

        /// <summary>
        /// Releases the old texture's GPU memory when it was created, then builds a new one with
        /// random write enabled, clamp wrapping and the given filter. Create is called at once, so
        /// the texture is ready for the next command. The caller's reference now points at the new
        /// object.
        /// </summary>
        internal static void RecreateRenderTexture(int width, int height, int depth, RenderTextureFormat format, FilterMode filterMode, ref RenderTexture rt)
        {
            if (rt != null)
            {
                if (rt.IsCreated())
                {
                    rt.Release();
                }
            }
            rt = new RenderTexture(width, height, depth, format);
            rt.enableRandomWrite = true;
            rt.filterMode = filterMode;
            rt.wrapMode = TextureWrapMode.Clamp;
            rt.Create();
        }

        /// <summary>
        /// Call once before any UpdateBuffers. It allocates all shared buffers, publishes them as
        /// shader globals, builds the quad and decal meshes, recreates scratch textures, computes
        /// blur weights and initializes the chain, reserve and field particle components.
        /// orthoRenderers and collisionTargets are cleared here, but dqSkinnerDrops is not.
        /// </summary>
        public void Init(Settings settings)
        {
            this.settings = settings;

            generatedMesh = new Mesh();

            {
                // Example: 1000 particle-system, 500 rope, 2000 skinner and 100 chain drops with 4
                // chains give 1000 + 500 + 2000 + 400 = 3900 slots.
                BufferSizeCount = settings.MaxDropsCount_ParticleSystem + settings.MaxDropsCount_ParticleRope + settings.MaxDropsCount_DQSkinner + (settings.MaxDropsCount_Chain * chainLiquids.ChainCount);
                ParticleWorldPosBuffer = new ComputeBuffer(BufferSizeCount, 12);
                ParticleWorldNormalBuffer = new ComputeBuffer(BufferSizeCount, 12);
                ParticleWorldRadiusBuffer = new ComputeBuffer(BufferSizeCount, 4);
                ParticleRenderingDataBuffer = new ComputeBuffer(BufferSizeCount, ParticleRenderingData.CalcStride());
                // The rigid-body and collision buffers are sized only for the particle-system and
                // rope drops, so they are smaller than the per-drop buffers above.
                ParticleRigidDataBuffer = new ComputeBuffer(settings.MaxDropsCount_ParticleSystem + settings.MaxDropsCount_ParticleRope, ParticleRigidData.CalcStride());
                ParticleCollisionBuffer = new ComputeBuffer(settings.MaxDropsCount_ParticleSystem + settings.MaxDropsCount_ParticleRope, ParticleCollisionData.CalcStride());

                // Single-uint counters: one running count of written drops and one budget that
                // UpdateBuffers reloads before each stage.
                LiquidDropsCountBuffer = new ComputeBuffer(1, 4);
                RemainingCountBuffer = new ComputeBuffer(1, 4);

                // Every source's kernels reach the shared buffers through these globals.
                Shader.SetGlobalBuffer(Id_ParticleWorldPosBuffer, ParticleWorldPosBuffer);
                Shader.SetGlobalBuffer(Id_ParticleWorldNormalBuffer, ParticleWorldNormalBuffer);
                Shader.SetGlobalBuffer(Id_ParticleWorldRadiusBuffer, ParticleWorldRadiusBuffer);
                Shader.SetGlobalBuffer(Id_ParticleCollisionBuffer, ParticleCollisionBuffer);
                Shader.SetGlobalBuffer(Id_LiquidDropsCountBuffer, LiquidDropsCountBuffer);
                Shader.SetGlobalBuffer(Id_ReadOnly_LiquidDropsCountBuffer, LiquidDropsCountBuffer);
                Shader.SetGlobalBuffer(Id_RemainingDropsCountBuffer, RemainingCountBuffer);
                Shader.SetGlobalBuffer(Id_ReadOnly_RemainingDropsCountBuffer, RemainingCountBuffer);

                // Builds the quad mesh with one quad per slot in BufferSizeCount and exposes its
                // GPU buffers through MeshVertexBuffer and MeshIndexBuffer, which OnDestroy
                // disposes.
                RegenerateMeshBuffers(BufferSizeCount, ref generatedMesh, out GraphicsBuffer vertexBuffer, out GraphicsBuffer indexBuffer);
                MeshVertexBuffer = vertexBuffer;
                MeshIndexBuffer = indexBuffer;
            }

            RegenerateDecalBuffers();

            orthoRenderers.Clear();
            collisionTargets.Clear();

            RecreateDecalTempTextures();
            UpdateDecalBlurWeights();
            chainLiquids.Init(settings);
            reserveDrops.Init();
            fieldParticleSystem.CallStartMethod();

            // Set last, so UpdateBuffers stays a no-op until every buffer, mesh and texture above
            // exists.
            inited = true;

        }

        private void RecreateDecalTempTextures()
        {
            Debug.Log($"RecreateDecalTempTextures");

            // Three scratch textures per decal size, one set of 1024² and one of 2048². Both have
            // no depth buffer.
            RecreateRenderTexture(1024, 1024, 0, RenderTextureFormat.ARGB32, FilterMode.Bilinear, ref decalTempTexture1_1024);
            RecreateRenderTexture(1024, 1024, 0, RenderTextureFormat.ARGB32, FilterMode.Bilinear, ref decalTempTexture2_1024);
            RecreateRenderTexture(1024, 1024, 0, RenderTextureFormat.ARGB32, FilterMode.Bilinear, ref decalTempTexture3_1024);

            RecreateRenderTexture(2048, 2048, 0, RenderTextureFormat.ARGB32, FilterMode.Bilinear, ref decalTempTexture1_2048);
            RecreateRenderTexture(2048, 2048, 0, RenderTextureFormat.ARGB32, FilterMode.Bilinear, ref decalTempTexture2_2048);
            RecreateRenderTexture(2048, 2048, 0, RenderTextureFormat.ARGB32, FilterMode.Bilinear, ref decalTempTexture3_2048);

        }

        /// <summary>
        /// Fills the mesh with particleCount identical unit quads at z = 1, each 4 vertices and 6
        /// indices. A quad differs from the others only by its vertex index, so whatever draws it
        /// must place it using that index. For 3900 particles this gives 15600 vertices and 23400
        /// indices. The indices use UInt32 so vertex counts above 65535 still fit.
        /// </summary>
        void RegenerateMeshBuffers(int particleCount, ref Mesh mesh, out GraphicsBuffer vertexBuffer, out GraphicsBuffer indexBuffer)
        {
            Debug.Log($"RegenerateMeshBuffers");

            // Raw targets let the vertex and index data be bound as raw (byte address) buffers in
            // addition to their normal use.
            mesh.vertexBufferTarget |= GraphicsBuffer.Target.Raw;
            mesh.indexBufferTarget |= GraphicsBuffer.Target.Raw;

            var vertexInputLayout = new VertexAttributeDescriptor[]
            {
                new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, 0),
                new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.Float32, 4, 0),
                new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2, 0),
            };
            var vertexCount = particleCount * 4;
            var indexCount = particleCount * 6;

            mesh.SetVertexBufferParams(vertexCount, vertexInputLayout);
            mesh.SetIndexBufferParams(indexCount, IndexFormat.UInt32);

            var indexArray = new int[indexCount];
            for (int i = 0; i < particleCount; i++)
            {
                // Quad i uses vertices 4i..4i+3 in two triangles (0,3,1) and (1,3,2). For i = 2
                // the indices are 8,11,9 and 9,11,10.
                indexArray[i * 6 + 0] = i * 4 + 0; indexArray[i * 6 + 1] = i * 4 + 3; indexArray[i * 6 + 2] = i * 4 + 1;
                indexArray[i * 6 + 3] = i * 4 + 1; indexArray[i * 6 + 4] = i * 4 + 3; indexArray[i * 6 + 5] = i * 4 + 2;
            }
            mesh.SetIndexBufferData(indexArray, 0, 0, indexCount, MeshUpdateFlags.Default);
            mesh.SetSubMesh(0, new SubMeshDescriptor(0, indexCount, MeshTopology.Triangles), MeshUpdateFlags.Default);

            var vertexArray = new VertexData[vertexCount];
            for (int i = 0; i < particleCount; i++)
            {
                vertexArray[i * 4 + 0].position = new Vector3(-0.5f, -0.5f, 1f);
                vertexArray[i * 4 + 1].position = new Vector3(0.5f, -0.5f, 1f);
                vertexArray[i * 4 + 2].position = new Vector3(0.5f, 0.5f, 1f);
                vertexArray[i * 4 + 3].position = new Vector3(-0.5f, 0.5f, 1f);
                vertexArray[i * 4 + 0].uv = new Vector2(0f, 0f);
                vertexArray[i * 4 + 1].uv = new Vector2(1f, 0f);
                vertexArray[i * 4 + 2].uv = new Vector2(1f, 1f);
                vertexArray[i * 4 + 3].uv = new Vector2(0f, 1f);
            }
            mesh.SetVertexBufferData(vertexArray, 0, 0, vertexCount, 0, MeshUpdateFlags.Default);

            // Bounds cover only the shared template square, not where the quads end up.
            mesh.RecalculateBounds();

            // Mesh.GetVertexBuffer and GetIndexBuffer return new GraphicsBuffer handles that must
            // be disposed, which OnDestroy does through MeshVertexBuffer and MeshIndexBuffer.
            vertexBuffer = mesh.GetVertexBuffer(0);
            indexBuffer = mesh.GetIndexBuffer();

            Debug.Log($"RegenerateMeshBuffers vertexCount : {vertexCount}");
        }


        /// <summary>
        /// Builds one quad mesh for each eMaxParticleType slot, sized from maxParticleCountArray at
        /// the same index. c8192 gives 32768 vertices and 49152 indices. These meshes set no Raw
        /// target and no bounds.
        /// </summary>
        private void RegenerateDecalBuffers()
        {
            Debug.Log($"RegenerateDecalBuffers");

            // Position j must match the eMaxParticleType value j: 0 means 512 quads, 1 means 8192.
            var maxParticleCountArray = new int[] { 512, 8192 };

            var vertexInputLayout = new VertexAttributeDescriptor[]
            {
                new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, 0),
                new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2, 0),
            };

            for (int j = 0; j < decalMeshArray.Length; j++)
            {
                var mesh = new Mesh();
                decalMeshArray[j] = mesh;

                var maxParticleCount = maxParticleCountArray[j];
                var vertexCount = maxParticleCount * 4;
                var indexCount = maxParticleCount * 6;

                mesh.SetVertexBufferParams(vertexCount, vertexInputLayout);
                mesh.SetIndexBufferParams(indexCount, IndexFormat.UInt32);

                var indexArray = new int[indexCount];

                for (int i = 0; i < maxParticleCount; i++)
                {
                    indexArray[i * 6 + 0] = i * 4 + 0; indexArray[i * 6 + 1] = i * 4 + 3; indexArray[i * 6 + 2] = i * 4 + 1;
                    indexArray[i * 6 + 3] = i * 4 + 1; indexArray[i * 6 + 4] = i * 4 + 3; indexArray[i * 6 + 5] = i * 4 + 2;
                }

                mesh.SetIndexBufferData(indexArray, 0, 0, indexCount, MeshUpdateFlags.Default);
                mesh.SetSubMesh(0, new SubMeshDescriptor(0, indexCount, MeshTopology.Triangles), MeshUpdateFlags.Default);

                var vertexArray = new DecalMeshVertexData[vertexCount];

                for (int i = 0; i < maxParticleCount; i++)
                {
                    vertexArray[i * 4 + 0].position = new Vector3(-0.5f, -0.5f, 1f);
                    vertexArray[i * 4 + 1].position = new Vector3(0.5f, -0.5f, 1f);
                    vertexArray[i * 4 + 2].position = new Vector3(0.5f, 0.5f, 1f);
                    vertexArray[i * 4 + 3].position = new Vector3(-0.5f, 0.5f, 1f);
                    vertexArray[i * 4 + 0].uv = new Vector2(0f, 0f);
                    vertexArray[i * 4 + 1].uv = new Vector2(1f, 0f);
                    vertexArray[i * 4 + 2].uv = new Vector2(1f, 1f);
                    vertexArray[i * 4 + 3].uv = new Vector2(0f, 1f);
                }

                mesh.SetVertexBufferData(vertexArray, 0, 0, vertexCount, 0, MeshUpdateFlags.Default);
            }
        }

        /// <summary>
        /// Draws submesh 0 of the shared quad mesh with the identity matrix. The caller's material
        /// and pass decide where each quad lands.
        /// </summary>
        public void DrawMesh(ref CommandBuffer cmd, Material material, int shaderPass)
        {
            cmd.DrawMesh(generatedMesh, Matrix4x4.identity, material, 0, shaderPass);
        }

        public int AddParticleSystem(LiquidDrops_ParticleSystem target)
        {
            var id = particleSystems.Count;
            particleSystems.Add(target);
            return id;
        }

        public void RemoveParticleSystem(LiquidDrops_ParticleSystem target)
        {
            particleSystems.Remove(target);
        }

        static Material[] tempSharedMaterials;
        Material tempMaterial;
        OrthoRendererTarget tempOrthoRendererTarget;
        static CollisionTarget tempCollisionTarget;

        /// <summary>
        /// Registers a skinner and returns its index in dqSkinnerDrops. A collision target or a
        /// null is always appended to collisionTargets at the same time, so the two lists stay
        /// aligned. Skinners that share an ortho bounding renderer share one OrthoRendererTarget.
        /// </summary>
        public int AddDQSkinnerDrops(LiquidDrops_DQSkinner dqs, eGeneralTextureSize decalTextureSize, eMaxParticleType maxParticleType)
        {
            var id = dqSkinnerDrops.Count;
            dqSkinnerDrops.Add(dqs);

            if (dqs.DQSkinner.OrthoBoundingRenderer != null)
            {
                // Reuses the group whose OrthoRenderer is the same reference, so a renderer gets
                // at most one OrthoRendererTarget.
                tempOrthoRendererTarget = orthoRenderers.Find(n => n.OrthoRenderer == dqs.DQSkinner.OrthoBoundingRenderer);
                if (tempOrthoRendererTarget == null)
                {
                    tempOrthoRendererTarget = new OrthoRendererTarget()
                    {
                        OrthoRenderer = dqs.DQSkinner.OrthoBoundingRenderer,
                    };
                    orthoRenderers.Add(tempOrthoRendererTarget);
                }

                tempCollisionTarget = new CollisionTarget();
                tempCollisionTarget.OrthoRendererTarget = tempOrthoRendererTarget;
                tempCollisionTarget.targetRenderer = dqs.DQSkinner.TargetRenderer;
                tempCollisionTarget.DecalTextureSize = decalTextureSize;
                tempCollisionTarget.MaxParticleType = maxParticleType;

                tempSharedMaterials = dqs.DQSkinner.SharedMaterials;
                // Every qualifying material gets the skinner's OnePassSubMeshIndex, not its own
                // slot index i. Null materials and materials without the buffers pass are skipped.
                for (int i = 0, count = tempSharedMaterials.Length; i < count; i++)
                {
                    tempMaterial = tempSharedMaterials[i];
                    if (tempMaterial == null) { continue; }

                    int pass = tempMaterial.FindPass(DrawBuffersShaderPass);
                    if (pass < 0) { continue; }

                    var renderingData = new LiquidDrops.CollisionTarget.RenderingData();
                    tempCollisionTarget.AddRenderingData(renderingData);
                    renderingData.SubMeshIndex = dqs.DQSkinner.OnePassSubMeshIndex;
                    renderingData.Material = tempMaterial;
                    renderingData.ShaderPassIndex = pass;
                    pass = tempMaterial.FindPass(DrawTargetDepthShaderPass);
                    if (pass >= 0)
                    {
                        renderingData.TargetDepthShaderPassIndex = pass;
                    }

                    pass = tempMaterial.FindPass(DecalProjectionPass);
                    if (pass >= 0)
                    {
                        renderingData.DecalProjectionShaderPassIndex = pass;
                    }
                }
                tempOrthoRendererTarget.CollisionTargets.Add(tempCollisionTarget);

                collisionTargets.Add(tempCollisionTarget);
            }
            else
            {
                // A null placeholder keeps indices aligned with dqSkinnerDrops for skinners
                // without an ortho renderer.
                collisionTargets.Add(null);
            }

            return id;
        }

        /// <summary>
        /// Removes the first matching entry from both aligned lists at the same index. It also
        /// unlinks the collision target from its group and drops the group when nothing else uses
        /// it. A skinner that isn't registered is ignored.
        /// </summary>
        public void RemoveDQSkinnerDrops(LiquidDrops_DQSkinner dqs)
        {
            int id = dqSkinnerDrops.IndexOf(dqs);
            if(id >= 0)
            {
                dqSkinnerDrops.RemoveAt(id);
                if(collisionTargets[id] != null)
                {
                    collisionTargets[id].OrthoRendererTarget.CollisionTargets.Remove(collisionTargets[id]);
                    if(collisionTargets[id].OrthoRendererTarget.CollisionTargets.Count <= 0)
                    {
                        orthoRenderers.Remove(collisionTargets[id].OrthoRendererTarget);
                    }
                }
                collisionTargets.RemoveAt(id);
            }
        }

        /// <summary>
        /// Records one frame of liquid work. It snapshots the camera, zeroes the drop counter once,
        /// and then loads RemainingCountBuffer with a group budget before each group: the
        /// particle-system maximum, then the skinner maximum, then chain maximum × ChainCount. The
        /// counter is not reset between stages. Reserve drops and skinner particle creation run on
        /// whatever budget the particle systems left. Decals are drawn before the chain update.
        /// </summary>
        public void UpdateBuffers(ref CommandBuffer cmd, ref UnityEngine.Rendering.Universal.RenderingData renderingData)
        {
            if (!inited) { return; }

            var camera = ManagerBase<CameraManager>.Instance.ObjectCamera;

            int screenSpaceGridPixelCount = ManagerBase<RenderingManager>.Instance.ScreenSpaceGridPixelCount;

            if (onGUI_UpdateData)
            {
                updateData.CameraPositionWS = camera.transform.position;
                updateData.CameraToWorldMatrix = camera.cameraToWorldMatrix;

                updateData.CameraRotationMatrix = Matrix4x4.Rotate(camera.transform.rotation);

                updateData.CameraRotationMatrixInverse = updateData.CameraRotationMatrix.inverse;


                // Projection times view, so VPMatrix maps world space straight to clip space.
                updateData.VPMatrix = camera.projectionMatrix * camera.worldToCameraMatrix;


                updateData.ViewMatrix = camera.worldToCameraMatrix;
                updateData.ProjectionMatrix = camera.projectionMatrix; 

                updateData.CalcVPVector();
            }

            // Integer division per grid cell: 1920×1080 with 8-pixel cells gives (240, 135), and
            // 1366 / 8 truncates to 170. A grid pixel count of 0 would throw
            // DivideByZeroException.
            updateData.ScreenSize = new Vector2(Screen.width / screenSpaceGridPixelCount, Screen.height / screenSpaceGridPixelCount);

            // チェインの初期化系
            {
                if (onGUI_InitRootRadiusBuffer)
                {
                    chainLiquids.InitRootRadiusBuffer(ref cmd);
                }

            }

            // Zeroes the running drop count; every later stage this frame appends after what
            // earlier stages wrote.
            cmd.SetBufferData(LiquidDropsCountBuffer, defaultCountArray);
            // Budget for the particle-system stage only. Rope drops have no separate budget load
            // in this method.
            nextCountArray[0] = (uint)settings.MaxDropsCount_ParticleSystem;
            cmd.SetBufferData(RemainingCountBuffer, nextCountArray);

            if (onGUI_ParticleSystemsUpdate)
            {
                foreach (var target in particleSystems)
                {
                    if (target.GameObjectRef.activeInHierarchy == false) { continue; }
                    target.CheckAndUpdateBuffers(ref cmd, updateData);
                }
            }

            if (onGUI_ParticleSystemsChain)
            {
                foreach (var target in particleSystems)
                {
                    if (target.GameObjectRef.activeInHierarchy == false) { continue; }
                    target.UpdateBuffers_Chain(ref cmd, chainLiquids, updateData);
                }
            }

            // Receives the aligned collisionTargets list, nulls included, after the particle
            // systems have used their budget.
            reserveDrops.UpdateReserveBuffers(ref cmd, collisionTargets);

            // Pushed every frame, so inspector changes to the offset apply immediately.
            Shader.SetGlobalFloat(Id_LD_ContactDepthOffset, debugContactDepthOffset);

            // DualQuaternionSkinnerによるパーティクル生成
            {
                int targetId = 1;  // 0は使わないので1始まり
                if (onGUI_DQSkinnersAddParticle)
                {
                    foreach (var dqs in dqSkinnerDrops)
                    {
                        if (dqs.DQSkinner.TargetRenderer.enabled && dqs.GameObjectRef.activeInHierarchy)
                        {
                            dqs.CheckAndAddParticle(ref cmd, chainLiquids, targetId, reserveDrops);
                        }
                        // Increments for skipped skinners too, so targetId always equals the list
                        // index plus one and lines up with collisionTargets.
                        targetId++;
                    }
                }
            }

            // DualQuaternionSkinnerのパーティクルの更新
            nextCountArray[0] = (uint)settings.MaxDropsCount_DQSkinner;
            // Reloading the budget here gives skinner updates a fresh allowance no matter how much
            // earlier stages used.
            cmd.SetBufferData(RemainingCountBuffer, nextCountArray);
            if (onGUI_DQSkinnersUpdate)
            {
                foreach (var dqs in dqSkinnerDrops)
                {
                    if (dqs.DQSkinner.TargetRenderer.enabled && dqs.GameObjectRef.activeInHierarchy)
                    {
                        dqs.UpdateBuffers(ref cmd, updateData, settings);
                    }
                }
            }


            // DualQuaternionSkinnerチェインの更新
            if (onGUI_DQSkinnersChain)
            {
                foreach (var dqs in dqSkinnerDrops)
                {
                    if (dqs.DQSkinner.TargetRenderer.enabled && dqs.GameObjectRef.activeInHierarchy)
                    {
                        dqs.UpdateBuffers_Chain(ref cmd, chainLiquids, updateData);
                    }
                }
            }

            // Decal

            if (onGUI_UpdateDecalTextures)
            {
                UpdateDecalTextures(ref cmd, ref renderingData);
            }

            // チェインの更新
            {
                if (onGUI_UpdateChain)
                {
                    // The chain budget scales with the number of chains, matching the share Init
                    // reserved in BufferSizeCount.
                    nextCountArray[0] = (uint)(settings.MaxDropsCount_Chain * chainLiquids.ChainCount);
                    cmd.SetBufferData(RemainingCountBuffer, nextCountArray);
                    chainLiquids.UpdateBuffers(ref cmd, updateData, settings);
                }
            }
        }

        /// <summary>
        /// For each enabled skinner, every material with the SSLD flag gets its decal pass. The
        /// skinner's particles are drawn as decal quads into two cleared scratch targets, then each
        /// scratch result is composited into the material's _SSLDTex or _SSLDColorTex. This writes
        /// into textures owned by the materials, so the results persist across frames.
        /// </summary>
        void UpdateDecalTextures(ref CommandBuffer cmd, ref UnityEngine.Rendering.Universal.RenderingData renderingData)
        {
            // SSLD、SSLDColorテクスチャの生成
            {
                foreach (var dqs in dqSkinnerDrops)
                {
                    if (dqs.DQSkinner.TargetRenderer.enabled == false) { continue; }

                    if (dqs.GameObjectRef == null) { continue; }

                    // Only p1024 and p2048 choose a texture set. For any other size, the fields
                    // keep whatever set was chosen before.
                    switch (dqs.DecalTextureSize)
                    {
                        case eGeneralTextureSize.p1024:
                            {
                                decalTempTexture1 = decalTempTexture1_1024;
                                decalTempTextureArray[0] = decalTempTexture2_1024;
                                decalTempTextureArray[1] = decalTempTexture3_1024;
                                decalTempDepthTexture = decalTempTexture2_1024;
                            }
                            break;
                        case eGeneralTextureSize.p2048:
                            {
                                decalTempTexture1 = decalTempTexture1_2048;
                                decalTempTextureArray[0] = decalTempTexture2_2048;
                                decalTempTextureArray[1] = decalTempTexture3_2048;
                                decalTempDepthTexture = decalTempTexture2_2048;
                            }
                            break;
                    }

                    //============================
                    // DecalTextureの生成
                    //============================
                    {
                            int subMeshIndex = 0;
                            foreach (var sm in dqs.DQSkinner.SharedMaterials)
                            {

                                // Only materials whose _N_F_SSLD flag is above 0.5 get decals.
                                // subMeshIndex still advances for every slot, empty ones too, so
                                // it stays equal to the material's position in SharedMaterials.
                                if (sm != null && sm.GetFloat(Id__N_F_SSLD) > 0.5f)
                                {
                                    //===========================
                                    // DecalTempTextureに対して
                                    // ParticleRadiusを適用
                                    //===========================
                                    cmd.SetGlobalBuffer(Id_Decal_ParticleRadiusBuffer, dqs.ParticleRadiusBuffer);
                                    cmd.SetGlobalBuffer(Id_Decal_ParticleRenderingDataBuffer, dqs.ParticleRenderingDataBuffer);
                                    cmd.SetGlobalBuffer(Id_Decal_ParticleDataBuffer, dqs.ParticleDataBuffer);
                                    cmd.SetGlobalBuffer(Id_Decal_ParticleCountBuffer, dqs.ParticleCountBuffer);

                                    // Identity view and projection keep the scene camera's
                                    // matrices out of the decal draw, so decal quad positions are
                                    // not transformed by the camera.
                                    cmd.SetViewProjectionMatrices(Matrix4x4.identity, Matrix4x4.identity);

                                    cmd.SetGlobalInt(Id_Decal_SubMeshIndex, subMeshIndex);
                                    // DecalTempTextureSetup
                                    {
                                        targetTextureArray[0] = sm.GetTexture(Id_SSLDTex);
                                        targetTextureArray[1] = sm.GetTexture(Id_SSLDColorTex);

                                        // Multiple-render-target setup: the decal draw writes to
                                        // both scratch textures in one pass.
                                        cmd.SetRenderTarget(decalTempTextureArray, decalTempDepthTexture.depthBuffer);

                                        // Clears depth and color so quads from the previous
                                        // material or skinner do not leak into this one.
                                        cmd.ClearRenderTarget(true, true, Color.clear);
                                    }

                                    var decalProjectionScale = sm.GetFloat(Id_SSLDProjectionScale);
                                    cmd.SetGlobalFloat(Id_Decal_ProjectionScale, decalProjectionScale);
                                    // The mesh size follows the skinner's MaxParticleType, drawn
                                    // with pass 0 of decalMaterial.
                                    cmd.DrawMesh(decalMeshArray[(int)dqs.MaxParticleType], Matrix4x4.identity, decalMaterial, 0, 0);
                                    //==============================

                                    cmd.Blit(targetTextureArray[0], decalTempTexture1);
                                    cmd.SetGlobalTexture(Id_Decal_SrcTexture, decalTempTexture1);
                                    cmd.Blit(decalTempTextureArray[0], targetTextureArray[0], decalMaterial, 2);

                                    // Same copy-then-composite sequence for the color texture,
                                    // reusing decalTempTexture1 after the first composite has been
                                    // recorded.
                                    cmd.Blit(targetTextureArray[1], decalTempTexture1);
                                    cmd.SetGlobalTexture(Id_Decal_SrcTexture, decalTempTexture1);
                                    cmd.Blit(decalTempTextureArray[1], targetTextureArray[1], decalMaterial, 2);

                                }

                                subMeshIndex++;
                            }

                    }
                }
            }
        }

        /// <summary>
        /// Builds 4 Gaussian weights sampled at odd offsets 1, 3, 5 and 7 with variance decalBlur²
        /// × 0.001. The first weight counts once and the rest twice, so w0 + 2(w1 + w2 + w3) = 1.
        /// With decalBlur = 100 the variance is 10, and the weights come to about 0.320, 0.215,
        /// 0.096 and 0.029.
        /// </summary>
        void UpdateDecalBlurWeights()
        {
            float total = 0.0f;
            float strength = decalBlur * decalBlur * 0.001f;
            for (int i = 0; i < decalBlurWeights.Length; i++)
            {
                float pos = 1.0f + i * 2.0f;
                float weight = Mathf.Exp(-0.5f * (pos * pos) / strength);
                decalBlurWeights[i] = weight;

                if (i > 0)
                {
                    weight *= 2.0f;
                }

                total += weight;
            }

            for (int i = 0; i < decalBlurWeights.Length; i++)
            {
                decalBlurWeights[i] /= total;
            }

            // Offsets are in UV units, so a decalBlurOffset of 1 is one texel at either
            // resolution: 1/1024 or 1/2048.
            currentDecalBlurOffsetH_1024 = new Vector4(decalBlurOffset / 1024.0f, 0, 0, 0);
            currentDecalBlurOffsetV_1024 = new Vector4(0, decalBlurOffset / 1024.0f, 0, 0);
            currentDecalBlurOffsetH_2048 = new Vector4(decalBlurOffset / 2048.0f, 0, 0, 0);
            currentDecalBlurOffsetV_2048 = new Vector4(0, decalBlurOffset / 2048.0f, 0, 0);

            // Set on the shared decalMaterial, so every decal draw using that material sees the
            // same weights.
            decalMaterial.SetFloatArray("_LDD_Weights", decalBlurWeights);
        }

        /// <summary>
        /// Asks each registered skinner to reset its own particle count. Shared buffers and
        /// collision targets are untouched.
        /// </summary>
        public void ClearDQSkinnerDrops()
        {
            foreach (var dqs in dqSkinnerDrops)
            {
                dqs.ClearParticleCount();
            }
        }

        /// <summary>
        /// Frees everything Init created. Buffers and textures use null-conditional calls, so those
        /// steps are skipped when Init never ran. RenderTexture.Release frees GPU memory but leaves
        /// the objects. The chain and reserve components' resources are released here too.
        /// </summary>
        void OnDestroy()
        {
            MeshVertexBuffer?.Dispose();
            MeshIndexBuffer?.Dispose();

            ParticleWorldPosBuffer?.Dispose();
            ParticleWorldNormalBuffer?.Dispose();
            ParticleWorldRadiusBuffer?.Dispose();
            ParticleRenderingDataBuffer?.Dispose();
            ParticleRigidDataBuffer?.Dispose();

            ParticleCollisionBuffer?.Dispose();

            LiquidDropsCountBuffer?.Dispose();
            RemainingCountBuffer?.Dispose();

            dummyRT?.Release();

            decalTempTexture1_1024?.Release();
            decalTempTexture2_1024?.Release();
            decalTempTexture3_1024?.Release();
            decalTempTexture1_2048?.Release();
            decalTempTexture2_2048?.Release();
            decalTempTexture3_2048?.Release();

            chainLiquids?.Release();
            reserveDrops?.ReserveBuffer?.Dispose();

            Destroy(generatedMesh);
            foreach (var decalMesh in decalMeshArray)
            {
                Destroy(decalMesh);
            }

            MeshVertexBuffer?.Dispose();
            MeshIndexBuffer?.Dispose();

        }
    }
}
