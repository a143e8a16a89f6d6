/*
 * Models an ICE candidate: a typed transport endpoint, optionally paired with a second endpoint of
 * the other address family, together with its base candidate, priority and 16-byte foundation.
 * Candidates built locally come from the factory methods. These call a constructor that runs Init
 * to set type, endpoints and priority, and then derives the foundation. Candidates received from a
 * peer are parsed from a compact byte layout, which Serialize writes in the same order. The base
 * candidate holds the STUN controller, and other candidates reach it through the base, both when
 * hashing the foundation and when registering remote credentials across endpoint pairings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using DraraNor.Stun;

namespace DraraNor.Ice
{
    public class Candidate
    {
        /// <summary>
        /// A lone IPv4 endpoint takes 16 + 1 + 1 + 4 + 2 = 24 bytes, the smallest layout
        /// HasCandidateBytes accepts.
        /// </summary>
        public const ushort MIN_SDP_BYTES = 24;
        /// <summary>
        /// The largest layout is an IPv6 link-local endpoint (16 address + 8 scope id + 2 port)
        /// plus an IPv4 dual-stack endpoint (4 + 2), giving 18 + 26 + 6 = 50 bytes; the parser
        /// always reads the two endpoints as opposite families.
        /// </summary>
        public const ushort MAX_SDP_BYTES = 50;

        /// <summary>
        /// Type preferences become the top part of the priority through CalculatePriority. Host
        /// ranks first, then peer-reflexive, exclusive server-reflexive and server-reflexive, with
        /// relayed lowest at 0.
        /// </summary>
        public static readonly Dictionary<CandidateType, byte> CandidateTypePreferences = new Dictionary<CandidateType, byte>
        {
        {CandidateType.HOST, 126},
        {CandidateType.SERVER_REFLEXIVE, 100},
        {CandidateType.SERVER_REFLEXIVE_EXCLUSIVE, 105},
        {CandidateType.PEER_REFLEXIVE, 110},
        {CandidateType.RELAYED, 0},
    };

        public CandidateType candidateType;
        /// <summary>
        /// For candidates made with a STUN controller the base is the candidate itself; derived
        /// candidates point to the candidate they were learned from. The byte-parsing constructor
        /// leaves it null.
        /// </summary>
        public Candidate baseCandidate;
        /// <summary>
        /// Set only by the constructor that takes a controller; read through the stunController
        /// property, which goes via baseCandidate.
        /// </summary>
        Stun.Controller _stunController;
        public IPEndPoint relatedEndPoint;
        public IPEndPoint transportEndPoint = null;
        public IPEndPoint transportEndPointDualStack = null;
        /// <summary>
        /// Sixteen bytes, the width of the foundation field in the serialized layout and of the MD5
        /// digest from GenerateFoundation.
        /// </summary>
        public readonly ReadOnlyByteArray foundation;

        public uint priority;
        /// <summary>
        /// Taken from IPPrecedenceTable for the base candidate's transport address, or read from
        /// the wire; IsValidCandidateBytes only accepts values present in that table.
        /// </summary>
        public byte localPreference;

        public bool isDefault = false;
        /// <summary>
        /// Definition byte bits: bit 7 marks an IPv6 primary endpoint, bit 6 a following dual-stack
        /// endpoint, bit 5 a scope id on the IPv6 endpoint; bit 4 must be zero and the low four
        /// bits hold the candidate type.
        /// </summary>
        const byte isIPv6Mask = 0b10000000;
        const byte isDualStackMask = 0b01000000;
        const byte isLinkLocalMask = 0b00100000;

        public bool IsDualStack
        {
            get
            {
                return transportEndPointDualStack != null;
            }
        }

        public IPAddress TransportAddress
        {
            get
            {
                return transportEndPoint != null
                ? transportEndPoint.Address
                : null;
            }
        }

        public ushort TransportPort
        {
            get
            {
                return (ushort)(transportEndPoint != null
                ? transportEndPoint.Port
                : 0);
            }
        }

        public IPAddress TransportAddressDualStack
        {
            get
            {
                return transportEndPointDualStack != null
                ? transportEndPointDualStack.Address
                : null;
            }
        }

        public ushort TransportPortDualStack
        {
            get
            {
                return (ushort)(transportEndPointDualStack != null
                ? transportEndPointDualStack.Port
                : 0);
            }
        }

        /// <summary>
        /// Resolves through the base, so a candidate that is its own base returns its own
        /// controller.
        /// </summary>
        public Stun.Controller stunController
        {
            get
            {
                return baseCandidate._stunController;
            }
        }

        /// <summary>
        /// Type preference times 2^24 (2 &lt;&lt; 23), plus 256 times the local preference, plus
        /// 254. Example: HOST with local preference 40 gives 126 * 16777216 + 10240 + 254 =
        /// 2113939710. Even the largest preference, 126, keeps the sum within uint.
        /// </summary>
        public static uint CalculatePriority(CandidateType candidateType, ushort localPreference)
        {
            return (uint)(2 << 23) * CandidateTypePreferences[candidateType]
                         + 256u * localPreference
                         + 256 - 2;
        }

        public static Candidate CreateHostCandidate(Stun.Controller stunController)
        {
            return new Candidate(CandidateType.HOST, stunController, stunController.localEndPoint);
        }

        public static Candidate CreateRelayedCandidate(Stun.Controller stunController, IPEndPoint transportEndPoint, IPEndPoint relatedEndPoint)
        {
            return new Candidate(CandidateType.RELAYED, stunController, transportEndPoint, relatedEndPoint);
        }

        public static Candidate CreateServerReflexiveCandidate(Candidate baseCandidate, IPEndPoint transportEndPoint)
        {
            // The related address is the base's endpoint, and the controller and foundation inputs
            // also come from that base.
            return new Candidate(CandidateType.SERVER_REFLEXIVE, baseCandidate, transportEndPoint, baseCandidate.transportEndPoint);
        }

        public static Candidate CreatePeerReflexiveCandidateFromResponse(Candidate baseCandidate, IPEndPoint transportEndPoint, uint priority)
        {
            var result = new Candidate(CandidateType.PEER_REFLEXIVE, baseCandidate, transportEndPoint, baseCandidate.transportEndPoint);
            // Replaces the priority Init computed with the value supplied by the caller.
            result.priority = priority;
            return result;
        }

        /// <summary>
        /// The new candidate is its own base, and its foundation is 16 random bytes rather than a
        /// hash of its address and type.
        /// </summary>
        public static Candidate CreatePeerReflexiveCandidateFromRequest(Stun.Controller stunController, IPEndPoint transportEndPoint, uint priority)
        {
            var random = new Random();
            var ar = new byte[16];
            random.NextBytes(ar);
            var result = new Candidate(CandidateType.PEER_REFLEXIVE, stunController, transportEndPoint, stunController.localEndPoint, ar);
            result.priority = priority;
            return result;
        }
        /// <summary>
        /// Init must run before GenerateFoundation, since the hash reads candidateType,
        /// baseCandidate and, through the base, its STUN controller.
        /// </summary>
        public Candidate(CandidateType candidateType, Candidate baseCandidate, IPEndPoint transportEndPoint, IPEndPoint relatedEndPoint = null, byte[] foundation = null)
        {
            Init(candidateType, transportEndPoint, relatedEndPoint, baseCandidate);

            if (foundation == null)
            {
                this.foundation = GenerateFoundation();
            }
            else
            {
                this.foundation = new ReadOnlyByteArray(foundation);
            }
        }

        public Candidate(CandidateType candidateType, Stun.Controller stunController, IPEndPoint transportEndPoint, IPEndPoint relatedEndPoint = null, byte[] foundation = null)
        {
            // Set before the foundation is generated, so that with this candidate as its own base
            // the stunController property already resolves.
            _stunController = stunController;

            Init(candidateType, transportEndPoint, relatedEndPoint, this);

            if (foundation == null)
            {
                this.foundation = GenerateFoundation();
            }
            else
            {
                this.foundation = new ReadOnlyByteArray(foundation);
            }
        }

        void Init(CandidateType candidateType, IPEndPoint transportEndPoint, IPEndPoint relatedEndPoint, Candidate baseCandidate, byte[] foundation = null)
        {
            this.candidateType = candidateType;
            this.transportEndPoint = transportEndPoint;
            this.relatedEndPoint = relatedEndPoint;
            this.baseCandidate = baseCandidate;

            // For derived candidates the preference comes from the base's address, not from their
            // own transport address.
            localPreference = IPPrecedenceTable.GetPrecedence(baseCandidate.TransportAddress);
            priority = CalculatePriority(candidateType, localPreference);
        }

        /// <summary>
        /// Reads one candidate starting at index i and leaves i on the first byte after it;
        /// baseCandidate, relatedEndPoint and the STUN controller are not set here. Throws
        /// ArgumentException when HasCandidateBytes finds too few bytes.
        /// </summary>
        public Candidate(byte[] bytes, ref int i)
        {
            IPAddress ip;
            ushort port;
            AddressFamily family;

            if (!HasCandidateBytes(bytes, i))
                throw new ArgumentException("Candidate bytes are too short", nameof(bytes));

            //  0                   1                   2                   3
            //  0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
            //  |                                                               |
            //  +                            Foundation                         +
            //  |                                                               |
            //  +                            (16 bytes)                         +
            //  |                                                               |
            //  +---------------+---------------+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
            //  | LocaPref (1b) | A  T  (1 byte)| Transport Addr (1 more or 16) |
            //  +---------------+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
            //  |Transport Addr | Port (2 bytes)| OPTIONAL DUAL STACK ADDR      |
            //  +-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+

            // Foundation

            var packet = NetworkUtil.ToByteArray(bytes, ref i, 16);
            foundation = new ReadOnlyByteArray(packet);

            localPreference = bytes[i++];

            var definition = bytes[i++];

            // Definition

            bool isIPv6 = (definition & isIPv6Mask) != 0;
            bool isDualStack = (definition & isDualStackMask) != 0;
            bool isLinkLocal = (definition & isLinkLocalMask) != 0;

            // The low four bits carry the type; bit 4 is not checked here, only in
            // IsValidCandidateBytes.
            candidateType = (CandidateType)(definition & 0b00001111);

            // Transport Address

            if (isIPv6)
                family = AddressFamily.InterNetworkV6;
            else
                family = AddressFamily.InterNetwork;

            ip = NetworkUtil.ToIPAddress(bytes, ref i, family);

            // The scope id follows the 16 address bytes and is present only for link-local IPv6.
            if (isIPv6 && isLinkLocal)
                ip.ScopeId = NetworkUtil.ToLong(bytes, ref i);

            port = NetworkUtil.ToUShort(bytes, ref i);
            transportEndPoint = new IPEndPoint(ip, port);

            // Priority is recomputed from type and local preference rather than read from the
            // bytes.
            priority = CalculatePriority(candidateType, localPreference);

            // Transport Address Dual Stack

            if (isDualStack)
            {
                // The second endpoint is read as the opposite family from the first, so the flag
                // flips; the shared link-local bit then applies to whichever of the two is IPv6.
                isIPv6 = !isIPv6;

                if (isIPv6)
                    family = AddressFamily.InterNetworkV6;
                else
                    family = AddressFamily.InterNetwork;

                ip = NetworkUtil.ToIPAddress(bytes, ref i, family);

                if (isIPv6 && isLinkLocal)
                    ip.ScopeId = NetworkUtil.ToLong(bytes, ref i);

                port = NetworkUtil.ToUShort(bytes, ref i);
                transportEndPointDualStack = new IPEndPoint(ip, port);
            }
        }

        static bool HasCandidateBytes(byte[] bytes, int i)
        {
            // At least 18 bytes must remain, so the definition byte at offset 17 can be read
            // before the full length is known.
            if (bytes == null || i < 0 || i > bytes.Length - 18)
                return false;

            byte definition = bytes[i + 17];
            bool isIPv6 = (definition & isIPv6Mask) != 0;
            bool isDualStack = (definition & isDualStackMask) != 0;
            bool isLinkLocal = (definition & isLinkLocalMask) != 0;

            // Example: an IPv6 non-link-local primary with an IPv4 dual-stack endpoint needs 18 +
            // (16 + 2) + (4 + 2) = 42 bytes.
            int length = 18 + AddressBytesLength(isIPv6, isLinkLocal);
            if (isDualStack)
                length += AddressBytesLength(!isIPv6, isLinkLocal);

            return bytes.Length - i >= length;
        }

        static int AddressBytesLength(bool isIPv6, bool isLinkLocal)
        {
            return (isIPv6 ? 16 + (isLinkLocal ? 8 : 0) : 4) + 2;
        }

        /// <summary>
        /// Checks only length, that the local preference is a known precedence value, that bit 4 is
        /// clear and that the type number is at most 4; the addresses themselves are not inspected.
        /// </summary>
        public static bool IsValidCandidateBytes(byte[] bytes, int i)
        {
            if (!HasCandidateBytes(bytes, i))
                return false;

            i += 16; // Foundation

            byte localPreference = bytes[i];
            i++;
            if (!IPPrecedenceTable.values.ContainsValue(localPreference))
                return false;

            byte definition = bytes[i];
            i++;

            const byte alwaysZero = 0b00010000;
            if ((definition & alwaysZero) != 0)
                return false;

            const byte typeMask = 0b1111;
            int type = definition & typeMask;
            if (type > 4)
                return false;

            return true;
        }
        /// <summary>
        /// Writes fields in the order the byte constructor reads them, so a change to either must
        /// be matched in the other.
        /// </summary>
        public void Serialize(BufferView buffer)
        {
            //  0                   1                   2                   3
            //  0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1 2 3 4 5 6 7 8 9 0 1
            //  |                                                               |
            //  +                            Foundation                         +
            //  |                                                               |
            //  +                            (16 bytes)                         +
            //  |                                                               |
            //  +---------------+---------------+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
            //  | LocaPref (1b) | A  T  (1 byte)| Transport Addr (1 more or 16) |
            //  +---------------+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+
            //  |Transport Addr | Port (2 bytes)| OPTIONAL DUAL STACK ADDR      |
            //  +-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+-+

            buffer.Add(foundation.ToArray());
            buffer.Add(new byte[] { localPreference });

            byte definition = 0;

            // TransportAddress is dereferenced without a check, so transportEndPoint must be set
            // before serializing.
            if (TransportAddress.AddressFamily == AddressFamily.InterNetworkV6)
            {
                definition |= isIPv6Mask;

                if (TransportAddress.IsIPv6LinkLocal)
                {
                    definition |= isLinkLocalMask;
                }
            }

            if (IsDualStack)
            {
                definition |= isDualStackMask;

                if (TransportAddressDualStack.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    // The link-local bit is shared, so it is set if either endpoint is a
                    // link-local IPv6 address; the parser applies it only to the IPv6 one.
                    if (TransportAddressDualStack.IsIPv6LinkLocal)
                    {
                        definition |= isLinkLocalMask;
                    }
                }
            }

            // 0010 0001 == 33
            // 0010 0000 == 32

            definition |= (byte)candidateType;

            buffer.Add(new byte[] { definition });
            buffer.Add(NetworkUtil.GetBytes(TransportAddress));

            if (TransportAddress.AddressFamily == AddressFamily.InterNetworkV6
                && TransportAddress.IsIPv6LinkLocal)
            {
                // ScopeId is written straight after the address bytes, where the parser's ToLong
                // reads it back before the port.
                buffer.Add(NetworkUtil.GetBytes(TransportAddress.ScopeId));
            }

            buffer.Add(NetworkUtil.GetBytes(TransportPort));

            if (IsDualStack)
            {
                buffer.Add(NetworkUtil.GetBytes(TransportAddressDualStack));

                if (TransportAddressDualStack.AddressFamily == AddressFamily.InterNetworkV6
                    && TransportAddressDualStack.IsIPv6LinkLocal)
                {
                    buffer.Add(NetworkUtil.GetBytes(TransportAddressDualStack.ScopeId));
                }

                buffer.Add(NetworkUtil.GetBytes(TransportPortDualStack));
            }
        }

        /// <summary>
        /// Hashes, as ASCII, the controller's local address family name, the base's transport
        /// address and the numeric type, plus the STUN server endpoint for server-reflexive and
        /// relayed types, into a 16-byte MD5 digest. Candidates with equal inputs therefore share a
        /// foundation.
        /// </summary>
        ReadOnlyByteArray GenerateFoundation()
        {
            var stackName = stunController.localEndPoint.AddressFamily.ToString();

            var s = stackName +
                baseCandidate.TransportAddress.ToString() +
                ((byte)candidateType).ToString();

            if (candidateType == CandidateType.SERVER_REFLEXIVE || candidateType == CandidateType.RELAYED)
                s += stunController.config.stunServerEndPoint?.ToString();

            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.ASCII.GetBytes(s));
                return new ReadOnlyByteArray(hash);
            }
        }

        /// <summary>
        /// Tries the primary endpoint, then the dual-stack one, for the requested family. If
        /// neither matches, it returns the primary when allowNonMatching is true and otherwise
        /// throws a SocketException with AddressFamilyNotSupported.
        /// </summary>
        public IPEndPoint GetTransportEndPoint(AddressFamily family, bool allowNonMatching = false)
        {
            if (TransportAddress.AddressFamily == family)
                return transportEndPoint;

            if (IsDualStack)
            {
                if (TransportAddressDualStack.AddressFamily == family)
                    return transportEndPointDualStack;
            }

            if (allowNonMatching)
            {
                return transportEndPoint;
            }
            else
            {
                throw new SocketException((int)SocketError.AddressFamilyNotSupported);
            }
        }

        /// <summary>
        /// Registers the credentials on the base's controller for every pairing of a remote
        /// endpoint with a base endpoint: one pairing when neither side is dual stack, four when
        /// both are.
        /// </summary>
        public void AddRemoteCredentials(Candidate remoteCandidate, Credentials cred)
        {
            var remoteEP_A = remoteCandidate.transportEndPoint;
            var remoteEP_B = remoteCandidate.transportEndPointDualStack;

            // Register the credentials with the local value and it's base

            baseCandidate.stunController.AddRemoteCredentials(cred, remoteEP_A, baseCandidate.transportEndPoint);
            if (remoteCandidate.IsDualStack)
            {
                baseCandidate.stunController.AddRemoteCredentials(cred, remoteEP_B, baseCandidate.transportEndPoint);
            }
            if (baseCandidate.IsDualStack)
            {
                baseCandidate.stunController.AddRemoteCredentials(cred, remoteEP_A, baseCandidate.transportEndPointDualStack);
            }
            if (baseCandidate.IsDualStack && remoteCandidate.IsDualStack)
            {
                baseCandidate.stunController.AddRemoteCredentials(cred, remoteEP_B, baseCandidate.transportEndPointDualStack);
            }
        }

        /// <summary>
        /// Matches on port, then on raw address bytes, first against the primary and then, if
        /// present, the dual-stack endpoint. GetAddressBytes leaves out the IPv6 scope id, so
        /// addresses differing only in scope compare equal, while an IPv4 address never matches an
        /// IPv6 one because the byte lengths differ.
        /// </summary>
        public bool HasEndPoint(IPEndPoint endPoint)
        {
            var eA = endPoint.Address.GetAddressBytes();

            if (endPoint.Port == transportEndPoint.Port)
            {
                var tA = transportEndPoint.Address.GetAddressBytes();

                if (tA.SequenceEqual(eA))
                {
                    return true;
                }
            }

            if (IsDualStack)
            {
                if (endPoint.Port == transportEndPointDualStack.Port)
                {
                    var tA = transportEndPointDualStack.Address.GetAddressBytes();

                    if (tA.SequenceEqual(eA))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public string ToString(bool includePriority)
        {
            if (!includePriority) return ToString();

            return
                ToString()
                + " priority: "
                + priority.ToString()
                ;
        }
        public override string ToString()
        {
            var s = candidateType.ToString();

            s += " " + transportEndPoint?.ToString();

            if (transportEndPointDualStack != null)
            {
                s += " [" + transportEndPointDualStack?.ToString() + "]";
            }

            // Host candidates omit base and related addresses; other types show the base only when
            // it is a different candidate.
            if (candidateType != CandidateType.HOST)
            {
                if (baseCandidate != this && baseCandidate != null)
                {
                    s += " base: " + baseCandidate.transportEndPoint?.ToString();
                }
                if (relatedEndPoint != null)
                {
                    s += " related: " + relatedEndPoint?.ToString();
                }
            }

            if (isDefault)
                s += " [DEFAULT]";

            return s;
        }
    }
}
