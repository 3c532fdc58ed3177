// Stand-in for PlayEveryWare's EOS plugin for Unity: the EOSManager component that owns the SDK
// platform, gives out its local user and ticks it every frame so callbacks arrive.
using Epic.OnlineServices;
using Epic.OnlineServices.Platform;
using UnityEngine;

namespace PlayEveryWare.EpicOnlineServices
{
    public class EOSManager : MonoBehaviour
    {
        public static EOSManager Instance { get; private set; }

        private PlatformInterface _platform;

        private void Awake()
        {
            Instance = this;
            _platform = PlatformInterface.Create();
        }

        public PlatformInterface GetEOSPlatformInterface() { return _platform; }

        public ProductUserId GetProductUserId() { return _platform != null ? _platform.LocalUserId : null; }

        private void Update()
        {
            if (_platform != null) _platform.Tick();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
