// Stand-in for the Epic Online Services C# SDK: result codes, product user ids, the platform
// (one local user per platform, callbacks queued until Tick as in the SDK) and one type for each
// of the Auth/Connect/P2P namespaces the plugin's using lines name. The lobby service is in EosLobby.cs.
using System;
using System.Collections.Generic;

namespace Epic.OnlineServices
{
    public enum Result { Success, InvalidParameters, NotFound, LobbyNotOwner }

    public enum ComparisonOp { Equal }

    /// <summary>A user of the game's product: a new id per platform.</summary>
    public sealed class ProductUserId
    {
        private readonly string _id = Guid.NewGuid().ToString("N");

        internal ProductUserId() { }

        public override string ToString() { return _id; }
    }
}

namespace Epic.OnlineServices.Platform
{
    using Epic.OnlineServices.Lobby;

    /// <summary>
    /// One SDK platform, logged in as a new local user. Asynchronous calls queue their completion,
    /// and the completion runs (with its callback) on a later Tick().
    /// </summary>
    public sealed class PlatformInterface
    {
        private readonly Queue<Action> _pending = new Queue<Action>();
        private readonly LobbyInterface _lobby;
        private bool _released;

        private PlatformInterface() { _lobby = new LobbyInterface(this); }

        /// <summary>Creates a platform with a new local user.</summary>
        public static PlatformInterface Create() { return new PlatformInterface(); }

        /// <summary>The user this platform is logged in as.</summary>
        public ProductUserId LocalUserId { get; } = new ProductUserId();

        public LobbyInterface GetLobbyInterface() { return _released ? null : _lobby; }

        /// <summary>Runs the completions queued before this call; ones they queue wait for the next Tick.</summary>
        public void Tick()
        {
            for (int n = _pending.Count; n > 0 && !_released; n--)
            {
                try { _pending.Dequeue()(); }
                catch (Exception e) { Console.Out.WriteLine("[EOS] callback threw: " + e); }
            }
        }

        /// <summary>Shuts the platform down: pending completions are dropped and the lobbies this
        /// user owns are removed from the service.</summary>
        public void Release()
        {
            _released = true;
            _pending.Clear();
            LobbyStore.DeleteOwnedBy(LocalUserId.ToString());
        }

        internal void Enqueue(Action work) { if (!_released) _pending.Enqueue(work); }
    }
}

namespace Epic.OnlineServices.Auth
{
    /// <summary>Epic account login; the stand-in platform logs in through Connect only.</summary>
    public sealed class AuthInterface { }
}

namespace Epic.OnlineServices.Connect
{
    /// <summary>Product user login: the platform's one local user.</summary>
    public sealed class ConnectInterface { }
}

namespace Epic.OnlineServices.P2P
{
    /// <summary>Peer-to-peer sockets; nothing in the stand-ins sends packets.</summary>
    public sealed class P2PInterface { }
}
