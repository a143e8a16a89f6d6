/*
 * Relays a local application's UDP traffic over the connection that ICE negotiates with a remote
 * peer. For each selected candidate pair, CreateBridge opens loopback UDP sockets that the
 * application talks to. HandleOutgoingData reads each datagram from those sockets, remembers the
 * sender as the application endpoint, and SendOutgoing forwards it through a TURN channel or
 * straight over the STUN controller's socket. In the other direction, each STUN controller's data
 * handler is pointed at HandleIncomingData, which finds the bridge by the remote source endpoint
 * and writes the data back to the application from the bridge socket. Two dictionaries index the
 * same bridges, one by remote endpoint and one by bridge socket endpoint, and CleanUpEverything
 * empties both before it detaches the ICE controller. The owner must call Update repeatedly to
 * drive ICE.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DraraNor.Ice;
using DraraNor.Turn;
using DraraNor.Stun;

namespace DraraNor
{
    public partial class Peer : IDisposable
    {

        /// <summary>
        /// Returns null once CleanUpEverything has cleared iceController.
        /// </summary>
        public IPEndPoint RelayEndPoint { get { if (iceController != null) return iceController.relayEndPoint; else return null; } }
        /// <summary>
        /// Set when the client selects a pair and whenever the connection is re-established: RELAY
        /// if either side is relayed, otherwise DIRECT if either side is a host candidate,
        /// otherwise PUNCHTHROUGH.
        /// </summary>
        public ConnectionType latestConnectionType = ConnectionType.NONE;

        /// <summary>
        /// Keyed by the remote candidate's transport endpoint and, when one exists, its dual-stack
        /// endpoint, so one bridge can sit under two keys; HandleIncomingData routes peer data
        /// through this map.
        /// </summary>
        protected Dictionary<IPEndPoint, Bridge> bridgeByPeer = new Dictionary<IPEndPoint, Bridge>();
        /// <summary>
        /// Keyed by the local loopback endpoint of each bridge socket, which is the address the
        /// application sends to; FinalizeConnection and EndSession look bridges up here.
        /// </summary>
        protected Dictionary<IPEndPoint, Bridge> bridgeByClientEndPoint = new Dictionary<IPEndPoint, Bridge>();
        /// <summary>
        /// On the host this starts as loopback plus the hosting port, then each datagram received
        /// in HandleOutgoingData replaces it with that datagram's sender; on the client it stays
        /// null until the application first sends.
        /// </summary>
        protected IPEndPoint applicationEndPoint;
        protected IPEndPoint applicationEndPointIPv6;

        /// <summary>
        /// EndReceiveFrom needs a ref EndPoint of the socket's address family, so IPv4 and IPv6
        /// sockets each use their own holder; the holders are shared by every bridge.
        /// </summary>
        private EndPoint receivedFrom = new IPEndPoint(IPAddress.Loopback, 0); // temp variable for BegnReceiveFrom (holds endpoint)
        private EndPoint receivedFromIPv6 = new IPEndPoint(IPAddress.IPv6Loopback, 0);

        /// <summary>
        /// Passed as the async state of BeginReceiveFrom so that HandleOutgoingData knows which
        /// bridge, buffer and socket completed.
        /// </summary>
        protected class BridgeState
        {
            public Bridge bridge;
            public PaddedBuffer buffer;
            public Socket socket;
            public BridgeState(Bridge bridge, PaddedBuffer buffer, Socket socket)
            {
                this.bridge = bridge;
                this.buffer = buffer;
                this.socket = socket;
            }
        }

        /// <summary>
        /// Set to null by CleanUpEverything; some members check for null, but CreateBridge,
        /// SetLocalEndPoint, InitializeHosting and InitializeClient use it directly, so they must
        /// run before cleanup.
        /// </summary>
        private DraraNor.Ice.Controller iceController;

        /*
         * 
         * connect
         * 
         */

        // Sets up ice for the client
        public Peer(DraraNor.Ice.IceConfig config)
        {
            {
                // The original callbacks are captured before the config fields are replaced, so
                // the wrappers call them and not themselves; on a fatal error cleanup runs first,
                // on a failed offer the callback runs first.
                Action<string> onFatalError = config.onFatalError;
                Action onOfferFailed = config.onOfferFailed;
                config.onFatalError = (error) => ShutDownBecauseOfFatalError(onFatalError, error);
                config.onOfferFailed = () => OnOfferFailedOnClient(onOfferFailed);
            }

            iceController = new DraraNor.Ice.Controller(config);
        }

        /// <summary>
        /// Does nothing after cleanup.
        /// </summary>
        public void PrepareToConnect()
        {
            iceController?.GatherLocalCandidates();
        }

        // Destroys useless bridges and finalizes the connection that is going to be used betweeen the peer
        public void FinalizeConnection(IPEndPoint connectedEndPoint)
        {
            // If recieved packet from a mapped IPv4 address map it to IPv4 for convinience
            if (NetworkUtil.IsIPv4MappedToIPv6(connectedEndPoint.Address))
            {
                connectedEndPoint.Address = MapToIPv4(connectedEndPoint.Address);
            }

            // The indexer throws KeyNotFoundException if no bridge has this endpoint.
            Session session = bridgeByClientEndPoint[connectedEndPoint].candidatePair.session;
            if (iceController != null)
                iceController.FinalizeSession(session);
        }

        // This function is used for compatibility of mapped IPv4 to IPv6 addresses.
        public IPAddress MapToIPv4(IPAddress address)
        {
            // IPv4 addresses come back unchanged; any family other than IPv6 throws.
            if (address.AddressFamily == AddressFamily.InterNetwork) return address;
            if (address.AddressFamily != AddressFamily.InterNetworkV6)
                throw new Exception("Only AddressFamily.InterNetworkV6 can be converted to IPv4");
            if (!NetworkUtil.IsIPv4MappedToIPv6(address))
                throw new Exception("Address is not a mapped IPv4 Address.");

            byte[] ipv4Bytes = new byte[4];
            Buffer.BlockCopy(address.GetAddressBytes(), 12, ipv4Bytes, 0, 4);
            return new IPAddress(ipv4Bytes);
        }

        public void EndSession(IPEndPoint connectedEndPoint)
        {
            // A null endpoint is ignored; an unknown endpoint makes the indexer below throw.
            if (connectedEndPoint == null) return;

            // If recieved packet from a mapped IPv4 address map it to IPv4 for convinience
            if (NetworkUtil.IsIPv4MappedToIPv6(connectedEndPoint.Address))
            {
                connectedEndPoint.Address = MapToIPv4(connectedEndPoint.Address);
            }

            Bridge bridge = bridgeByClientEndPoint[connectedEndPoint];
            Session session = bridge.candidatePair.session;
            // We are done receiving data, deallocate everything
            session.Dispose();

            // DestroyBridge already removes the socket keys; removing connectedEndPoint again
            // returns false without throwing if it is gone.
            DestroyBridge(bridge);

            bridgeByClientEndPoint.Remove(connectedEndPoint);
        }

        private void ShutDownBecauseOfFatalError(Action<string> onFatalError, string error)
        {
            // Cleanup runs before the caller's callback, so the callback sees the peer already
            // torn down.
            CleanUpEverything();
            if (onFatalError != null) onFatalError(error);
        }

        /*
         * 
         * host
         * 
         */
        public void InitializeHosting(int hostPort, Action<string, ushort> onPrepared = null)

        {
            // Each pair that the host's ICE controller selects gets its own bridge.
            // SetLocalEndPoint runs afterwards, and the port is narrowed to ushort, so it must lie
            // between 0 and 65535 to keep its value.
            iceController.StartAsHost(
                onPrepared,
                (cp) => CreateBridge(cp),
                OnConnectionReEstablished
                );
            SetLocalEndPoint((ushort)hostPort);
        }

        /*
        *
        * connect
        * 
        */
        public void InitializeClient(IPEndPoint hostEndPoint, Action<IPEndPoint, IPEndPoint> onReadyToConnect)
        {
            // On the client one pair is selected, and its bridge endpoints are handed to
            // onReadyToConnect.
            iceController.StartAsClient(
                hostEndPoint,
                (cp) => OnCandidatePairSelectedOnClient(cp, onReadyToConnect),
                OnConnectionReEstablished
                );
        }

        /// <summary>
        /// A bridge is matched by reference to the old pair and moved to the new pair; its loopback
        /// sockets and their bridgeByClientEndPoint keys stay as they are, so the application keeps
        /// the same ports.
        /// </summary>
        private void OnConnectionReEstablished(CandidatePair oldPair, CandidatePair newPair)
        {
            var newL = newPair.localCandidate.candidateType;
            var newR = newPair.remoteCandidate.candidateType;

            // MARK: Determine latest connection type

            if (newL == CandidateType.RELAYED || newR == CandidateType.RELAYED)
            {
                latestConnectionType = ConnectionType.RELAY;
            }
            else if (newL == CandidateType.HOST || newR == CandidateType.HOST)
            {
                latestConnectionType = ConnectionType.DIRECT;
            }
            else
            {
                latestConnectionType = ConnectionType.PUNCHTHROUGH;
            }

            // MARK: Update bridge to use the new candidate pair

            foreach (var kv in bridgeByClientEndPoint)
            {
                var bridge = kv.Value;
                if (bridge.candidatePair == oldPair)
                {
                    // The old session is cleaned up before the bridge moves to the new controller.
                    bridge.candidatePair.session.CleanUp(true);
                    ConfigureStunController(newPair.localCandidate.stunController);
                    bridge.stunController = newPair.localCandidate.stunController;
                    bridge.candidatePair = newPair;
                    bridge.isRelay = newPair.localCandidate.candidateType == CandidateType.RELAYED;
                    // Removing the old keys first lets Add succeed when the new remote endpoint
                    // equals the old one; Add still throws if another bridge already holds that
                    // key.
                    bridgeByPeer.Remove(oldPair.remoteCandidate.transportEndPoint);
                    if (oldPair.remoteCandidate.transportEndPointDualStack != null)
                    {
                        bridgeByPeer.Remove(oldPair.remoteCandidate.transportEndPointDualStack);
                    }
                    bridgeByPeer.Add(bridge.candidatePair.remoteCandidate.transportEndPoint, bridge);
                    if (bridge.candidatePair.remoteCandidate.transportEndPointDualStack != null)
                    {
                        bridgeByPeer.Add(bridge.candidatePair.remoteCandidate.transportEndPointDualStack, bridge);
                    }
                }
            }
        }

        // This method is used to keep track of the state of the connection
        private void OnCandidatePairSelectedOnClient(CandidatePair cp, Action<IPEndPoint, IPEndPoint> onReadyToConnect)
        {
            // Same classification as OnConnectionReEstablished.
            CandidateType selectedL = cp.localCandidate.candidateType;
            CandidateType selectedR = cp.remoteCandidate.candidateType;

            if (selectedL == CandidateType.RELAYED || selectedR == CandidateType.RELAYED)
            {
                latestConnectionType = ConnectionType.RELAY;
            }
            else if (selectedL == CandidateType.HOST || selectedR == CandidateType.HOST)
            {
                latestConnectionType = ConnectionType.DIRECT;
            }
            else
            {
                latestConnectionType = ConnectionType.PUNCHTHROUGH;
            }

            var bridge = CreateBridge(cp);

            IPEndPoint ipv4EndPoint = null;
            IPEndPoint ipv6EndPoint = null;

            if (bridge.socket != null)
                ipv4EndPoint = (IPEndPoint)bridge.socket.LocalEndPoint;
            // Either endpoint may be null: a socket is nulled in CreateBridge if its receive
            // failed to start, and IPv6 is reported only when enabled.
            if (bridge.socketIPv6 != null && iceController.iceConfig.enableIPv6)
                ipv6EndPoint = (IPEndPoint)bridge.socketIPv6.LocalEndPoint;

            // Called synchronously and without a null check, so the caller must supply it.
            onReadyToConnect(ipv4EndPoint, ipv6EndPoint);
        }

        private void OnOfferFailedOnClient(Action onOfferFailed)
        {
            if (onOfferFailed != null) onOfferFailed();
            CleanUpEverything();
        }

        public void CleanUpEverything()
        {
            // The bridges are destroyed and TURN/STUN state revoked while iceController is still
            // set, because RevokePermissionsChannelsAndAllocation does nothing once it is null.
            DestroyBridges();
            RevokePermissionsChannelsAndAllocation();
            DraraNor.Ice.Controller iceControllerToDispose = iceController;
            iceController = null;
            System.Threading.Timer timer = null;
            if (iceControllerToDispose != null)
            {
                // A one-shot timer (period Infinite) disposes the controller about 20 ms later on
                // a timer thread and then disposes itself; when no controller is left, no timer is
                // created.
                timer = new System.Threading.Timer((object ob) =>
                {
                    if (iceControllerToDispose != null)
                    {
                        iceControllerToDispose.Dispose();
                        iceControllerToDispose = null;
                    }
                    timer.Dispose();
                    timer = null;
                }, null, 20, System.Threading.Timeout.Infinite);
            }
        }

        public void ConfigureStunController(Stun.Controller stunController)
        {
            // Assigning the handler replaces any earlier one, so configuring the same controller
            // twice has no further effect.
            stunController.multiplexedDataHandler = HandleIncomingData;
        }

        /// <summary>
        /// No-op after cleanup.
        /// </summary>
        public virtual void Update()
        {
            if (iceController != null)
                iceController.Update();
        }

        /// <summary>
        /// Used by the host; the IPv6 endpoint is set only when the OS supports IPv6 and the config
        /// enables it.
        /// </summary>
        public void SetLocalEndPoint(ushort port)
        {
            // Create a local endpoint to receive application communications on
            applicationEndPoint = new IPEndPoint(IPAddress.Loopback, port);
            if (Socket.OSSupportsIPv6 && iceController.iceConfig.enableIPv6)
            {
                applicationEndPointIPv6 = new IPEndPoint(IPAddress.IPv6Loopback, port);
            }
        }

        public void HandleIncomingData(AttributeData data, IPEndPoint source, bool fromRelay)
        {
            if (applicationEndPoint == null && applicationEndPointIPv6 == null)
            {
                // This happens all the time on the client because we don't call SetLocalEndPoint for convenienc, so don't log it 
            }
            else
            {
                // The source must match a stored remote or dual-stack endpoint exactly, address
                // and port.
                bool foundPeerIP = bridgeByPeer.TryGetValue(source, out Bridge bridge);

                if (foundPeerIP)
                {
                    // IPv6 is preferred when available; sending from the bridge socket makes the
                    // application see the bridge's own endpoint as the sender.
                    if (applicationEndPointIPv6 != null && bridge.socketIPv6 != null && iceController.iceConfig.enableIPv6)
                    {
                        data.SendTo(bridge.socketIPv6, applicationEndPointIPv6);
                    }
                    else if (applicationEndPoint != null && bridge.socket != null)
                    {
                        data.SendTo(bridge.socket, applicationEndPoint);
                    }
                    else
                    {
                        Logger.Log("No application end point that matches supported socket address families.", Logger.Level.Error);
                    }
                }
                else
                {
                    Logger.Log("No bridge found for peer: " + source + ". This may happen during connection and disconnection, and is safe to ignore. If it happens at other times it may be a bug.", Logger.Level.Info);
                }
            }
        }

        /// <summary>
        /// Completion callback of each bridge socket's receive loop: it ends the receive, forwards
        /// any data, then re-arms the receive with a fresh BridgeState, so each socket has one
        /// receive outstanding at a time.
        /// </summary>
        public void HandleOutgoingData(IAsyncResult result)
        {
            BridgeState state = (BridgeState)result.AsyncState;
            PaddedBuffer buffer = state.buffer;
            Bridge bridge = state.bridge;
            Socket socket = state.socket;

            var len = 0;

            try
            {
                // The socket's address family picks the holder and the application endpoint field
                // to update.
                if (socket.LocalEndPoint.AddressFamily == AddressFamily.InterNetwork)
                {
                    // must use reference to receivedFrom here, hence temp object
                    len = socket.EndReceiveFrom(result, ref receivedFrom);
                    applicationEndPoint = (IPEndPoint)receivedFrom;
                }
                else if (iceController.iceConfig.enableIPv6)
                {
                    // must use reference to receivedFrom here, hence temp object
                    len = socket.EndReceiveFrom(result, ref receivedFromIPv6);
                    applicationEndPointIPv6 = (IPEndPoint)receivedFromIPv6;
                }
            }
            catch (ObjectDisposedException)
            {
                // A disposed socket ends the loop without re-arming.
                return;
            }
            catch (SocketException ex)
            {
                // ConnectionReset is ignored and MessageSize (a datagram larger than the buffer)
                // is logged; both fall through to keep receiving, while other errors end the loop
                // for this socket.
                if (ex.SocketErrorCode == SocketError.ConnectionReset)
                {
                    // do nothing
                }
                else if (ex.SocketErrorCode == SocketError.MessageSize)
                {
                    Logger.Log("Receive buffer was too small. Data lost: " + ex.SocketErrorCode + "\n" + ex.StackTrace, Logger.Level.Fatal);
                    // keep receiving
                }
                else
                {
                    Logger.Log("Fatal socket exception: " + ex.SocketErrorCode + "\n" + ex.StackTrace, Logger.Level.Fatal);
                    return;
                }
            }
            catch (Exception ex)
            {
                Logger.Log("Fatal socket exception: " + ex.Message + "\n" + ex.StackTrace, Logger.Level.Fatal);
                return;
            }
            // A zero-length read, or an error that fell through, forwards nothing.
            if (len > 0)
            {
                SendOutgoing(bridge, len, buffer);
            }

            // keep receiving
            if (socket.LocalEndPoint.AddressFamily == AddressFamily.InterNetwork)
            {
                socket.BeginReceiveFrom(buffer.Array, buffer.Offset, buffer.Count, SocketFlags.None, ref receivedFrom, HandleOutgoingData, new BridgeState(bridge, buffer, socket));
            }
            else
            {
                socket.BeginReceiveFrom(buffer.Array, buffer.Offset, buffer.Count, SocketFlags.None, ref receivedFromIPv6, HandleOutgoingData, new BridgeState(bridge, buffer, socket));
            }
        }

        public virtual void SendOutgoing(Bridge bridge, int numBytesToSend, PaddedBuffer buffer)
        {
            // Data is dropped until the ICE session is COMPLETED.
            if (bridge.candidatePair.session.state != DraraNor.Ice.Session.State.COMPLETED)
                return;

            if (bridge.isRelay)
            {
                TurnExtension turn = bridge.stunController.GetExtension<TurnExtension>();
                turn.SendChannelMessage(buffer, numBytesToSend, bridge.candidatePair.remoteCandidate.transportEndPoint);
            }
            else
            {
                // The remote address is chosen to match the local socket's address family.
                bridge.stunController.SocketSend(buffer.Array, buffer.Offset, numBytesToSend, bridge.candidatePair.remoteCandidate.GetTransportEndPoint(bridge.stunController.localEndPoint.AddressFamily, false));
            }
        }

        public Bridge CreateBridge(CandidatePair selectedPair)
        {
            Stun.Controller stunController = selectedPair.localCandidate.stunController;
            bool isRelay = selectedPair.localCandidate.candidateType == CandidateType.RELAYED;

            ConfigureStunController(stunController);

            // The IPv6 socket is always created; when IPv6 is disabled it is never bound or armed,
            // and DestroyBridge only closes it.
            Bridge bridge = new Bridge
            {
                isRelay = isRelay,
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp),
                socketIPv6 = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp),
                stunController = stunController,
                candidatePair = selectedPair
            };

            // Port 0 lets the OS choose a free port; the chosen endpoint is read back from
            // LocalEndPoint for the map keys.
            bridge.socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            if (iceController.iceConfig.enableIPv6)
            {
                bridge.socketIPv6.Bind(new IPEndPoint(IPAddress.IPv6Loopback, 0));
            }

            try
            {
                PaddedBuffer buffer = bridge.outgoingBufferIPv4;
                BridgeState state = new BridgeState(bridge, buffer, bridge.socket);
                // If starting the receive throws, the socket is closed and nulled, and the bridge
                // is still created; later code checks for null.
                bridge.socket.BeginReceiveFrom(buffer.Array, buffer.Offset, buffer.Count, SocketFlags.None, ref receivedFrom, HandleOutgoingData, state);
            }
            catch (Exception)
            {
                bridge.socket.Close();
                bridge.socket = null;
            }

            if (iceController.iceConfig.enableIPv6)
            {
                try
                {
                    PaddedBuffer bufferV6 = bridge.outgoingBufferIPv6;
                    BridgeState state = new BridgeState(bridge, bufferV6, bridge.socketIPv6);
                    bridge.socketIPv6.BeginReceiveFrom(bufferV6.Array, bufferV6.Offset, bufferV6.Count, SocketFlags.None, ref receivedFromIPv6, HandleOutgoingData, state);
                }
                catch (Exception)
                {
                    bridge.socketIPv6.Close();
                    bridge.socketIPv6 = null;
                }
            }

            // The indexer overwrites an existing entry for the same remote endpoint, where
            // OnConnectionReEstablished uses Add.
            bridgeByPeer[selectedPair.remoteCandidate.transportEndPoint] = bridge;
            if (selectedPair.remoteCandidate.transportEndPointDualStack != null)
            {
                bridgeByPeer[selectedPair.remoteCandidate.transportEndPointDualStack] = bridge;
            }
            Logger.Log("Adding bridge for peer " + selectedPair.remoteCandidate.transportEndPoint + " and " + selectedPair.remoteCandidate.transportEndPointDualStack, Logger.Level.Debug);

            if (bridge.socket != null)
            {
                bridgeByClientEndPoint[(IPEndPoint)bridge.socket.LocalEndPoint] = bridge;
                Logger.Log("Bridge endpoint: " + bridge.socket.LocalEndPoint, Logger.Level.Debug);
            }
            if (bridge.socketIPv6 != null && iceController.iceConfig.enableIPv6)
            {
                bridgeByClientEndPoint[(IPEndPoint)bridge.socketIPv6.LocalEndPoint] = bridge;
                Logger.Log("Bridge endpoint: " + bridge.socketIPv6.LocalEndPoint, Logger.Level.Debug);
            }

            return bridge;
        }

        /// <summary>
        /// A null bridge is ignored. The stun controller must have a TurnExtension, because its
        /// result is used without a check.
        /// </summary>
        public void DestroyBridge(Bridge bridge)
        {
            if (bridge != null)
            {
                TurnExtension turn = bridge.stunController.GetExtension<TurnExtension>();
                turn.RevokeChannel(bridge.candidatePair.remoteCandidate.transportEndPoint);
                bridge.stunController.RevokeBinding(
                    bridge.candidatePair.remoteCandidate.transportEndPoint,
                    bridge.candidatePair.localCandidate.baseCandidate.transportEndPoint);

                bridgeByPeer.Remove(bridge.candidatePair.remoteCandidate.transportEndPoint);
                if (bridge.candidatePair.remoteCandidate.transportEndPointDualStack != null)
                    bridgeByPeer.Remove(bridge.candidatePair.remoteCandidate.transportEndPointDualStack);

                if (bridge.socket != null)
                {
                    bridgeByClientEndPoint.Remove((IPEndPoint)bridge.socket.LocalEndPoint);
                    bridge.socket.Close();
                    bridge.socket = null;
                }
                // The IPv6 key is removed only when IPv6 is enabled, matching how CreateBridge
                // registered it.
                if (bridge.socketIPv6 != null && iceController.iceConfig.enableIPv6)
                {
                    bridgeByClientEndPoint.Remove((IPEndPoint)bridge.socketIPv6.LocalEndPoint);
                }
                // Null-conditional, because CreateBridge may already have nulled the IPv6 socket.
                bridge.socketIPv6?.Close();
                bridge.socketIPv6 = null;
            }
        }

        public void RevokePermissionsChannelsAndAllocation()
        {
            if (iceController != null)
            {
                // The lock is held for the whole loop, so other code taking the same lock cannot
                // change the collection while it is revoked.
                lock (iceController.candidateStunControllersLock)
                {
                    foreach (var stunController in iceController.candidateStunControllers)
                    {
                        TurnExtension turn = stunController.GetExtension<TurnExtension>();
                        turn.RevokeAllChannels();
                        turn.RevokeAllPermissions();
                        turn.RevokeAllocation();

                        stunController.RevokeAllBindings();

                        stunController.openTransactions.CancelAllTransactions();
                    }
                }
            }
        }
        public void DestroyBridges()
        {
            // With both application endpoints null, HandleIncomingData drops peer data until an
            // endpoint is set again.
            applicationEndPoint = null;
            applicationEndPointIPv6 = null;
            foreach (KeyValuePair<IPEndPoint, Bridge> kvp in bridgeByPeer)
            {
                kvp.Value.Dispose();
            }
            bridgeByPeer.Clear();
            // The client-endpoint map holds the same bridges, so it is only cleared.
            bridgeByClientEndPoint.Clear();
        }

        /// <summary>
        /// Only the managed path does anything; with disposing false nothing is released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                CleanUpEverything();
            }
        }

        /// <summary>
        /// Repeated calls have no further effect: the maps are already empty and iceController is
        /// null, so no revoke or timer runs.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
    }
}
