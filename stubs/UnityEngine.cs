// Stand-in for Unity's engine (UnityEngine), not the engine itself: scene objects, assets and GPU
// resources with only the members that this project and its example host call. Nothing here runs
// on a GPU: buffers keep their data in memory, shaders are their names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class SerializeField : Attribute { }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    public class RangeAttribute : Attribute
    {
        public RangeAttribute(float min, float max) { }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
    }

    /// <summary>Set by the host, as the window would be.</summary>
    public static class Screen
    {
        /// <summary>
        /// Unity's Screen.width and height are read-only properties. Here they are plain writable
        /// fields.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    /// <summary>
    /// Unlike Unity's, this GameObject does not derive from Object, so Object.Destroy cannot take
    /// one.
    /// </summary>
    public class GameObject
    {
        readonly List<Component> components = new List<Component>();

        public string name;
        public bool activeSelf { get; private set; } = true;
        /// <summary>
        /// There are no parents here, so this is just activeSelf. Unity also requires every parent
        /// to be active.
        /// </summary>
        public bool activeInHierarchy { get { return activeSelf; } }
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            // Unity calls Awake and OnEnable on a script when it is added. Here the component is
            // only attached, and no message is sent.
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

        public T[] GetComponents<T>() { return components.OfType<T>().ToArray(); }

        /// <summary>
        /// Only the flag changes. Unity would also send OnEnable or OnDisable to the object's
        /// scripts.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }
    }

    /// <summary>The base of the engine's objects. Destroy frees what an object holds.</summary>
    public class Object
    {
        /// <summary>
        /// The object is freed at once. Unity defers destruction until after the current Update
        /// loop.
        /// </summary>
        public static void Destroy(Object obj) { obj?.Free(); }

        /// <summary>Stand-in only: what Destroy frees.</summary>
        internal virtual void Free() { }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
    }

    public class MonoBehaviour : Component { }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
    }

    public class Camera : Component
    {
        public float fieldOfView = 60f;
        public float aspect = 16f / 9f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;

        /// <summary>World to view space; the view looks down -Z, so Z is flipped.</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                var cameraToWorld = Matrix4x4.Rotate(transform.rotation);
                cameraToWorld.m03 = transform.position.x;
                cameraToWorld.m13 = transform.position.y;
                cameraToWorld.m23 = transform.position.z;
                var m = cameraToWorld.inverse;
                m.m20 = -m.m20; m.m21 = -m.m21; m.m22 = -m.m22; m.m23 = -m.m23;
                return m;
            }
        }

        public Matrix4x4 cameraToWorldMatrix { get { return worldToCameraMatrix.inverse; } }

        /// <summary>Perspective from the vertical field of view; depth maps to -1..1.</summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                var f = 1f / MathF.Tan(fieldOfView * MathF.PI / 360f);
                return new Matrix4x4
                {
                    m00 = f / aspect,
                    m11 = f,
                    m22 = -(farClipPlane + nearClipPlane) / (farClipPlane - nearClipPlane),
                    m23 = -2f * farClipPlane * nearClipPlane / (farClipPlane - nearClipPlane),
                    m32 = -1f,
                };
            }
        }
    }

    public static class Shader
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> names = new List<string>();
        static readonly Dictionary<int, object> globals = new Dictionary<int, object>();

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out var id))
            {
                // Ids count up from 0 in order of first request, which is what lets NameOf index
                // names by id. Unity's ids are not such indices.
                id = names.Count;
                ids.Add(name, id);
                names.Add(name);
            }
            return id;
        }

        /// <summary>The stand-in's own: the name behind an id, for printing.</summary>
        public static string NameOf(int nameID) { return names[nameID]; }

        /// <summary>The stand-in's own: what a SetGlobal call left under a name.</summary>
        public static object GetGlobal(string name) { return globals.GetValueOrDefault(PropertyToID(name)); }

        public static void SetGlobalFloat(int nameID, float value) { globals[nameID] = value; }

        public static void SetGlobalBuffer(int nameID, ComputeBuffer value) { globals[nameID] = value; }
    }

    /// <summary>A material of a shader that has the given passes, in order.</summary>
    public class Material
    {
        readonly string[] passNames;
        readonly Dictionary<int, object> properties = new Dictionary<int, object>();

        public string name;

        public Material(string name, params string[] passNames)
        {
            this.name = name;
            this.passNames = passNames;
        }

        public int FindPass(string passName) { return Array.IndexOf(passNames, passName); }

        public void SetFloat(string name, float value) { properties[Shader.PropertyToID(name)] = value; }

        public float GetFloat(int nameID) { return properties.TryGetValue(nameID, out var value) ? (float)value : 0f; }

        public void SetTexture(string name, Texture value) { properties[Shader.PropertyToID(name)] = value; }

        public Texture GetTexture(int nameID) { return properties.GetValueOrDefault(nameID) as Texture; }

        public void SetFloatArray(string name, float[] values) { properties[Shader.PropertyToID(name)] = values.Clone(); }

        public float[] GetFloatArray(string name) { return properties.GetValueOrDefault(Shader.PropertyToID(name)) as float[]; }

        public override string ToString() { return name; }
    }

    /// <summary>A compute shader asset: its kernels' names, in order.</summary>
    public class ComputeShader
    {
        readonly string[] kernelNames;

        public string name;

        public ComputeShader(string name, params string[] kernelNames)
        {
            this.name = name;
            this.kernelNames = kernelNames;
        }

        public int FindKernel(string name)
        {
            var index = Array.IndexOf(kernelNames, name);
            if (index < 0) { throw new ArgumentException($"Kernel {name} not found in {this.name}"); }
            return index;
        }

        /// <summary>The stand-in's own: the kernel behind an index, for printing.</summary>
        public string KernelName(int kernelIndex) { return kernelNames[kernelIndex]; }

        public override string ToString() { return name; }
    }

    /// <summary>The stand-in's own base of ComputeBuffer and GraphicsBuffer: count x stride bytes in memory.</summary>
    public abstract class GpuBuffer : IDisposable
    {
        byte[] data;

        public int count { get; }
        public int stride { get; }

        protected GpuBuffer(int count, int stride)
        {
            this.count = count;
            this.stride = stride;
            data = new byte[count * stride];
        }

        public void SetData<T>(T[] values) where T : struct { SetData(values, 0, 0, values.Length); }

        public void SetData<T>(T[] values, int managedBufferStartIndex, int bufferStartIndex, int count) where T : struct
        {
            MemoryMarshal.AsBytes(values.AsSpan(managedBufferStartIndex, count)).CopyTo(data.AsSpan(bufferStartIndex * Unsafe.SizeOf<T>()));
        }

        public void GetData<T>(T[] values) where T : struct { MemoryMarshal.Cast<byte, T>(data).Slice(0, values.Length).CopyTo(values); }

        public bool IsValid() { return data != null; }

        public void Dispose() { data = null; }

        public override string ToString() { return $"{GetType().Name}({count} x {stride})"; }
    }

    public class ComputeBuffer : GpuBuffer
    {
        public ComputeBuffer(int count, int stride) : base(count, stride) { }
    }

    public class GraphicsBuffer : GpuBuffer
    {
        [Flags]
        public enum Target { Vertex = 1, Index = 2, Raw = 4 }

        public Target target { get; }

        public GraphicsBuffer(Target target, int count, int stride) : base(count, stride) { this.target = target; }
    }

    public class Texture
    {
        public string name;
        public int width;
        public int height;

        public override string ToString() { return $"{name ?? GetType().Name}({width}x{height})"; }
    }

    public enum RenderTextureFormat { ARGB32 }

    public enum FilterMode { Bilinear }

    public enum TextureWrapMode { Clamp }

    public struct RenderBuffer
    {
        internal RenderTexture owner;

        public override string ToString() { return $"depth of {owner}"; }
    }

    public class RenderTexture : Texture
    {
        bool created;

        public int depth;
        public RenderTextureFormat format;
        public bool enableRandomWrite;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public RenderBuffer depthBuffer { get { return new RenderBuffer { owner = this }; } }

        public bool Create() { return created = true; }

        public bool IsCreated() { return created; }

        public void Release() { created = false; }
    }

    public enum MeshTopology { Triangles }

    /// <summary>Keeps its vertices and indices in the GraphicsBuffers that GetVertexBuffer and GetIndexBuffer return.</summary>
    public class Mesh : Object
    {
        GraphicsBuffer vertexBuffer;
        GraphicsBuffer indexBuffer;

        internal override void Free()
        {
            vertexBuffer?.Dispose();
            indexBuffer?.Dispose();
        }

        public GraphicsBuffer.Target vertexBufferTarget = GraphicsBuffer.Target.Vertex;
        public GraphicsBuffer.Target indexBufferTarget = GraphicsBuffer.Target.Index;

        /// <summary>
        /// All attributes go into one buffer, whatever their stream. Unity makes one vertex buffer
        /// per stream.
        /// </summary>
        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes)
        {
            // Every attribute format here is Float32: four bytes a dimension.
            vertexBuffer = new GraphicsBuffer(vertexBufferTarget, vertexCount, attributes.Sum(a => a.dimension * 4));
        }

        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            indexBuffer = new GraphicsBuffer(indexBufferTarget, indexCount, 4);
        }

        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream, MeshUpdateFlags flags) where T : struct
        {
            vertexBuffer.SetData(data, dataStart, meshBufferStart, count);
        }

        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags) where T : struct
        {
            indexBuffer.SetData(data, dataStart, meshBufferStart, count);
        }

        // Sub-meshes and bounds serve drawing and culling, which the stand-in does not do.
        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags) { }

        public void RecalculateBounds() { }

        /// <summary>
        /// The same buffer comes back for any index and on every call. Unity returns a new
        /// GraphicsBuffer that the caller must dispose.
        /// </summary>
        public GraphicsBuffer GetVertexBuffer(int index) { return vertexBuffer; }

        public GraphicsBuffer GetIndexBuffer() { return indexBuffer; }

        public override string ToString() { return $"Mesh({vertexBuffer?.count} vertices, {indexBuffer?.count} indices)"; }
    }
}
