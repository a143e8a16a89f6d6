/*
 * Acts as the client side of TURN relaying, plugged into the STUN controller. It builds and sends
 * Allocate, Refresh, CreatePermission and ChannelBind requests to the relay server, wraps outgoing
 * peer traffic in Send indications or ChannelData frames, and unwraps Data indications and
 * ChannelData frames back into stunController.ReceiveBytes. A successful Allocate records the
 * relayed end points, registers credentials for them and starts a periodic refresh timer; a failed
 * refresh disposes that timer and passes the response to a connection-lost callback. Channel
 * numbers live in two mirrored dictionaries, channelByPeer for sending and peerByChannel for
 * receiving. Each bound channel and each permission gets its own refresh timer, keyed by the same
 * tuples, and every shared dictionary and timer has its own lock object.
 */
using System;
using System.Linq;
using System.Net;
using System.Collections.Generic;
using System.Threading;
using System.Net.Sockets;
using DraraNor.Stun;
using Attribute = DraraNor.Stun.Attribute;

namespace DraraNor.Turn
{
	/// <summary>
	/// The overridden hooks (CreateMessageMethod, CreateAttribute, HandleReceive, HandleIndication,
	/// HandleErrorResponse, Send) are the entry points for parsing and sending; the remaining
	/// public methods are called directly to allocate, bind, permit and send.
	/// </summary>
	public sealed class TurnExtension : IStunExtension
	{
		/// <summary>
		/// Permission refresh timers fire at this value minus the worst-case retransmission wait,
		/// so a refresh can finish its retries before the permission lapses.
		/// </summary>
		const int PERMISSION_EXPIRATION_TIME = 300000; // In milliseconds (5 mins)
		/// <summary>
		/// Channel bindings are refreshed every 10000 ms minus defaultRetransmissionTimeout ×
		/// finalRetransmissionTimeoutMultiplier; see QueueChannelBindRefresh.
		/// </summary>
		const int CHANNEL_EXPIRATION_TIME = 10000; // In milliseconds
		/// <summary>
		/// These are the inclusive bounds for the channel numbers this class assigns and accepts. A
		/// received frame whose first two bytes fall outside them is not treated as channel data.
		/// </summary>
		const int MIN_CHANNEL_NUMBER = 0x4000;
		const int MAX_CHANNEL_NUMBER = 0x7FFE;
		
		/// <summary>
		/// Used to hold onto the transaction to refresh the allocation
		/// in case an allocation request/refresh is already in progress when another one is requested.
		/// This will prevent multiple allocations from being sent at one time.
		/// </summary>
		Transaction<Message> allocationRefreshTransaction;
		
		/// <summary>
			/// Timer to automatically refresh the allocation.
		/// </summary>
		Timer allocationRefreshTimer;

		/// <summary>
		/// This controller's allocated end point on the relay server in normal IP network addressing.
		/// </summary>
		public IPEndPoint allocationEndPoint;
		/// <summary>
		/// This controller's dual stack allocated end point on the relay server.
		/// </summary>
		public IPEndPoint allocationEndPointDualStack;

		/// <summary>
		/// This is the explicit relay server end point. When it is null, the getter falls back to
		/// the controller's configured STUN server end point.
		/// </summary>
		IPEndPoint _turnServerEndPoint;
		public IPEndPoint TurnServerEndpoint {
			get {
				if( _turnServerEndPoint != null ) return _turnServerEndPoint;
				else if( stunController != null ) return stunController.config.stunServerEndPoint;
				else return null;
			}
			set {
				_turnServerEndPoint = value;
			}
		}

		/// <summary>
		/// key: contains all necessary information to identify a peer and thus a unique permission. 
		/// value: timer to refresh the permission
		/// </summary>
		Dictionary<Tuple<IPEndPoint, IPEndPoint, IPEndPoint, IPAddress>, Timer> peerPermissionRefreshTimer = 
			new Dictionary<Tuple<IPEndPoint, IPEndPoint, IPEndPoint, IPAddress>, Timer>();
		/// <summary>
		/// Guards peerPermissionRefreshTimer, whose tuple key is (source, target, relay end point,
		/// peer address), the order used by both QueuePermissionRefresh and RevokePermission.
		/// </summary>
		readonly object permissionRefreshTimerLock = new object();

		/// <summary>
		/// key: peer-relay endpoints
		/// value: timer to refresh channel
		/// </summary>
		Dictionary<Tuple<IPEndPoint, IPEndPoint, IPEndPoint>, Timer> channelRefreshTimer = 
			new Dictionary<Tuple<IPEndPoint, IPEndPoint, IPEndPoint>, Timer>();
		/// <summary>
		/// Guards channelRefreshTimer, keyed by (peer, TURN server, local end point) exactly like
		/// channelByPeer.
		/// </summary>
		readonly object channelRefreshTimerLock = new object();

		/// <summary>
		/// key: channel number, relay server address, local address
		/// value: peer addresss
		/// </summary>
		Dictionary<Tuple<int, IPEndPoint, IPEndPoint>, IPEndPoint> peerByChannel = 
			new Dictionary<Tuple<int, IPEndPoint, IPEndPoint>, IPEndPoint>();
		/// <summary>
		/// Guards peerByChannel, which HandleReceive queries with (channel, sender of the frame,
		/// local receiving end point), so the second slot must hold the TURN server end point as
		/// SendChannelBindRequest stored it.
		/// </summary>
		readonly object peerByChannelLock = new object();

		/// <summary>
		/// key: peer address, relay address, source address
		/// value: channel number
		/// </summary>
		Dictionary<Tuple<IPEndPoint, IPEndPoint, IPEndPoint>, int> channelByPeer = 
			new Dictionary<Tuple<IPEndPoint, IPEndPoint, IPEndPoint>, int>();
		/// <summary>
		/// Guards channelByPeer, used by Send and SendChannelMessage; an entry exists from the
		/// moment a ChannelBind is sent, before the server answers, and ForgetChannel removes it if
		/// a non-refresh bind fails.
		/// </summary>
		readonly object channelByPeerLock = new object();

		/// <summary>
		/// key: peer-relay endpoints
		/// </summary>
		Dictionary<Tuple<IPEndPoint, IPEndPoint, IPEndPoint>, Transaction<Message>> channelRefreshTransactions = new Dictionary<Tuple<IPEndPoint, IPEndPoint, IPEndPoint>, Transaction<Message>>();
		/// <summary>
		/// Guards channelRefreshTransactions, which keeps the latest refresh ChannelBind per tuple
		/// so ChannelBindRefresh does not start a second one while one is still open.
		/// </summary>
		readonly object channelRefreshTransactionsLock = new object();

		/// <summary>
		/// Last channel assigned in the cyclic channel generator.
		/// </summary>
		int lastAssignedChannel = MIN_CHANNEL_NUMBER-1;

		/// <summary>
		/// allocationRefreshTransactionLock serialises the check-and-send in
		/// AllocationRefreshRequest; allocationRefreshTimerLock guards creating, rescheduling and
		/// disposing allocationRefreshTimer.
		/// </summary>
		readonly object allocationRefreshTransactionLock = new object();
		readonly object allocationRefreshTimerLock = new object();

		/// <summary>
		/// Set back to 0 on every successful Allocate and every successful Refresh; no code in this
		/// class increments it.
		/// </summary>
		public int numConsecutiveTimesAllocationLost = 0;

		public TurnExtension( IPEndPoint turnServerEndpoint = null )
		{
			// Goes through the property setter, so passing null leaves the getter to fall back to
			// the controller's STUN server.
			TurnServerEndpoint = turnServerEndpoint;
		}

		/// <summary>
		/// Reads the raw method value with the STUN base parser and returns a TURN MessageMethod
		/// only for values MessageMethod.IsValidMethod accepts; null means this extension does not
		/// recognise the method.
		/// </summary>
		public override DraraNor.Stun.MessageMethod CreateMessageMethod( byte[] buffer, int bufferIndex )
		{
			ushort methodValue = DraraNor.Stun.MessageMethod.ParseMethodValue( buffer, bufferIndex );
			if( MessageMethod.IsValidMethod( methodValue ) )
			{
				return new MessageMethod( methodValue );
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Delegates all attribute parsing to the TURN AttributeType factory, passing the
		/// transaction ID through unchanged.
		/// </summary>
		public override Attribute CreateAttribute( byte[] buffer, int bufferIndex, ReadOnlyByteArray transactionID )
		{
			return AttributeType.CreateAttribute( buffer, bufferIndex, transactionID );
		}

		/// <summary>
		/// Tries to read the datagram as a ChannelData frame: a 2-byte channel number, a 2-byte
		/// payload length, then the payload. Returns false without claiming the bytes when the
		/// frame is too short, the channel is outside the assigned range, the length overruns the
		/// data, or no peer is mapped to that channel for this sender and local end point.
		/// </summary>
		public override bool HandleReceive( byte[] buffer, int index, int count, IPEndPoint remoteEndPoint, IPEndPoint receivedAt )
		{

			// Four bytes is the header size, so anything shorter cannot be channel data.
			if ( buffer.Length < 4 || count < 4 )
				return false;

			// A copy is advanced instead of index, so index still points at the frame start when
			// the payload offset is computed below.
			int indexTemp = index; // Temporary index used to retrieve channel and data length values in the buffer.
			ushort channel = NetworkUtil.ToUShort( buffer, ref indexTemp );
			if( channel < MIN_CHANNEL_NUMBER || channel > MAX_CHANNEL_NUMBER )
				return false;

			ushort dataLength = NetworkUtil.ToUShort( buffer, ref indexTemp );
			// Both bounds are needed: count limits the received datagram and buffer.Length limits
			// the array. Example with index 0 and count 104: a length of 100 passes, while 101 is
			// rejected.
			if( dataLength > count - 4 || dataLength > buffer.Length - ( index + 4 ) )
				return false;

			// Same layout SendChannelBindRequest stores on the receive side: channel, TURN server
			// end point (the frame's sender), local end point.
			Tuple<int, IPEndPoint, IPEndPoint> channelIDTuple = new Tuple<int, IPEndPoint, IPEndPoint>( channel, remoteEndPoint, receivedAt ); // Tuple used to encapsulate information for the dictionary.
			bool peerFound = false;
			IPEndPoint peer = null;
			lock ( peerByChannelLock )
			{
				peerFound = peerByChannel.TryGetValue( channelIDTuple, out peer );
			}
			if( !peerFound )
				return false;

			// Deal with dual stack addressing:
			IPEndPoint receivedAtDualStack = null;
			// Picks the relayed end point whose address family matches the peer, so the unwrapped
			// payload is reported as received on the IPv4 or IPv6 relay address the peer reached.
			if( allocationEndPoint != null && allocationEndPoint.AddressFamily == peer.AddressFamily )
			{
				receivedAtDualStack = allocationEndPoint;
			}
			else if( allocationEndPointDualStack != null && allocationEndPointDualStack.AddressFamily == peer.AddressFamily )
			{
				receivedAtDualStack = allocationEndPointDualStack;
			}
			else
			{
				// There is no allocation for the peer's address family.
				if( allocationEndPoint != null || allocationEndPointDualStack != null )
					throw new SocketException( (int)SocketError.AddressFamilyNotSupported );
				// Reached only when neither relayed end point is set: the frame is claimed and
				// dropped. If one is set but neither matches the peer's family, the
				// SocketException above is thrown instead.
				return true;
			}
			// Handle the remainder of the data recursively. Don't copy data.
			stunController.ReceiveBytes( buffer, index + 4, dataLength, peer, receivedAtDualStack, true );
			return true;
		}

		/// <summary>
		/// Builds an Allocate request asking for a UDP relay with the given lifetime and an
		/// additional IPv6 relayed address, plus the optional session GUID and the configured
		/// origin. Credentials are attached last by Message.AddCredentials, which receives the
		/// header and the full attribute list.
		/// </summary>
		public Message ConstructAllocateRequest( byte[] sessionGUID = null, int lifetime = 60, Credentials c = null )
		{
			List<Attribute> attributes = new List<Attribute>();

			AttributeProtocol requestedTransport = new AttributeProtocol( AttributeType.RequestedTransport, ProtocolType.Udp );
			attributes.Add( requestedTransport );
			AttributeInt lifetimeAttribute = new AttributeInt( AttributeType.Lifetime, lifetime );
			attributes.Add( lifetimeAttribute );
			AttributeAddressFamily additionalAddressFamily = new AttributeAddressFamily( AttributeType.AdditionalAddressFamily, AddressFamily.InterNetworkV6 );
			attributes.Add( additionalAddressFamily );
			if( sessionGUID != null )
			{
				AttributeRaw sessionGUIDAttribute = new AttributeRaw( AttributeType.SessionGUID, sessionGUID );
				attributes.Add( sessionGUIDAttribute );
			}

			MessageType messageType = new MessageType( MessageClass.Request, MessageMethod.Allocate );
			MessageHeader header = new MessageHeader( messageType, 0 );

			// Conditionally add the origin.
			if( !string.IsNullOrEmpty( stunController.config.origin ) )
			{
				AttributeString origin = new AttributeString( DraraNor.Stun.AttributeType.Origin, stunController.config.origin );
				attributes.Add( origin );
			}

			// Add credential attributes if a credential object was given.
			if( c != null )
			{
				Message.AddCredentials( c, header, attributes );
			}

			return new Message( header, attributes );
		}

		/// <summary>
		/// Sends the allocate request to the turn server.
		/// Returns the transaction of the request.
		/// NOTE: If this is successfull allocationEndPoint will be valid.
		/// </summary>
		public Transaction<Message> SendAllocateRequest( Action<Message> onSuccess, Action<Message> onFailure = null, Action<Message> onConnectionLost = null, byte[] sessionGUID = null, int lifetime = 60, int refreshTime = 30, int overrideMaxResend = -1, int overrideTimeout = -1)
		{
			// 1) Send Allocate_Req
			IPEndPoint target = TurnServerEndpoint;
            // Credentials must already be registered for (TURN server, local end point). Without
            // them nothing is sent and null is returned, so callers must handle a null
            // transaction.
            Credentials c = stunController.GetRemoteCredentials(target, stunController.localEndPoint);
			if( c == null )
            {
				Logger.Log( "Failed to find credentials for: " + stunController.localEndPoint?.ToString() + " => " + target?.ToString(), Logger.Level.Fatal );
                return null;
            }
            Message request = ConstructAllocateRequest( sessionGUID, lifetime, c );
			// On completion, OnAllocateComplete records the relayed addresses and starts
			// refreshing. On failure, onFailure receives t.Response, which can be null.
			return stunController.Send( request, target, stunController.localEndPoint, null,
				( Transaction <Message> t ) => OnAllocateComplete( t, refreshTime, onSuccess, onFailure, onConnectionLost ),
				( Transaction<Message> t ) => onFailure?.Invoke( t.Response ), overrideMaxResend, overrideTimeout );
		}

		/// <summary>
		/// Handles a completed Allocate. An error response goes to onFailure and nothing else
		/// changes. Otherwise it takes the relayed address in the local socket's family as
		/// allocationEndPoint and one in the other family as allocationEndPointDualStack. It then
		/// re-registers the request's credentials under each relayed end point and reports success
		/// before scheduling a rebind and the refresh timer.
		/// </summary>
		public void OnAllocateComplete( Transaction<Message> transaction, int refreshTime, Action<Message> onSuccess = null, Action<Message> onFailure = null, Action<Message> onConnectionLost = null )
		{
			Message response = transaction.Response;
			if( response.GetErrorCode() != null )
			{
				onFailure?.Invoke( response );
				return;
			}

			numConsecutiveTimesAllocationLost = 0;
			// The cast requires every XOR-RELAYED-ADDRESS attribute to have been parsed as
			// AttributeXORMappedAddress.
			var xmas = response.attributes.Where( a => a.attributeType == AttributeType.XORRelayedAddress ).Cast<AttributeXORMappedAddress>();
			AttributeXORMappedAddress xma = xmas.FirstOrDefault( a => a.addressFamily == stunController.localEndPoint.AddressFamily );
			// Precondition: the response carries a relayed address in the local socket's family.
			allocationEndPoint = xma.IPEndPoint;

			AttributeXORMappedAddress xmaDualStack = xmas.FirstOrDefault( a => a.addressFamily != stunController.localEndPoint.AddressFamily );
			if( xmaDualStack != null )
			{

				// An IPv6 loopback relayed address is ignored, which leaves any earlier
				// allocationEndPointDualStack value in place.
				if( !xmaDualStack.IPAddress.Equals( IPAddress.IPv6Loopback ) )
				{
					allocationEndPointDualStack = xmaDualStack.IPEndPoint;
				}
			}
			// Credentials are looked up by the request's destination and source, then stored again
			// with each relayed end point as the third key. This matches the three-part lookups in
			// SendRefreshRequest and SendChannelBindRequest.
			Credentials requestCredentials = stunController.GetRemoteCredentials( transaction.RequestDestination, transaction.RequestSource );
			stunController.AddRemoteCredentials( requestCredentials, transaction.RequestDestination, transaction.RequestSource, allocationEndPoint );
			if( allocationEndPointDualStack != null )
			{
				stunController.AddRemoteCredentials( requestCredentials, transaction.RequestDestination, transaction.RequestSource, allocationEndPointDualStack );
			}

			// onSuccess runs after allocationEndPoint and the credentials are in place, so it can
			// immediately send permissions or channel binds.
			onSuccess?.Invoke( response );

			// The server's granted lifetime, not the requested one, drives the refresh schedule;
			// the response must contain a LIFETIME attribute.
			int actualAllocationLifetime = response.GetAttribute<AttributeInt>( AttributeType.Lifetime ).value;
			stunController.QueueRebind( transaction.RequestDestination, transaction.RequestSource );
			// onConnectionLost becomes the refresh failure callback, and the first refresh is
			// delayed rather than sent immediately.
			QueueRefreshRequest( actualAllocationLifetime, refreshTime, transaction, onConnectionLost, false );
		}

		/// <summary>
		/// Starts or reschedules the single allocation refresh timer, with times in seconds
		/// converted to milliseconds. Example: a granted lifetime of 40 and refreshTime 30 gives 40
		/// / 2 = 20, so the timer fires after 20000 ms and then every 20000 ms. With
		/// sendImmediately set, the first tick is at 0.
		/// </summary>
		public void QueueRefreshRequest( int allocationLifetime, int refreshTime, Transaction<Message> transaction, Action<Message> onFailure = null, bool sendImmediately = false )
		{
			// Make sure the refresh time is at most half the allocation lifetime.
			if( refreshTime > allocationLifetime / 2 ) refreshTime = allocationLifetime / 2;

			// Make sure the previous transaction is done.
			if( transaction != null && transaction.Response == null )
			{
				transaction.Complete( null, null, null, false );
			}

			lock( allocationRefreshTimerLock )
			{
				// A later call only changes the period of the existing timer, which keeps the
				// lifetime and onFailure it captured when created. A new timer with new arguments
				// is made only after OnRefreshFailure or RevokeAllocation disposes the old one and
				// nulls the field.
				if( allocationRefreshTimer == null )
				{
					allocationRefreshTimer = new Timer( ( _ ) =>
						AllocationRefreshRequest( allocationLifetime, refreshTime, onFailure ),
						null, sendImmediately ? 0 : refreshTime * 1000, refreshTime * 1000 );
				}
				else
				{
					allocationRefreshTimer.Change( sendImmediately ? 0 : refreshTime * 1000, refreshTime * 1000 );
				}
			}
		}

		/// <summary>
		/// Called every interval of refreshTime set up after initial allocate request.
		/// </summary>
		/// <param name="allocationLifetime">Allocation lifetime.</param>
		/// <param name="refreshTime">Refresh time.</param>
		void AllocationRefreshRequest( int allocationLifetime, int refreshTime, Action<Message> onFailure = null)
		{
			// Runs on a timer thread. If the previous refresh transaction is still open, this tick
			// is skipped rather than sending a second Refresh.
			try
			{
				lock( allocationRefreshTransactionLock )
				{
					if( allocationRefreshTransaction == null || allocationRefreshTransaction.IsComplete )
					{
						// SendRefreshRequest returns null when there is no allocation or no
						// credentials; a null field lets the next tick try again.
						allocationRefreshTransaction = SendRefreshRequest( allocationLifetime, refreshTime, null, onFailure);
					}
				}
			}
			catch( Exception e )
			{
				// Exceptions are logged and swallowed so they do not escape on the timer's
				// thread-pool thread.
				Logger.Log( e.Message + "\n" + e.StackTrace, Logger.Level.Error );
			}
		}

		/// <summary>
		/// Sends one individual refresh request. 
		/// </summary>
		/// <param name="lifetime">Lifetime.</param>
		/// <param name="refreshTime">Refresh time.</param>
		/// <param name="onSuccess">Callback.</param>
		public Transaction<Message> SendRefreshRequest( int lifetime = 60, int refreshTime = 30, Action<Message> onSuccess = null, Action<Message> onFailure = null )
		{
			// lifetime -1 omits the LIFETIME attribute, 0 asks the server to delete the allocation
			// (as RevokeAllocation uses it), and other values are requested as given. Returns null
			// without sending when there is no allocation or no credentials for (TURN server,
			// local end point, allocationEndPoint).
			if( allocationEndPoint == null ) return null;


			List<Attribute> attributes = new List<Attribute>();

			if( lifetime != -1 )
			{
				AttributeInt lifetimeAttribute = new AttributeInt( AttributeType.Lifetime, lifetime );
				attributes.Add( lifetimeAttribute );
			}

			MessageType messageType = new MessageType( MessageClass.Request, MessageMethod.Refresh );
			MessageHeader header = new MessageHeader( messageType, 0 );

			IPEndPoint target = TurnServerEndpoint;
			Credentials c = stunController.GetRemoteCredentials( target, stunController.localEndPoint, allocationEndPoint);
			if( c != null )
			{
				Message.AddCredentials( c, header, attributes );
			}
			else
			{
				Logger.Log( "Failed to find credentials for: " + stunController.localEndPoint?.ToString() + " => " + target?.ToString(), Logger.Level.Fatal );
				return null;
			}
			Message refreshReqMessage = new Message( header, attributes  );

			// Retransmission count and timeout come from the allocation-specific config values.
			return stunController.Send( refreshReqMessage, target, stunController.localEndPoint, allocationEndPoint,
				( Transaction<Message> t ) => OnRefreshSuccess(refreshTime, t, onSuccess),
				( Transaction<Message> t ) => OnRefreshFailure( t, onFailure), stunController.config.maxAllocationRetransmissionCount, stunController.config.allocationRetransmissionTimeout );
		}

		/// <summary>
		/// Resets the lost counter and pushes the allocation timer's next tick a full refreshTime
		/// away from now, so periodic refreshes are spaced from the last success.
		/// </summary>
		void OnRefreshSuccess(int refreshTime, Transaction<Message> transaction, Action<Message> callback = null) 
		{
			numConsecutiveTimesAllocationLost = 0;
			lock( allocationRefreshTimerLock )
			{
				if( allocationRefreshTimer != null )
					allocationRefreshTimer.Change( refreshTime * 1000, refreshTime * 1000 );
			}

			if (callback == null)
				return;
			callback.Invoke(transaction.Response);
		}

		/// <summary>
		/// Logs why the refresh failed, disposes the allocation timer so no further refreshes are
		/// sent, disposes the failed transaction, and passes the possibly null response to the
		/// callback. For timer-driven refreshes, that callback is the onConnectionLost given to
		/// SendAllocateRequest.
		/// </summary>
		void OnRefreshFailure( Transaction<Message> transaction, Action<Message> callback = null )
		{
			Message response = transaction.Response;
			// A null response means no answer arrived; an error code means the server rejected the
			// refresh.
			if( response != null && response.GetErrorCode() != null )
			{
				if( response.GetErrorCode().errorCode == 441 ) // Allocation Mismatch
				{
					Logger.Log( "Allocation timed out on the relay server and will be replaced.", Logger.Level.Warn );
				}
				else
				{
					Logger.Log( "Failed to refresh allocation with error: " + response.GetErrorCode().errorMessage + ". Allocation is lost but we'll try and replace it.", Logger.Level.Warn );
				}
			}
			else
			{
				Logger.Log( "Allocation refresh timed out. Allocation may be lost but we'll try and recover it before replacing it with a new one.", Logger.Level.Info );
			}

			// Kill the refresh timer.
			lock (allocationRefreshTimerLock)
			{
				if (allocationRefreshTimer != null)
				{
					allocationRefreshTimer.Dispose();
				}
				// Nulling the field lets QueueRefreshRequest create a fresh timer for a
				// replacement allocation.
				allocationRefreshTimer = null;
			}

			lock (allocationRefreshTransactionLock)
			{
				if (transaction != null)
				{
					transaction.Dispose();
					transaction = null;
				}
			}

			callback?.Invoke( response );
		}

		/// <summary>
		/// Revokes the allocation and the binding to the STUN server.
		/// </summary>
		public void RevokeAllocation()
		{
			// A zero-lifetime Refresh is sent, and both relayed end points are cleared, only when
			// a refresh timer exists. Open Allocate requests are cancelled and the STUN binding is
			// revoked in every case.
			lock( allocationRefreshTimerLock )
			{
				if( allocationRefreshTimer != null )
				{
					// Send the deallocate request.
					SendRefreshRequest( 0 );
					// SendRefreshRequest runs while allocationRefreshTimerLock is held and still
					// needs allocationEndPoint, which is why the end points are cleared only
					// afterwards.
					if( allocationRefreshTimer != null ) 
					{
						allocationRefreshTimer.Dispose();
						allocationRefreshTimer = null;
					}
					allocationEndPoint = null;
					allocationEndPointDualStack = null;
				}
			}
			// The predicate matches every open transaction whose request is an Allocate, so
			// pending allocation attempts are cancelled too.
			stunController.openTransactions.CancelTransaction( ( Transaction<Message> t ) =>
			{
				MessageType type = t.request.header.messageType;
				return type.messageClass == MessageClass.Request && type.messageMethod == MessageMethod.Allocate;
			} );
			// The revoked binding is the one to the configured STUN server end point, which can
			// differ from TurnServerEndpoint after an Alternate Server redirect.
			stunController.RevokeBinding( stunController.config.stunServerEndPoint, stunController.localEndPoint );
		}

		// Bind a channel to a peer endpoint. Binds from this allocation's endpoint to the given peer endpoint.
		public Transaction<Message> SendChannelBindRequest( IPEndPoint peerEndPoint )
		{
			// Both convenience overloads bind through TurnServerEndpoint from the local end point,
			// with refreshing enabled.
			return SendChannelBindRequest( peerEndPoint, TurnServerEndpoint, stunController.localEndPoint, null, null );
		}

		public Transaction<Message> SendChannelBindRequest( IPEndPoint peerEndPoint, Action<Message> onSuccess, Action<Message> onFail )
		{
			return SendChannelBindRequest( peerEndPoint, TurnServerEndpoint, stunController.localEndPoint, onSuccess, onFail );
		}

		public Transaction<Message> SendChannelBindRequest( IPEndPoint peerEndPoint, IPEndPoint target, IPEndPoint source, Action<Message> onChannelBind, Action<Message> onFail, bool dontRefresh = false )
		{
			// The (peer, TURN server, local end point) tuple identifies a channel throughout
			// channelByPeer, channelRefreshTimer and channelRefreshTransactions.
			var channelTuple = new Tuple<IPEndPoint, IPEndPoint, IPEndPoint>( peerEndPoint, target, source );
			return SendChannelBindRequest( channelTuple, onChannelBind, onFail, dontRefresh );
		}

		/// <summary>
		/// Reserves a channel number for the tuple (reusing an existing one), records both
		/// directions of the mapping, then sends ChannelBind. With dontRefresh false, success
		/// starts the refresh timer, while failure or missing credentials forgets the mapping. With
		/// dontRefresh true, as ChannelBindRefresh uses it, neither happens, so the mapping
		/// survives a failed refresh.
		/// </summary>
		public Transaction<Message> SendChannelBindRequest( Tuple<IPEndPoint, IPEndPoint, IPEndPoint> channelTuple, Action<Message> onChannelBind, Action<Message> onFail, bool dontRefresh = false )
		{
			MessageType messageType = new MessageType( MessageClass.Request, MessageMethod.ChannelBind );

			List<Attribute> attributes = new List<Attribute>();
			// Set the peer's endpoint in the request.
			IPEndPoint peerEndPoint = channelTuple.Item1;
			IPEndPoint turnServerEndPoint = channelTuple.Item2;
			IPEndPoint localEndPoint = channelTuple.Item3;

			AttributeXORMappedAddress peerAddressAttribute = new AttributeXORMappedAddress( AttributeType.XORPeerAddress, (ushort)peerEndPoint.Port, peerEndPoint.Address );
			attributes.Add( peerAddressAttribute );

			// Conditionally add the origin.
			if( !string.IsNullOrEmpty( stunController.config.origin ) )
			{
				AttributeString origin = new AttributeString( DraraNor.Stun.AttributeType.Origin, stunController.config.origin );
				attributes.Add( origin );
			}

			int channel;
			// Give this peer a unique channel.
			Tuple<int, IPEndPoint, IPEndPoint> channelByIDTuple = null;
			lock( channelByPeerLock )
			{
				// An already assigned channel is reused, so a refresh sends the number the server
				// already holds for this peer.
				if( !channelByPeer.TryGetValue( channelTuple, out channel ) )
				{
					// Cyclically assign the next free channel in the valid range [0x4000 - 7FFE]
					channel = lastAssignedChannel + 1;
					// Numbers continue after the last assignment. Example: the first call gets
					// 0x3FFF + 1 = 0x4000, and after 0x7FFE the next candidate wraps back to
					// 0x4000.
					if( channel > MAX_CHANNEL_NUMBER ) channel = MIN_CHANNEL_NUMBER;

					int i = 0;
					// Skips numbers held by other tuples; each candidate is checked against all
					// values, and the search stops after 16382 steps.
					while( channelByPeer.Values.Contains( channel ) && i < 16382 )
					{
						channel++;
						if( channel > MAX_CHANNEL_NUMBER ) channel = MIN_CHANNEL_NUMBER;
						i++;
					}

					if( i == 16382 )
					{
						// The exception leaves the lock and propagates to the caller;
						// ChannelBindRefresh catches and logs it.
						throw new Exception( "All channels exhausted. That's a lot of peers." );
					}

					lastAssignedChannel = channel;
					channelByPeer[channelTuple] = channel;
				}
			}
			// The receive-side key uses the TURN server end point, matching the remoteEndPoint
			// HandleReceive sees for incoming ChannelData frames.
			channelByIDTuple = new Tuple<int, IPEndPoint, IPEndPoint>( channel, turnServerEndPoint, localEndPoint );
			lock( peerByChannelLock )
			{
				// This is written under a second lock, so briefly channelByPeer has the entry and
				// peerByChannel does not; frames arriving for the new channel in that gap make
				// HandleReceive return false.
				peerByChannel[channelByIDTuple] = peerEndPoint;
			}

			AttributeChannelNumber channelAttribute = new AttributeChannelNumber( AttributeType.ChannelNumber, (ushort)channel );
			attributes.Add( channelAttribute );

            MessageHeader header = new MessageHeader(messageType, 0);

            // Credentials keyed with allocationEndPoint are the ones OnAllocateComplete
            // registered, so this needs a completed allocation.
            Credentials c = stunController.GetRemoteCredentials(turnServerEndPoint, stunController.localEndPoint, allocationEndPoint);
            if (c != null)
            {
                Message.AddCredentials(c, header, attributes);
            }
            else
            {
                Logger.Log("No credentials found for: " + turnServerEndPoint?.ToString() + " on stun controller " + stunController.localEndPoint?.ToString(), Logger.Level.Error);
                // Nothing is sent, so unless this is a refresh the freshly reserved mapping is
                // removed again.
                if( !dontRefresh ) ForgetChannel( channelTuple, channelByIDTuple );
                return null;
            }

            Message request = new Message(header, attributes);

            return stunController.Send(request, turnServerEndPoint, stunController.localEndPoint, allocationEndPoint,
				( Transaction<Message> t ) =>
				{
					if( !dontRefresh ) 
					{
						// A repeated successful bind for the same tuple only reschedules the
						// existing timer.
						QueueChannelBindRefresh( channelTuple, channelByIDTuple );
					}
					onChannelBind?.Invoke( t.Response );
				}, 
				( Transaction<Message> t ) =>
				{
					if( !dontRefresh ) ForgetChannel( channelTuple, channelByIDTuple );
					onFail?.Invoke( t.Response );
				});
		}

		// A channel that was never bound: data to the peer goes in Send indications again.
		void ForgetChannel( Tuple<IPEndPoint, IPEndPoint, IPEndPoint> channelTuple, Tuple<int, IPEndPoint, IPEndPoint> channelByIDTuple )
		{
			// Each map is cleaned under its own lock, and the channel number becomes free again
			// for the search in SendChannelBindRequest.
			lock( channelByPeerLock )
			{
				channelByPeer.Remove( channelTuple );
			}
			lock( peerByChannelLock )
			{
				peerByChannel.Remove( channelByIDTuple );
			}
		}

		public void QueueChannelBindRefresh( Tuple<IPEndPoint, IPEndPoint, IPEndPoint> channelTuple, Tuple<int, IPEndPoint, IPEndPoint> channelIDTuple )
		{
			// Example: if defaultRetransmissionTimeout were 500 and
			// finalRetransmissionTimeoutMultiplier 4, the period would be 10000 − 2000 = 8000 ms.
			int refreshPeriod = CHANNEL_EXPIRATION_TIME - stunController.config.defaultRetransmissionTimeout * stunController.config.finalRetransmissionTimeoutMultiplier;
			lock( channelRefreshTimerLock )         	
			{
				Timer refreshTimer = null;
				channelRefreshTimer.TryGetValue( channelTuple, out refreshTimer );
				if( refreshTimer == null )
				{
					channelRefreshTimer[channelTuple] = new Timer( ( _ ) =>
						ChannelBindRefresh( channelTuple, channelIDTuple ),
						null, refreshPeriod, refreshPeriod );
				}
				else
				{
					// Change only reschedules; the callback keeps the tuples it captured when the
					// timer was created.
					refreshTimer.Change(refreshPeriod, refreshPeriod);
				}
			}
		}

		/// <summary>
		/// Called every time that the channel binding refresh timer fires. This function is responsible for detecting if this
		/// channel failed so that a new channel can be established to this peer.
		/// </summary>
		/// <param name="channelTuple">Peer, relay server and local end points.</param>
		/// <param name="channelIDTuple">Channel number, relay server and local end points.</param>
		void ChannelBindRefresh( Tuple<IPEndPoint, IPEndPoint, IPEndPoint> channelTuple, Tuple<int, IPEndPoint, IPEndPoint> channelIDTuple )
		{
			// Runs on a timer thread. A refresh ChannelBind is sent only if none is recorded for
			// the tuple or the recorded one has completed, and dontRefresh true keeps it from
			// touching the timer or the mappings.
			try
			{
				Transaction<Message> channelRefreshTransaction = null;
				lock( channelRefreshTransactionsLock )
				{
					if( !channelRefreshTransactions.TryGetValue( channelTuple, out channelRefreshTransaction ) || channelRefreshTransaction.IsComplete )
					{
						var t = SendChannelBindRequest( channelTuple,
							( Message r ) => OnChannelBindRefreshSuccess( channelTuple, channelIDTuple ),
							( Message r ) => OnChannelBindRefreshFailure( r, channelTuple, channelIDTuple ), true);
						// A null transaction (no credentials) is not stored, so the earlier
						// completed entry stays and the next tick retries.
						if( t != null ) channelRefreshTransactions[channelTuple] = t;
					}
				}
			}
			catch( Exception e )
			{
				Logger.Log( e.Message + "\n" + e.StackTrace, Logger.Level.Error );
			}
		}

		/// <summary>
		/// Nothing to do on success, because the timer already repeats at the fixed period set by
		/// QueueChannelBindRefresh.
		/// </summary>
		public void OnChannelBindRefreshSuccess( Tuple<IPEndPoint, IPEndPoint, IPEndPoint> channelTuple, Tuple<int, IPEndPoint, IPEndPoint> channelIDTuple )
		{
		}
		
		/// <summary>
		/// An error response stops refreshing through RevokeChannel, which disposes the timer but
		/// leaves channelByPeer and peerByChannel in place. A null response (timeout) leaves the
		/// timer running so the next tick retries.
		/// </summary>
		public void OnChannelBindRefreshFailure( Message response, Tuple<IPEndPoint, IPEndPoint, IPEndPoint> channelTuple, Tuple<int, IPEndPoint, IPEndPoint> channelIDTuple )
		{
			if( response != null && response.GetErrorCode() != null )
			{
				if( response.GetErrorCode().errorCode == 441 ) // Allocation Mismatch
				{
					Logger.Log( "Channel lost because allocation is lost. A new channel will be automatically bound when the allocation is replaced.", Logger.Level.Warn );
				}
				else
				{
					Logger.Log( "Channel bind refresh failed with error: " + response.GetErrorCode().errorMessage + ". Channel is lost.", Logger.Level.Warn );
				}
				RevokeChannel( channelTuple );
			}
			else
			{
				Logger.Log( "Channel bind refresh timed out, but will try again.", Logger.Level.Info );
			}
		}

		/// <summary>
		/// A null peer is ignored; otherwise the tuple is built with TurnServerEndpoint and the
		/// local end point, the same way the convenience bind overloads build it.
		/// </summary>
		public void RevokeChannel( IPEndPoint peerEndPoint)
		{
			if( peerEndPoint == null ) return;

			var channelTuple = new Tuple<IPEndPoint, IPEndPoint, IPEndPoint>( peerEndPoint, TurnServerEndpoint, stunController.localEndPoint );
			RevokeChannel( channelTuple );
		}

		/// <summary>
		/// Only the channel's refresh timer is stopped and removed; the channel number mappings and
		/// any stored refresh transaction remain.
		/// </summary>
		public void RevokeChannel( Tuple<IPEndPoint, IPEndPoint, IPEndPoint> tuple )
		{
			lock( channelRefreshTimerLock )
			{
				Timer t = null;
				bool contains = channelRefreshTimer.TryGetValue( tuple, out t );
				if( contains )
				{
					t.Dispose();
					channelRefreshTimer.Remove( tuple );
				}
			}
		}

		/// <summary>
		/// Disposes every channel refresh timer, then cancels the open refresh transactions, taking
		/// the two locks one after the other; channel number mappings are kept.
		/// </summary>
		public void RevokeAllChannels()
		{
			lock( channelRefreshTimerLock )
			{
				foreach( var item in channelRefreshTimer )
				{
					if( item.Value != null )
					{
						item.Value.Dispose();
					}
				}
				channelRefreshTimer.Clear();
			}

			lock( channelRefreshTransactionsLock )
			{
				foreach( var item in channelRefreshTransactions )
				{
					if( item.Value != null && !item.Value.IsComplete )
					{
						stunController.openTransactions.CancelTransaction( item.Value, false );
					}
				}
				channelRefreshTransactions.Clear();
			}
		}

		/// <summary>
		/// Passing null as relayEndPoint makes ConstructCreatePermissionMessage and
		/// QueuePermissionRefresh use allocationEndPoint.
		/// </summary>
		public void SendCreatePermissionRequest( IPAddress peerIP, Action<Message> onSuccess, Action<Message> onFail )
		{
			SendCreatePermissionRequest( peerIP, onSuccess, onFail, null, TurnServerEndpoint, stunController.localEndPoint );
		}

		/// <summary>
		/// Sends with relayEndPoint as the associated allocation. Success starts or reschedules the
		/// permission refresh timer unless dontRefresh is set, then calls onSuccess; failure passes
		/// the response to onFail.
		/// </summary>
		public void SendCreatePermissionRequest( IPAddress peerIP, Action<Message> onSuccess, Action<Message> onFail, IPEndPoint relayEndPoint, IPEndPoint target, IPEndPoint source, bool dontRefresh = false, int overrideMaxResend = -1 )
		{
			Message request = ConstructCreatePermissionMessage( peerIP, relayEndPoint, target, source );
			stunController.Send( request, target, source, relayEndPoint,
				( Transaction<Message> t ) =>
				{
					if( !dontRefresh )
					{
						QueuePermissionRefresh( peerIP, relayEndPoint, target, source );
					}
					onSuccess?.Invoke( t.Response );
				},
				( Transaction<Message> t ) =>
				{
					onFail?.Invoke( t.Response );
				}, overrideMaxResend );
		}

		/// <summary>
		/// Permissions are per IP address, so XOR-PEER-ADDRESS is built with port 0.
		/// </summary>
		public Message ConstructCreatePermissionMessage( IPAddress peerIP, IPEndPoint relayEndPoint, IPEndPoint target, IPEndPoint source )
		{
			MessageType messageType = new MessageType( MessageClass.Request, MessageMethod.CreatePermission );

			List<Attribute> attributes = new List<Attribute>();
			AttributeXORMappedAddress peerAddressAttribute = new AttributeXORMappedAddress( AttributeType.XORPeerAddress, 0, peerIP );
			attributes.Add( peerAddressAttribute );

			// An explicit relayed end point is sent as XOR-RELAYED-ADDRESS. Otherwise no relayed
			// attribute is added, and only the credential lookup below uses allocationEndPoint.
			if( relayEndPoint != null )
			{
				AttributeXORMappedAddress relayEndPointAttribute = new AttributeXORMappedAddress( AttributeType.XORRelayedAddress, (ushort)relayEndPoint.Port, relayEndPoint.Address );
				attributes.Add( relayEndPointAttribute );
			}
			else
			{
				relayEndPoint = allocationEndPoint;
			}

			// Conditionally add the origin.
			if( !string.IsNullOrEmpty( stunController.config.origin ) )
			{
				AttributeString origin = new AttributeString( DraraNor.Stun.AttributeType.Origin, stunController.config.origin );
				attributes.Add( origin );
			}

			// Add local credentials.
			MessageHeader header = new MessageHeader( messageType, 0 );
			Credentials c = stunController.GetRemoteCredentials( target, source, relayEndPoint );
			if( c != null )
			{
				Message.AddCredentials( c, header, attributes );
			}
			else
			{
				// Logged at the logger's default level; null is returned and no request is built.
				Logger.Log( "Credentials not found for " + source + " => " + target );
				return null;
			}

			return new Message( header, attributes );
		}

		/// <summary>
		/// A null relayEndPoint is replaced with allocationEndPoint before the key is built, so the
		/// key matches the one RevokePermission(peerIP) builds from allocationEndPoint.
		/// </summary>
		public void QueuePermissionRefresh( IPAddress peerAddress, IPEndPoint relayEndPoint, IPEndPoint target, IPEndPoint source )
		{
			lock( permissionRefreshTimerLock )
			{
				if( relayEndPoint == null ) relayEndPoint = allocationEndPoint;

				// Example: with the same hypothetical 500 × 4 retransmission window, permissions
				// would refresh every 300000 − 2000 = 298000 ms.
				int refreshPeriod = PERMISSION_EXPIRATION_TIME - stunController.config.defaultRetransmissionTimeout * stunController.config.finalRetransmissionTimeoutMultiplier;
				Timer refreshTimer = null;
				var tplt = new Tuple<IPEndPoint, IPEndPoint, IPEndPoint, IPAddress>( source, target, relayEndPoint, peerAddress );
				peerPermissionRefreshTimer.TryGetValue( tplt, out refreshTimer );
				if( refreshTimer == null )
				{
					peerPermissionRefreshTimer[tplt] = new Timer( ( obj ) =>
					{
						try
						{
							// Refresh sends pass no callbacks and leave dontRefresh false, so each
							// success calls QueuePermissionRefresh again, which finds this timer
							// and only reschedules it.
							SendCreatePermissionRequest( peerAddress, null, null, relayEndPoint, target, source);
						}
						catch( Exception e )
						{
							Logger.Log( e.Message + "\n" + e.StackTrace, Logger.Level.Error );
						}
					},
						null, refreshPeriod, refreshPeriod );
				}
				else
				{
					refreshTimer.Change( refreshPeriod, refreshPeriod );
				}
			}
		}

		public void RevokePermission( IPAddress peerIP)
		{
			RevokePermission( peerIP, allocationEndPoint, TurnServerEndpoint, stunController.localEndPoint );
		}

		public void RevokePermission( IPAddress peerIP, IPEndPoint relayEndPoint, IPEndPoint target, IPEndPoint source )
		{
			// Nothing is revoked without a peer or relay end point, and no message goes to the
			// server; only the local refresh timer is removed.
			if( peerIP == null || relayEndPoint == null ) return;

			lock( permissionRefreshTimerLock )
			{
				var tplt = new Tuple<IPEndPoint, IPEndPoint, IPEndPoint, IPAddress>( source, target, relayEndPoint, peerIP );
				if( peerPermissionRefreshTimer.ContainsKey( tplt ) )
				{
					peerPermissionRefreshTimer[tplt].Dispose();
					peerPermissionRefreshTimer.Remove( tplt );
				}
			}
		}

		/// <summary>
		/// Disposes and forgets every permission timer without sending anything to the server.
		/// </summary>
		public void RevokeAllPermissions()
		{
			lock( permissionRefreshTimerLock )
			{
				foreach( var item in peerPermissionRefreshTimer )
				{
					item.Value.Dispose();
				}
				peerPermissionRefreshTimer.Clear();
			}
		}

		public void SendData( byte[] data, int offset, int length, IPEndPoint peer )
		{
			SendData( data, offset, length, peer, TurnServerEndpoint, stunController.localEndPoint );
		}

		/// <summary>
		/// Wraps the payload as a DATA attribute over an ArraySegment of the caller's array, plus
		/// XOR-PEER-ADDRESS, and sends it as a Send indication to target with no credentials
		/// attached.
		/// </summary>
		public void SendData( byte[] data, int offset, int length, IPEndPoint peer, IPEndPoint target, IPEndPoint source)
		{
			List<Attribute> attributes = new List<Attribute>();

			AttributeData dataAttribute = new AttributeData( AttributeType.Data, new ArraySegment<byte>( data, offset, length ) );
			attributes.Add( dataAttribute );

			AttributeXORMappedAddress peerEndPointAttribute = new AttributeXORMappedAddress( AttributeType.XORPeerAddress, (ushort)peer.Port, peer.Address );
			attributes.Add( peerEndPointAttribute );

			MessageType messageType = new MessageType( MessageClass.Indication, MessageMethod.Send );
			MessageHeader header = new MessageHeader( messageType, 0 );

			Message sendIndication = new Message( header, attributes );
			stunController.Send( sendIndication, target, source);
		}

		/// <summary>
		/// Frames one payload as ChannelData: a 2-byte channel, a 2-byte length, the payload, then
		/// padding. Example: a 10-byte payload gives 14 framed bytes plus GetNumPaddingBytes(14)
		/// more, while the length field stays 10.
		/// </summary>
		public void SendChannelMessage( byte[] data, int offset, int length, IPEndPoint peer )
		{
			IPEndPoint target = TurnServerEndpoint;
			int channel = MIN_CHANNEL_NUMBER;
			lock( channelByPeerLock )
			{
				Tuple<IPEndPoint, IPEndPoint, IPEndPoint> channelByIDTuple = new Tuple<IPEndPoint, IPEndPoint, IPEndPoint>( peer, TurnServerEndpoint, stunController.localEndPoint );
				// Without a mapping for (peer, TURN server, local end point), the packet is
				// dropped after a warning.
				bool foundChannel = channelByPeer.TryGetValue( channelByIDTuple, out channel );
				if( !foundChannel )
				{
					Logger.Log( "No Channel for peer. This may happen if connection is lost while it is being re-established. Packets have been dropped", Logger.Level.Warn );
					return;
				}
			}
			int numPadding = Attribute.GetNumPaddingBytes( length + 4 );

			// A new byte array is zero-filled, so any padding bytes are sent as zeros.
			byte[] encapsulatedData = new byte[length + 4 + numPadding];

			int index = 0;
			byte[] channelBytes = NetworkUtil.GetBytes( (ushort)channel );
			Array.Copy( channelBytes, 0, encapsulatedData, index, 2 );
			index += 2;

			byte[] dataLengthBytes = NetworkUtil.GetBytes( (ushort)length );
			Array.Copy( dataLengthBytes, 0, encapsulatedData, index, 2 );
			index += 2;
			Array.Copy( data, offset, encapsulatedData, index, length );
			
			// Send the encapsulated data.
			stunController.SocketSend( encapsulatedData, 0, encapsulatedData.Length, target );
		}

		/// <summary>
		/// This variant writes the 4-byte header into the space just before buffer.Offset and sends
		/// header, payload and padding straight from buffer.Array. Example: with Offset 64, the
		/// header occupies bytes 60–63 and the send starts at 60. Padding bytes are whatever the
		/// array holds after the payload.
		/// </summary>
		public void SendChannelMessage( PaddedBuffer buffer, int numBytes, IPEndPoint peer )
		{
			IPEndPoint target = TurnServerEndpoint;


			int channel = MIN_CHANNEL_NUMBER;
			lock( channelByPeerLock )
			{
				Tuple<IPEndPoint, IPEndPoint, IPEndPoint> channelByIDTuple = new Tuple<IPEndPoint, IPEndPoint, IPEndPoint>( peer, TurnServerEndpoint, stunController.localEndPoint );
				bool foundChannel = channelByPeer.TryGetValue( channelByIDTuple, out channel );
				if( !foundChannel )
				{
					Logger.Log( "No channel for peer. This may happen if connection is lost while it is being re-established. Packets have been dropped: " + peer.ToString(), Logger.Level.Warn );
					return;
				}
			}
			int numPadding = Attribute.GetNumPaddingBytes( numBytes + 4 );

			int index = buffer.Offset - 4;
			if (index < buffer.UnpaddedOffset)
			{
				Logger.Log("No space before receive buffer to prepend channel message header.", Logger.Level.Error);
			}
			if( !( ( numBytes + numPadding ) < buffer.Count ) )
			{
				Logger.Log("No space at end of receive buffer to append required padding.", Logger.Level.Error);
			}

			byte[] channelBytes = NetworkUtil.GetBytes( (ushort)channel );
			Array.Copy( channelBytes, 0, buffer.Array, index, 2 );
			index += 2;

			byte[] dataLengthBytes = NetworkUtil.GetBytes( (ushort)numBytes );
			Array.Copy( dataLengthBytes, 0, buffer.Array, index, 2 );
			index += 2;

			// Send the encapsulated data.
			stunController.SocketSend( buffer.Array, buffer.Offset - 4, numBytes + 4 + numPadding, target );
		}

		/// <summary>
		/// Claims only indications whose method value is 7 and hands them to HandleData; every
		/// other indication returns false.
		/// </summary>
		public override bool HandleIndication( Message message, IPEndPoint remoteEndPoint, IPEndPoint receivedAt )
		{
			switch( (ushort)message.MessageMethod )
			{
				case 7: // Data
					HandleData( message, remoteEndPoint );
					return true;
				default:
					break;
			}

			return false;
		}

		/// <summary>
		/// Takes over sends whose source is one of the relayed end points and relays them through
		/// the TURN server, using a bound channel if channelByPeer has one for target and a Send
		/// indication otherwise. Any other source returns false so the message is not handled here.
		/// </summary>
		public override bool Send(Message message, IPEndPoint target, IPEndPoint source)
		{
			// Sometimes we see sends being done from the remote endpoint address.
			if( !source.Equals( allocationEndPoint ) && !source.Equals( allocationEndPointDualStack ) )
				return false;


			// If a message has a destination address that corresponds to an 
			// active channel, then using the Channel Data message instead of a Send 
			// indication allows the client to reduce the overhead of the message.

			// Be sure to send any operations through the TURN server and not in direct connection.

			// Serialize the message and send it over the UDP socket.
			if( Logger.logLevel == Logger.Level.Developer )
			{
				string toPrint = "Sending " + message.MessageMethod?.ToString() + " " + message.MessageClass?.ToString();
				toPrint += " [" + NetworkUtil.ToByteString( message.TransactionID.ToArray() ) + "]";
				if( stunController.localEndPoint != null )
				{
					toPrint += " from " + source.ToString();
				}
				toPrint += " to " + target.ToString();
				Logger.Log( toPrint, Logger.Level.Developer );
			}

			// The message is serialised into a plain byte array first, because both relay paths
			// take a byte array, offset and length.
			var bView = new BufferView();
			message.Serialize( bView );
			byte[] messageBytes = new byte[bView.Length];
			bView.CopyToArray( messageBytes, 0, -1 );

			// As per the spec, if we have a channel to the destination, send over it.
			bool foundChannel = false;
			// Only the existence of a channel is checked here; SendChannelMessage looks it up
			// again, so a channel forgotten in between causes a logged drop.
			lock( channelByPeerLock )
			{
				Tuple<IPEndPoint, IPEndPoint, IPEndPoint> channelByIDTuple = 
						new Tuple<IPEndPoint, IPEndPoint, IPEndPoint>( target, TurnServerEndpoint, stunController.localEndPoint );
				int channel;
				foundChannel = channelByPeer.TryGetValue( channelByIDTuple, out channel );
			}
			if( foundChannel )
			{
				// We have a channel.
				SendChannelMessage( messageBytes, 0, messageBytes.Length, target );
			}
			else
			{
				// Indicate that we want to send data to this peer (only if there was no channel available).
				SendData( messageBytes, 0, messageBytes.Length, target );
			}
			return true;
		}

		/// <summary>
		/// Unwraps a Data indication: the payload and XOR-PEER-ADDRESS become a datagram from the
		/// peer, received on the relayed end point of the same family, and are fed back into
		/// ReceiveBytes. Unlike HandleReceive, a family mismatch always throws, even when no
		/// allocation exists at all.
		/// </summary>
		void HandleData( Message message, IPEndPoint remoteEndPoint)
		{
			// Remove the relayed data encapsulation and call unencapsulated data receiver.
			AttributeData dataAttribute = message.GetAttribute<AttributeData>( AttributeType.Data );
			AttributeXORMappedAddress peerEndPointAttribute = message.GetAttribute<AttributeXORMappedAddress>( AttributeType.XORPeerAddress );

			// Convert the XOR mapped address to a normal IP end point.
			IPEndPoint peer = new IPEndPoint( peerEndPointAttribute.IPAddress, peerEndPointAttribute.port );
			
			byte[] data = dataAttribute.AsArray();

			IPEndPoint receivedAtDualStack = null;
			if( allocationEndPoint != null && allocationEndPoint.AddressFamily == peer.AddressFamily )
			{
				receivedAtDualStack = allocationEndPoint;
			}
			else if( allocationEndPointDualStack != null && allocationEndPointDualStack.AddressFamily == peer.AddressFamily )
			{
				receivedAtDualStack = allocationEndPointDualStack;
			}
			else
			{
				// There is no allocation for the peer's address family.
				throw new SocketException( (int)SocketError.AddressFamilyNotSupported );
			}
			// Handle the remainder of the data recursively. Don't copy data.
			stunController.ReceiveBytes( data, 0, data.Length, peer, receivedAtDualStack, true );
		}

		/// <summary>
		/// For TURN error codes, the return value says whether this extension handled the error and
		/// isComplete says whether the transaction counts as complete. 300 on an Allocate is
		/// redirected, 438 is resent with a fresh nonce, and 441 (any request) and 437 (Allocate
		/// only) complete the transaction here with the error response. Everything else, including
		/// 439 and 440, is left unhandled.
		/// </summary>
		public override bool HandleErrorResponse( Transaction<Message> transaction, Message message, IPEndPoint source, ref bool isComplete )
		{
			// Precondition: only called for messages carrying an ERROR-CODE, since errorAttribute
			// is used directly.
			AttributeErrorCode errorAttribute = message.GetErrorCode();
			switch( errorAttribute.errorCode )
			{
				case 300: // Alternate Server: Action has requested a change in which TURN server to make the request to.
					{
						if( transaction.request.MessageClass == MessageClass.Request
						&& transaction.request.MessageMethod == MessageMethod.Allocate )
						{
							// Returning true with isComplete false leaves completion to the resent
							// request, which reuses the original callbacks.
							isComplete = false;
							return HandleErrorAlternateServer( transaction, message, source );
						}
						else
						{
							return false;
						}
					}
				case 437:
					{
						if( transaction.request.MessageClass == MessageClass.Request && transaction.request.MessageMethod == MessageMethod.Allocate )
						{
							isComplete = false;
							// The error response completes the transaction here, so an Allocate's
							// completion callback, such as OnAllocateComplete, receives it and
							// routes it to onFailure.
							transaction.Complete( message, source, stunController.localEndPoint, false );
							return true;
						}
						else
						{
							isComplete = false;
							return false;
						}
					}
				case 438: // Stale Nonce
					{
						// HandleErrorStaleNonce's result becomes isComplete: false after a resend,
						// and true when the nonce cannot be refreshed.
						isComplete = HandleErrorStaleNonce( message, transaction );
						return true;
					}
				case 441: //  441 (Allocation Mismatch): Turn will throw this response if an Allocation_Refresh is given with 
						//	a lifetime attribute of 0 after it gets the refresh but before we can shut down the server.
					{
						isComplete = false;
						transaction.Complete( message, source, stunController.localEndPoint, false );
						return true;
					}
				case 439:
				case 440:
				default:
					isComplete = false;
					return false;
			}
		}

		/// <summary>
		/// Handles 300 on an Allocate: reads ALTERNATE-SERVER, copies the credentials known for the
		/// responding server to the new server, switches TurnServerEndpoint to it, and resends the
		/// same attributes with the original onComplete and onFail. Returns true even when no
		/// credentials are found, in which case nothing is resent.
		/// </summary>
		public bool HandleErrorAlternateServer( Transaction<Message> transaction, Message response, IPEndPoint source )
		{
			// 1) Change the end point that we are sending the STUN requests to.
			AttributeMappedAddress alternateServer = response.GetAttribute<AttributeMappedAddress>( DraraNor.Stun.AttributeType.AlternateServer );
			IPEndPoint newTarget = alternateServer.IPEndPoint;

			// a) Associate credentials with the official endpoint of the allocation we will soon have.
			Credentials c = stunController.GetRemoteCredentials( source, transaction.RequestSource );
			if( c == null )
			{
				Logger.Log( "Failed to find credentials for: " + transaction.RequestSource?.ToString() + " => " + source?.ToString(), Logger.Level.Fatal );
				return true;
			}
			// Registered before the resend, so the new request and the later OnAllocateComplete
			// lookup by RequestDestination find credentials for the new server.
			stunController.AddRemoteCredentials( c, newTarget, transaction.RequestSource, transaction.associatedAllocation );

			// 2) Resend the request to the new server with the same callbacks.
			TurnServerEndpoint = newTarget;
			var attributes = transaction.request.attributes;
			MessageHeader header = new MessageHeader( transaction.request.MessageType, 0 );
			// The attributes are copied into a new list under a freshly built header of the same
			// message type.
			Message request = new Message( header, attributes.ToList() );
			stunController.SendRequest( request, TurnServerEndpoint, transaction.RequestSource, transaction.associatedAllocation,
				transaction.onComplete, transaction.onFail );

			return true;
		}

		/// <summary>
		/// Resends a request after 438 Stale Nonce. The long-term credentials take the response's
		/// nonce and a recalculated hash key, then are re-added to a copy of the original
		/// attributes under a new header. Returns true only when long-term credentials are missing;
		/// it returns false after resending and when there is no transaction.
		/// </summary>
		bool HandleErrorStaleNonce( Message response, Transaction<Message> transaction )
		{
			if( transaction == null )
			{
				Logger.Log( "Transaction ID does not match an open transaction." );
				return false;
			}
			Message request = transaction.request;
			Logger.Log( "Stale Nonce. Resending " + request.MessageMethod?.ToString() + " REQUEST [" +
				NetworkUtil.ToByteString( request.TransactionID.ToArray() ) + "] with new nonce" );

			List<Attribute> attributes = request.attributes.ToList();
			Credentials c = stunController.GetRemoteCredentials( transaction.RequestDestination, transaction.RequestSource, transaction.associatedAllocation );
			// Accepts LongTermCredentials or any subclass, since the nonce and hash key belong to
			// that type.
			if( c == null || ( c.GetType() != typeof( LongTermCredentials ) && !c.GetType().IsSubclassOf( typeof( LongTermCredentials ) ) ) )
			{
				Logger.Log( "Can't handle stale nonce without long term credentials. We really shouldn't have even received this right?" );
				return true;
			}

			// update nonce
			LongTermCredentials ltc = (LongTermCredentials)c;
			ltc.nonce = response.GetNonce();
			// The hash key is recalculated after the nonce changes and before the credentials are
			// re-added to the request.
			ltc.CalculateHashKey();

			// Add the credentials again with the new nonce.
			MessageHeader header = new MessageHeader( request.MessageType, 0 );
			Message.AddCredentials( c, header, attributes );

			Message newRequest = new Message( header, attributes );
			// Only onComplete is passed, so the resent request carries no failure callback.
			stunController.Send( newRequest, transaction.RequestDestination, transaction.RequestSource, transaction.associatedAllocation, transaction.onComplete);
			return false;
		}

		public override int GetExtensionPriority()
		{
			return 500;
		}

		protected override void Dispose( bool disposing )
		{
			// Stops every permission, allocation and channel refresh timer, disposes the stored
			// channel refresh transactions, and clears allocationEndPoint so SendRefreshRequest no
			// longer sends. allocationEndPointDualStack and the channel number mappings stay as
			// they were.
			if( disposing )
			{
				foreach( var item in peerPermissionRefreshTimer )
					item.Value.Dispose();
				peerPermissionRefreshTimer.Clear();
				lock( allocationRefreshTimerLock )
				{
					if( allocationRefreshTimer != null ) allocationRefreshTimer.Dispose();
					allocationRefreshTimer = null;
				}

				allocationEndPoint = null;

				lock( channelRefreshTimerLock )
				{
					foreach( var item in channelRefreshTimer )
						item.Value.Dispose();
					channelRefreshTimer.Clear();
				}

				lock( channelRefreshTransactionsLock )
				{
					foreach( var item in channelRefreshTransactions )
						item.Value.Dispose();
					channelRefreshTransactions.Clear();
				}
			}
		}
	}
}
