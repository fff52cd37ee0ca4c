using UnityEngine;

namespace Main.Manager
{
    public class RenderingManager : ManagerBase<RenderingManager>
    {
        [SerializeField]
        private int screenSpaceGridPixelCount = 16;
        public int ScreenSpaceGridPixelCount { get { return screenSpaceGridPixelCount; } }
    }
}
