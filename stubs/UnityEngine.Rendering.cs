// Stand-in for Unity's engine (UnityEngine.Rendering), not the engine itself: only the members that
// this project and its example host call. A CommandBuffer runs nothing: it records each call in
// order with its arguments, and a ScriptableRenderContext keeps the buffers it executes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum VertexAttribute { Position, Color, TexCoord0 }

    public enum VertexAttributeFormat { Float32 }

    public enum IndexFormat { UInt32 }

    public enum MeshUpdateFlags { Default }

    public struct VertexAttributeDescriptor
    {
        public VertexAttribute attribute;
        public VertexAttributeFormat format;
        public int dimension;
        public int stream;

        public VertexAttributeDescriptor(VertexAttribute attribute, VertexAttributeFormat format, int dimension, int stream)
        {
            this.attribute = attribute;
            this.format = format;
            this.dimension = dimension;
            this.stream = stream;
        }
    }

    public struct SubMeshDescriptor
    {
        public int indexStart;
        public int indexCount;
        public MeshTopology topology;

        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            this.topology = topology;
        }
    }

    public struct RenderTargetIdentifier
    {
        public Texture texture;

        public static implicit operator RenderTargetIdentifier(Texture texture) { return new RenderTargetIdentifier { texture = texture }; }

        public override string ToString() { return texture?.ToString() ?? "null"; }
    }

    public class CommandBuffer
    {
        /// <summary>One recorded call: ids stand as their names, kernels as theirs, arrays as copies.</summary>
        public class Command
        {
            public readonly string Name;
            public readonly object[] Args;

            public Command(string name, object[] args)
            {
                Name = name;
                Args = args;
            }

            public override string ToString() { return $"{Name}({string.Join(", ", Args.Select(Text))})"; }

            static string Text(object arg)
            {
                return arg is Array array ? $"[{string.Join(", ", array.Cast<object>().Select(Text))}]" : arg?.ToString() ?? "null";
            }
        }

        public string name;
        public readonly List<Command> Commands = new List<Command>();

        void Record(string method, params object[] args)
        {
            Commands.Add(new Command(method, args.Select(a => a is Array array ? array.Clone() : a).ToArray()));
        }

        public void Clear() { Commands.Clear(); }

        public void SetBufferData(ComputeBuffer buffer, Array data) { Record(nameof(SetBufferData), buffer, data); }

        public void SetGlobalBuffer(int nameID, ComputeBuffer value) { Record(nameof(SetGlobalBuffer), Shader.NameOf(nameID), value); }

        public void SetGlobalInt(int nameID, int value) { Record(nameof(SetGlobalInt), Shader.NameOf(nameID), value); }

        public void SetGlobalFloat(int nameID, float value) { Record(nameof(SetGlobalFloat), Shader.NameOf(nameID), value); }

        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value) { Record(nameof(SetGlobalTexture), Shader.NameOf(nameID), value); }

        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { Record(nameof(SetViewProjectionMatrices), view, proj); }

        public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderBuffer depth) { Record(nameof(SetRenderTarget), colors, depth); }

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            Record(nameof(ClearRenderTarget), clearDepth, clearColor, backgroundColor);
        }

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass)
        {
            Record(nameof(DrawMesh), mesh, matrix, material, submeshIndex, shaderPass);
        }

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { Record(nameof(Blit), source, dest); }

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass)
        {
            Record(nameof(Blit), source, dest, mat, pass);
        }

        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, int nameID, ComputeBuffer buffer)
        {
            Record(nameof(SetComputeBufferParam), computeShader, computeShader.KernelName(kernelIndex), Shader.NameOf(nameID), buffer);
        }

        public void SetComputeIntParam(ComputeShader computeShader, int nameID, int val)
        {
            Record(nameof(SetComputeIntParam), computeShader, Shader.NameOf(nameID), val);
        }

        public void SetComputeFloatParam(ComputeShader computeShader, int nameID, float val)
        {
            Record(nameof(SetComputeFloatParam), computeShader, Shader.NameOf(nameID), val);
        }

        public void SetComputeVectorParam(ComputeShader computeShader, int nameID, Vector4 val)
        {
            Record(nameof(SetComputeVectorParam), computeShader, Shader.NameOf(nameID), val);
        }

        public void SetComputeMatrixParam(ComputeShader computeShader, int nameID, Matrix4x4 val)
        {
            Record(nameof(SetComputeMatrixParam), computeShader, Shader.NameOf(nameID), val);
        }

        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
            Record(nameof(DispatchCompute), computeShader, computeShader.KernelName(kernelIndex), threadGroupsX, threadGroupsY, threadGroupsZ);
        }
    }

    public static class CommandBufferPool
    {
        static readonly Stack<CommandBuffer> pool = new Stack<CommandBuffer>();

        public static CommandBuffer Get(string name)
        {
            var cmd = pool.Count > 0 ? pool.Pop() : new CommandBuffer();
            cmd.name = name;
            return cmd;
        }

        public static void Release(CommandBuffer buffer)
        {
            buffer.Clear();
            pool.Push(buffer);
        }
    }

    /// <summary>
    /// A class here, where Unity's ScriptableRenderContext is a struct. Every reference to one
    /// context shares a single Executed list.
    /// </summary>
    public class ScriptableRenderContext
    {
        /// <summary>The stand-in's own: a copy of each buffer executed, in order, for the host to print.</summary>
        public readonly List<CommandBuffer> Executed = new List<CommandBuffer>();

        /// <summary>
        /// Unity's ExecuteCommandBuffer only schedules the buffer, which runs on Submit. Here there
        /// is no Submit, and the copy is just stored.
        /// </summary>
        public void ExecuteCommandBuffer(CommandBuffer commandBuffer)
        {
            var copy = new CommandBuffer { name = commandBuffer.name };
            copy.Commands.AddRange(commandBuffer.Commands);
            Executed.Add(copy);
        }
    }
}
