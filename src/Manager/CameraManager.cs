using UnityEngine;

namespace Main.Manager
{
    public class CameraManager : ManagerBase<CameraManager>
    {
        [SerializeField]
        private Camera objectCamera;
        public Camera ObjectCamera { get { return objectCamera; } }
    }
}
