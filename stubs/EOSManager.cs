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

        public ProductUserId GetProductUserId() { return _platform.LocalUserId; }

        private void Update() { _platform.Tick(); }
    }
}
