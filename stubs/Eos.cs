// Stand-in for the Epic Online Services C# SDK: result codes, product user ids, the platform
// (one local user per platform, callbacks queued until Tick as in the SDK) and the small
// Auth/Connect/P2P interfaces the plugin's using lines name. The lobby service is in EosLobby.cs.
using System;
using System.Collections.Generic;

namespace Epic.OnlineServices
{
    public enum Result
    {
        Success = 0,
        InvalidParameters,
        InvalidUser,
        NotFound,
        LimitExceeded,
        InvalidState,
        UnexpectedError,
        LobbyNotOwner,
        LobbyLobbyAlreadyExists
    }

    public enum ComparisonOp
    {
        Equal,
        NotEqual,
        GreaterThan,
        GreaterThanOrEqual,
        LessThan,
        LessThanOrEqual,
        Contains
    }

    /// <summary>Which of AttributeDataValue's members holds the value.</summary>
    public enum AttributeType
    {
        Boolean,
        Int64,
        Double,
        String
    }

    /// <summary>A user of the game's product, identified by a string id.</summary>
    public sealed class ProductUserId
    {
        private readonly string _id;

        private ProductUserId(string id) { _id = id; }

        /// <summary>Null for a null or empty string.</summary>
        public static ProductUserId FromString(string id)
        {
            return string.IsNullOrEmpty(id) ? null : new ProductUserId(id);
        }

        internal static ProductUserId CreateNew()
        {
            return new ProductUserId(Guid.NewGuid().ToString("N"));
        }

        public bool IsValid() { return !string.IsNullOrEmpty(_id); }

        public override string ToString() { return _id; }

        public override bool Equals(object obj)
        {
            var other = obj as ProductUserId;
            return other != null && string.Equals(other._id, _id, StringComparison.Ordinal);
        }

        public override int GetHashCode() { return _id == null ? 0 : _id.GetHashCode(); }

        internal static bool IsValid(ProductUserId id) { return id != null && id.IsValid(); }
    }
}

namespace Epic.OnlineServices.Platform
{
    using Epic.OnlineServices.Auth;
    using Epic.OnlineServices.Connect;
    using Epic.OnlineServices.Lobby;
    using Epic.OnlineServices.P2P;

    /// <summary>
    /// One SDK platform, logged in as a new local user. Asynchronous calls queue their completion,
    /// and the completion runs (with its callback) on a later Tick().
    /// </summary>
    public sealed class PlatformInterface
    {
        private readonly Queue<Action> _pending = new Queue<Action>();
        private LobbyInterface _lobby;
        private AuthInterface _auth;
        private ConnectInterface _connect;
        private P2PInterface _p2p;

        private PlatformInterface(ProductUserId localUser)
        {
            LocalUserId = localUser;
        }

        /// <summary>Creates a platform with a new local user.</summary>
        public static PlatformInterface Create()
        {
            return new PlatformInterface(ProductUserId.CreateNew());
        }

        /// <summary>The user this platform is logged in as.</summary>
        public ProductUserId LocalUserId { get; }

        public bool IsReleased { get; private set; }

        public LobbyInterface GetLobbyInterface()
        {
            if (IsReleased) return null;
            return _lobby ?? (_lobby = new LobbyInterface(this));
        }

        public AuthInterface GetAuthInterface()
        {
            if (IsReleased) return null;
            return _auth ?? (_auth = new AuthInterface(this));
        }

        public ConnectInterface GetConnectInterface()
        {
            if (IsReleased) return null;
            return _connect ?? (_connect = new ConnectInterface(this));
        }

        public P2PInterface GetP2PInterface()
        {
            if (IsReleased) return null;
            return _p2p ?? (_p2p = new P2PInterface(this));
        }

        /// <summary>Runs the completions queued before this call; ones they queue wait for the next Tick.</summary>
        public void Tick()
        {
            int count = _pending.Count;
            for (int i = 0; i < count && !IsReleased && _pending.Count > 0; i++)
            {
                Action work = _pending.Dequeue();
                try { work(); }
                catch (Exception e) { Console.Out.WriteLine("[EOS] callback threw: " + e); }
            }
        }

        /// <summary>Shuts the platform down: pending completions are dropped and the lobbies this
        /// user owns are removed from the service.</summary>
        public void Release()
        {
            if (IsReleased) return;
            IsReleased = true;
            _pending.Clear();
            LobbyStore.DeleteOwnedBy(LocalUserId);
        }

        internal void Enqueue(Action work)
        {
            if (!IsReleased) _pending.Enqueue(work);
        }
    }
}

namespace Epic.OnlineServices.Auth
{
    using Epic.OnlineServices.Platform;

    /// <summary>Epic account login. The stand-in platform logs in through Connect only, so no Epic
    /// account is ever logged in.</summary>
    public sealed class AuthInterface
    {
        internal AuthInterface(PlatformInterface platform) { }

        public int GetLoggedInAccountsCount() { return 0; }
    }
}

namespace Epic.OnlineServices.Connect
{
    using Epic.OnlineServices.Platform;

    /// <summary>Product user login: the platform's one local user.</summary>
    public sealed class ConnectInterface
    {
        private readonly PlatformInterface _platform;

        internal ConnectInterface(PlatformInterface platform) { _platform = platform; }

        public int GetLoggedInUsersCount() { return _platform.IsReleased ? 0 : 1; }

        public ProductUserId GetLoggedInUserByIndex(int index)
        {
            return index == 0 && !_platform.IsReleased ? _platform.LocalUserId : null;
        }
    }
}

namespace Epic.OnlineServices.P2P
{
    using Epic.OnlineServices.Platform;

    /// <summary>Peer-to-peer sockets. Nothing in the stand-ins sends packets; the type exists for
    /// the plugin's using lines and GetP2PInterface.</summary>
    public sealed class P2PInterface
    {
        private readonly PlatformInterface _platform;

        internal P2PInterface(PlatformInterface platform) { _platform = platform; }

        public ProductUserId LocalUserId { get { return _platform.LocalUserId; } }
    }
}
