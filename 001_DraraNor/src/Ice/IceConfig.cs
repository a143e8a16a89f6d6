using System;
using System.Collections.Concurrent;
using DraraNor.Ice;
using DraraNor.Sdp;

using System.Net.Sockets;
#if UNITY_5_3_OR_NEWER
using UnityEngine;
#else
#endif

namespace DraraNor
{
    internal enum NATType
    {
        UNKNOWN, // hasn't been determined yet
        ENDPOINT_INDEPENDENT,
        ADDRESS_DEPENDENT,
        ADDRESS_AND_PORT_DEPENDENT
    }

    public enum GeographicRegion { AUTO, US_EAST, US_WEST, EUROPE, AUSTRALIA, ASIA_PACIFIC, HONG_KONG, SOUTH_AMERICA, CHINA }
}

namespace DraraNor.Ice
{
    public class IceConfig
    {
        public string iceServerAddress;
        public ushort icePort;
        public string username;
        public string password;
        public string origin;
        public Action<string> onFatalError;
        public Action onOfferFailed;

        public bool useSimpleAddressGathering = false;
        public bool forceRelayOnly = false;
        public bool enableIPv6 = true;

        public float RequestTimeout = 0.2f;

        public float RelayRequestTimeout = 0.1f;

        public int RelayRefreshMaxAttempts = 8;

        public int RelayLifetime = 60;

        public int RelayRefreshTime = 30;
    }
}

namespace DraraNor.Sdp
{
    public enum MessageType : byte { INVITE = 0, ANSWER = 1 };
}

namespace DraraNor.Ice
{
    public enum ConnectionType : ushort { DIRECT, PUNCHTHROUGH, RELAY, NONE };

    public enum CandidateType : byte { HOST, SERVER_REFLEXIVE, SERVER_REFLEXIVE_EXCLUSIVE, PEER_REFLEXIVE, RELAYED };
}
