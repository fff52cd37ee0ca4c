using System;
using UnityEngine;
using Main.Rendering.LiquidDrops;

namespace Main.Manager
{
    public class RenderingManager_LiquidDrops : ManagerBase<RenderingManager_LiquidDrops>
    {
        [Serializable]
        public class Settings
        {
            public int MaxDropsCount_ParticleSystem = 1000;
            public int MaxDropsCount_ParticleRope = 500;
            public int MaxDropsCount_DQSkinner = 2000;
            public int MaxDropsCount_Chain = 200;
        }

        [SerializeField]
        private Settings settings = new Settings();
        [SerializeField]
        private LiquidDrops liquidDrops;
        public LiquidDrops LiquidDrops { get { return liquidDrops; } }

        /// <summary>
        /// Init clears the collision targets, so it runs here, before the skinners register in
        /// their Start.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            liquidDrops.Init(settings);
        }
    }
}
