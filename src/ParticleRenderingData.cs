using System.Runtime.InteropServices;
using UnityEngine;

namespace Main.Rendering.LiquidDrops
{
    /// <summary>
    /// What a drop is drawn with.
    /// </summary>
    public struct ParticleRenderingData
    {
        public Color Color;

        public static int CalcStride()
        {
            return Marshal.SizeOf(typeof(ParticleRenderingData));
        }
    }
}
