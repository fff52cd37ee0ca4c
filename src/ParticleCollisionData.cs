using System.Runtime.InteropServices;

namespace Main.Rendering.LiquidDrops
{
    /// <summary>
    /// What a free drop hit: the target id and the triangle id that the collision textures name.
    /// A target id of 0 is no target.
    /// </summary>
    public struct ParticleCollisionData
    {
        public int TargetId;
        public int TriangleId;

        public static int CalcStride()
        {
            return Marshal.SizeOf(typeof(ParticleCollisionData));
        }
    }
}
