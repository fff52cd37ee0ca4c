using System;
using UnityEngine;
using Main.Rendering.LiquidDrops;

namespace LiquidDropsExample
{
    public static class Program
    {
        public static void Main()
        {
            var scene = Scene.Load();
            Console.WriteLine($"Init: BufferSizeCount {scene.LiquidDrops.BufferSizeCount}, drop mesh {scene.LiquidDrops.MeshVertexBuffer.count} vertices, {scene.LiquidDrops.MeshIndexBuffer.count} indices");

            LiquidDrops.IAddLiquidDrop fountain = scene.Fountain;
            fountain.AddLiquidDrop(100);
            fountain.AddLiquidDrop(new Color32(255, 64, 64, 255), 30, 2.5f);

            for (int frame = 1; frame <= 2; frame++)
            {
                foreach (var cmd in scene.RunFrame().Executed)
                {
                    Console.WriteLine($"Frame {frame}: {cmd.name}, {cmd.Commands.Count} commands");
                    foreach (var command in cmd.Commands)
                    {
                        Console.WriteLine("  " + command);
                    }
                }
            }

            scene.Destroy(scene.Prop.gameObject);
            Console.WriteLine("Destroyed Prop");
            scene.LiquidDrops.ClearDQSkinnerDrops();
            var count = new uint[1];
            scene.Body.ParticleCountBuffer.GetData(count);
            Console.WriteLine($"ClearDQSkinnerDrops: Body's drop count {count[0]}");
            scene.Send("OnDestroy");
            Console.WriteLine($"OnDestroy: shared buffers valid {scene.LiquidDrops.ParticleWorldPosBuffer.IsValid()}");
        }
    }
}
