using System.Runtime.InteropServices;
using UnityEngine;

namespace Main.Rendering.LiquidDrops
{
    /// <summary>
    /// How a free drop moves; particle systems and ropes only.
    /// </summary>
    public struct ParticleRigidData
    {
        public Vector3 Velocity;

        public static int CalcStride()
        {
            return Marshal.SizeOf(typeof(ParticleRigidData));
        }
    }
}
