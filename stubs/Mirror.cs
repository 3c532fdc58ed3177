// Stand-in for the Mirror networking library: the server/client active flags and the network
// manager. No transport: StartClient does what the game shows when a server asks for a password.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Mirror
{
    public static class NetworkServer
    {
        public static bool active { get; set; }
    }

    public static class NetworkClient
    {
        public static bool active { get; set; }
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton { get; private set; }

        /// <summary>The server to connect to (the game puts a join code here).</summary>
        public string networkAddress = "localhost";

        private void Awake() { singleton = this; }

        /// <summary>Starts the client. The stand-in server always asks for a password, so the
        /// game's password page opens.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void StartClient()
        {
            NetworkClient.active = true;
            PasswordMenu page = FindObjectOfType<PasswordMenu>(true);
            if (page != null) page.gameObject.SetActive(true);
        }
    }
}
