/*
 * Runs a UDP STUN endpoint on one socket. It sends requests, indications and responses, and it
 * receives datagrams through a chain of asynchronous receives. Both directions go to a list of
 * pluggable extensions that parse, send and answer messages. Outgoing requests become transactions
 * in openTransactions, which retransmit through ReSend and finish in the success or error response
 * handlers. Remote credentials are keyed by endpoint triples and local ones by username, and the
 * unauthorized and alternate-server error handlers update them and re-send the request. A
 * successful bind starts a repeating timer that sends bind indications, and Dispose shuts
 * everything down under a lock that the receive loop also checks.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System;
using System.Threading;

namespace DraraNor.Stun {
	public sealed class Controller : IDisposable {

		/// <summary>
		/// This is two minutes in milliseconds (120000). QueueRebind subtracts the longest
		/// retransmission wait from it to get the refresh period.
		/// </summary>
		public const int BINDING_EXPIRATION_TIME = 2 * 60 * 1000; // 2 mins
		private Socket socket;

		public const uint COOKIE = 554869826; // 0x2112A442 in hex
		/// <summary>
		/// COOKIE_N is the cookie read back from network-order bytes. On a little-endian host the
		/// bytes 42 A4 12 21 are reversed to 21 12 A4 42, so COOKIE_N becomes 0x42A41221. On a
		/// big-endian host it equals COOKIE.
		/// </summary>
		public static readonly uint COOKIE_N;
		/// <summary>
		/// Both byte arrays start from the native bytes. The network array is replaced only on
		/// little-endian hosts, because big-endian native order already is network order.
		/// </summary>
		static Controller() {

			COOKIE_N = COOKIE;
			byte[] cookieNative = BitConverter.GetBytes(Controller.COOKIE);
			COOKIE_BYTES = new ReadOnlyByteArray(cookieNative);
			COOKIE_BYTES_N = new ReadOnlyByteArray(cookieNative);
			if(BitConverter.IsLittleEndian) {
				// A second array is reversed so that COOKIE_BYTES keeps the native order.
				byte[] cookieNetwork = BitConverter.GetBytes(Controller.COOKIE);
				Array.Reverse(cookieNetwork);
				COOKIE_BYTES_N = new ReadOnlyByteArray(cookieNetwork);
				COOKIE_N = BitConverter.ToUInt32(cookieNetwork, 0);
			}
			
	    }

		public static ReadOnlyByteArray COOKIE_BYTES; // native endianness
		public static ReadOnlyByteArray COOKIE_BYTES_N; // network endianness

		/// <summary>
		/// Created in the constructor with 6 and 4096. SendMessage takes one buffer per send and
		/// frees it after the attempt, and Dispose sets this field to null.
		/// </summary>
		public BufferPool bufferPool;
		/// <summary>
		/// A request is added here before it is sent, and it leaves through completion, error
		/// handling or a failed send.
		/// </summary>
		public readonly TransactionList<Message> openTransactions = new TransactionList<Message>();

		/// <summary>
		/// One buffer serves every receive. Only one receive is pending at a time, and the next one
		/// starts after ReceiveBytes returns, so the data is not overwritten while it is being
		/// processed.
		/// </summary>
		public byte[] receiveBuffer = new byte[4096];

		readonly AsyncCallback receiveCallback;

		/// <summary>
		/// Each EndReceiveFrom overwrites this with the sender. Its first value must have the
		/// socket's address family, which the constructor ensures.
		/// </summary>
		EndPoint remoteEndPoint;

		public readonly ControllerConfig config;

		public System.Threading.Timer bandwidthTimer;

		public readonly System.Net.IPEndPoint localEndPoint;
		/// <summary>
		/// The key is (remote endpoint, local endpoint, allocation). Tuple equality compares
		/// IPEndPoint values by address and port, so a lookup must use the same triple as the
		/// registration, including a null allocation.
		/// </summary>
		public Dictionary<Tuple<IPEndPoint, IPEndPoint, IPEndPoint>, Credentials> credentialsForEndPoint = new Dictionary<Tuple<IPEndPoint, IPEndPoint, IPEndPoint>, Credentials>();
		/// <summary>
		/// Keyed by username value; AddLocalCredentials replaces any entry with the same username.
		/// </summary>
		public Dictionary<string, Credentials> localCredentials = new Dictionary<string, Credentials>();

		readonly System.Action<string> onFatalError;
		/// <summary>
		/// When true, all logging in this class is skipped. A null config reads as false.
		/// </summary>
		bool suppressOutput { get { return config != null ? config.suppressOutput : false; } }

		readonly object bindingRefreshTimerLock = new object();
		/// <summary>
		/// Holds one refresh timer per (target, source) pair. Every access goes through
		/// bindingRefreshTimerLock.
		/// </summary>
		readonly Dictionary<Tuple<IPEndPoint, IPEndPoint>, System.Threading.Timer> bindingRefreshTimers = new Dictionary<Tuple<IPEndPoint, IPEndPoint>, System.Threading.Timer>();

		private readonly ExtensionList extensions = new ExtensionList();
		public object bandwidthLock = new object();
		public int bandwidthUsedThisSecond = 0;

        /// <summary>
        /// Dispose sets this once, under disposeLock. The receive path checks it before handling
        /// data and again before starting the next receive.
        /// </summary>
        private bool isDisposed = false;
        private object disposeLock = new object();




		public delegate void DataHandler(AttributeData data, IPEndPoint source, bool fromRelay);
		/// <summary>
		/// Receives datagrams that no extension claimed, wrapped as a Data attribute. The segment
		/// points into receiveBuffer, so a handler must copy any bytes it keeps after the call.
		/// </summary>
		public DataHandler multiplexedDataHandler;




		/// <summary>
		/// With no socket given, a new UDP socket is created and bound. A supplied socket must
		/// already be bound, because its LocalEndPoint is read and dereferenced below.
		/// </summary>
		public Controller (ControllerConfig config, Socket s = null, System.Action<string> onFatalError = null) {

			this.onFatalError = onFatalError;
			this.config = config;

			if(s == null) {

				// Create Socket
				AddressFamily preferredFamily = AddressFamily.InterNetwork;
				if(config.stunServerEndPoint != null) {
					// If we know what family the STUN server is, prefer to use that family!
					preferredFamily = config.stunServerEndPoint.AddressFamily;
				}

				socket = new Socket(preferredFamily, SocketType.Dgram, ProtocolType.Udp);
				// ReuseAddress is set before Bind, because the option only affects binds made
				// after it.
				socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
				
				// If setting the TTL fails, the socket keeps the system's default TTL.
				try {
					//Maximize TTL for sockets. Helps some routers forward the packets more reliably.
					socket.Ttl = 255;
				} catch(Exception) {}

				// Port 0 lets the operating system choose a free port. localEndPoint is read after
				// the bind, so it holds the real port.
				if(preferredFamily == AddressFamily.InterNetwork) {
					socket.Bind(new IPEndPoint(IPAddress.Any, 0));
				} else {
					socket.Bind(new IPEndPoint(IPAddress.IPv6Any, 0));
				}
				
				
			} else {

				socket = s;
			} 

			localEndPoint = socket.LocalEndPoint as System.Net.IPEndPoint;


			//load username and password from config, if exists
			if(config.stunServerEndPoint != null && !string.IsNullOrEmpty(config.username) && !string.IsNullOrEmpty(config.password)) {

				//TURN server.. don't know the distant realm, nonce, or hashKey yet.
				LongTermCredentials serverCredentials = new LongTermCredentials(config.username, config.password);
				// The hash key is computed now from username and password. Realm and nonce arrive
				// later in the server's challenge and are applied in
				// HandleErrorUnauthorizedRequest.
				serverCredentials.CalculateHashKey();
				// Stored under (server, local endpoint, null allocation), the triple that
				// ConstructBindRequest looks up for plain bind requests.
				AddRemoteCredentials(serverCredentials, config.stunServerEndPoint, localEndPoint);
			}

			// StunExtension is added first; more can be added later through AddExtension.
			AddExtension(new StunExtension());

			receiveCallback = new AsyncCallback(AsyncReceive);
			
			// BeginReceiveFrom needs an endpoint object of the socket's family. Any family other
			// than IPv4 or IPv6 stops construction with a SocketException.
			if(localEndPoint.AddressFamily == AddressFamily.InterNetwork) {
				remoteEndPoint = new IPEndPoint(IPAddress.None, 0);
			} else if (localEndPoint.AddressFamily == AddressFamily.InterNetworkV6) {
				remoteEndPoint = new IPEndPoint(IPAddress.IPv6None, 0);
			} else {
				throw new SocketException((int)SocketError.AddressFamilyNotSupported);
			}

			bufferPool = new BufferPool(6, 4096);


			// The receive starts last so the callback finds the extensions, pool and remote
			// endpoint already set. The buffer is also passed as the async state.
			socket.BeginReceiveFrom(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, ref remoteEndPoint, receiveCallback, receiveBuffer);
		}




		/// <summary>
		/// Replaces any credentials stored earlier for the same triple.
		/// </summary>
		public void AddRemoteCredentials(Credentials c, IPEndPoint endPoint, IPEndPoint from, IPEndPoint allocation = null) {
			Tuple<IPEndPoint, IPEndPoint, IPEndPoint> t = new Tuple<IPEndPoint, IPEndPoint, IPEndPoint>(endPoint, from, allocation);
			credentialsForEndPoint[t] = c;
		}
		
		/// <summary>
		/// Returns null unless the exact triple was registered.
		/// </summary>
		public Credentials GetRemoteCredentials(IPEndPoint endPoint, IPEndPoint from, IPEndPoint allocation = null) {
			Tuple<IPEndPoint, IPEndPoint, IPEndPoint> t = new Tuple<IPEndPoint, IPEndPoint, IPEndPoint>(endPoint, from, allocation);
			Credentials c = null;
			credentialsForEndPoint.TryGetValue(t, out c);
			return c;
		}

		public void AddLocalCredentials(Credentials c) {
			localCredentials[c.username.value] = c;
		}


		/// <summary>
		/// Serializes the message, copies it into a pooled buffer and sends it. Any exception makes
		/// the result false, and a failed request is also cancelled in openTransactions.
		/// </summary>
		public bool SendMessage(Message message, IPEndPoint target, IPEndPoint source) {

			BufferView messageBytes = new BufferView();
			message.Serialize(messageBytes);
			PoolBuffer sendBuffer = bufferPool.GetFreeBuffer();
            // The copy is limited to the pooled buffer's Count, and only messageLength bytes are
            // sent.
            int messageLength = (int)(messageBytes.CopyToArray(sendBuffer.Array, sendBuffer.Offset, sendBuffer.Count));

			if(!suppressOutput && Logger.logLevel == Logger.Level.Developer) {
				string logString = "Sending " +message.MessageMethod+" "+message.MessageClass;
				logString += " [" + NetworkUtil.ToByteString(message.TransactionID.ToArray()) + "]";
				if(localEndPoint != null) {
					logString += " from " + source;
				}
				logString += " to " + target;
				Logger.Log(logString, Logger.Level.Developer);
			}

            bool success = true;
			try {

				socket.SendTo(sendBuffer.Array, sendBuffer.Offset, messageLength, SocketFlags.None, target);
			} catch(ObjectDisposedException) {
                success = false;
			} catch(SocketException s) {
				switch(s.SocketErrorCode) {
					
					// These two errors are logged at Developer level and all other socket errors
					// at Error level. Either way the send counts as failed.
					case SocketError.AddressNotAvailable:
					case SocketError.NetworkUnreachable:
						
						// Ignore Address Not Available error -- most commonly when final redirect does not get back to us, even though we've already hole punched.
						if(!suppressOutput) Logger.Log("Socket can not send "+localEndPoint+" -> "+target, Logger.Level.Developer);
						break;
					default:
						if(!suppressOutput) Logger.Log("Failed to send over socket: "+localEndPoint+" -> "+target +"\n"+ s.Message, Logger.Level.Error);
						break;
				}
                success = false;
			} catch (Exception z){
				if(!suppressOutput) Logger.Log("Some unknown exception: " + z.Message + "\n" + z.StackTrace, Logger.Level.Error);
                success = false;
            }

            // The buffer goes back to the pool on every outcome.
            sendBuffer.Free();

            if (!success)
            {
                //remove from open transactions
                if (message.MessageClass == MessageClass.Request)
                {
                   openTransactions.CancelTransaction(message, true);
                }
            }

            return success;
		}
		
		/// <summary>
		/// Sends bytes that are already encoded. Errors are logged and swallowed, and nothing tells
		/// the caller whether the send worked. A closed socket is ignored without logging.
		/// </summary>
		public void SocketSend(byte[] data, int offset, int count, IPEndPoint destination) {
			
			try {
				socket.SendTo(data, offset, count, SocketFlags.None, destination);
			} catch (ObjectDisposedException) {
				
			} catch (SocketException s) {
				if(!suppressOutput) Logger.Log("Socket exception while sending\n" + s.Message + "\n" + s.StackTrace, Logger.Level.Error);
			} catch (Exception e) {
				if(!suppressOutput) Logger.Log("Unknown exception while sending\n" + e.Message + "\n" + e.StackTrace, Logger.Level.Error);
			}
		}




		/// <summary>
		/// Finishes one receive, passes the datagram to ReceiveBytes and starts the next receive.
		/// NetworkReset and ConnectionReset count as zero bytes and the loop goes on. Any other
		/// error returns before re-arming, which ends the receive loop.
		/// </summary>
		void AsyncReceive(IAsyncResult result) {

			int bytes = 0;

			try {
				bytes = socket.EndReceiveFrom(result, ref remoteEndPoint);
			} catch(SocketException s) {

				//The remote host closed the connection. The error
                //code is WSAECONNRESET (10054). This error can occur
                //as the result of an earlier call to the SendTo method
                //when the remote socket is closed inadvertedly. The
                //WSARecvFrom function becomes aware that the remote host
                //is unreachable and completes the request with an error.
				if(s.SocketErrorCode == SocketError.NetworkReset) {

					if(!suppressOutput) Logger.Log("Network Reset (this may be harmless): " + s.SocketErrorCode + "\n" + s.StackTrace, Logger.Level.Warn);
					bytes = 0;
				} else if (s.SocketErrorCode == SocketError.ConnectionReset) {
					bytes = 0;
				} else {
					if(!suppressOutput) Logger.Log("Fatal socket error: " + s.SocketErrorCode + "\n" + s.StackTrace, Logger.Level.Fatal);
					return;
				}
				
			} catch(ObjectDisposedException) {
				return;
			} catch(Exception) {
				return;
            }

            // Checked under the lock, so no data is handled after Dispose has set the flag.
            lock (disposeLock)
            {
                if (isDisposed) return;
            }
            // A zero-byte result is not processed, but the receive is still re-armed below.
            if (bytes > 0) {
				ReceiveBytes(receiveBuffer, 0, bytes, remoteEndPoint as IPEndPoint, localEndPoint, false);
            }
			
			try {
                // The receive is re-armed inside disposeLock. Dispose sets the flag under the same
                // lock before closing the socket, so no receive can start on a socket that is
                // being closed.
                lock (disposeLock)
                {
                    if (isDisposed) return;
                    socket.BeginReceiveFrom(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, ref remoteEndPoint, receiveCallback, receiveBuffer);
                }
			} catch (ObjectDisposedException) {
				return;
			} catch(Exception e) {
				if(!suppressOutput) Logger.Log("Fatal socket error: " + e.Message + "\n" + e.StackTrace, Logger.Level.Fatal);
			}
		}



		void OnDoneWithBuffer(PoolBuffer buffer) {
			buffer.Free();
		}

		/// <summary>
		/// Handles bytes from the socket and relayed bytes, the latter marked by fromRelay.
		/// Extensions see them first, and bytes that ForEachAny reports as unhandled go to
		/// multiplexedDataHandler. Exceptions are logged at Fatal level and swallowed, so the
		/// receive loop continues.
		/// </summary>
		public void ReceiveBytes(byte[] buffer, int index, int count, System.Net.IPEndPoint source, System.Net.IPEndPoint receivedAt, bool fromRelay) {
            try
            {
                //let the extensions handle it first.
                bool success = extensions.ForEachAny(extension => extension.HandleReceive(buffer, index, count, source, receivedAt));
                // Dispose can run while the extensions are working, so the flag is checked again
                // before the fallback handler.
                lock (disposeLock)
                {
                    if (isDisposed) return;
                }
                if (!success)
                {
                    if (multiplexedDataHandler != null)
                    {

                        AttributeData data = new AttributeData(Turn.AttributeType.Data, new ArraySegment<byte>(buffer, index, count));
                        multiplexedDataHandler(data, source, fromRelay);
                    }
                    else
                    {
                        if (!suppressOutput) Logger.Log("no multiplexed handler " + receivedAt, Logger.Level.Warn);
                    }
                }
            }
			catch (Exception e)
            {
				if(!suppressOutput) {
					Logger.Log(e.Message + "\n" + e.StackTrace, Logger.Level.Fatal);
				}
            }
		}


		public void HandleResponse(Transaction<Message> transaction, Message response, System.Net.IPEndPoint source, System.Net.IPEndPoint receivedAt) {
			if(!suppressOutput) Logger.Log("Handle response from " + source + " at " + receivedAt, Logger.Level.Developer);
			// If ForEachAny returns false, the response is logged as belonging to an unknown or
			// finished transaction.
			bool success = extensions.ForEachAny(extension => extension.HandleResponse(transaction, response, source, receivedAt));
            lock (disposeLock)
            {
                if (isDisposed) return;
            }
            if (!success)
            {
                if (!suppressOutput) Logger.Log("Received response for unknown or already completed transaction.");
            }
		}


		/// <summary>
		/// Parses one message starting at bufferIndex and moves bufferIndex past it. bufferLength
		/// counts bytes from that start. Method and class are each taken from the first extension
		/// that returns non-null, and the method throws if none does.
		/// </summary>
		public Message ReadMessage(byte[] buffer, ref int bufferIndex, int bufferLength) {

			int startIndex = bufferIndex;

			MessageMethod method = extensions.ForEachUntilNotNull(extension => extension.CreateMessageMethod(buffer, startIndex));
			if(method == null) {
				throw new Exception("Unable to parse message method");
			}

			MessageClass messageClass = extensions.ForEachUntilNotNull(extension => extension.CreateMessageClass(buffer, startIndex));
			if(messageClass == null) {
				throw new Exception("Unable to parse message class");
			}


			// Steps over the two-byte type field that was decoded above. The MessageHeader
			// constructor reads on from there and moves bufferIndex further.
			bufferIndex += 2;
			MessageType messageType = new MessageType(messageClass, method);
			MessageHeader header = new MessageHeader(messageType, buffer, ref bufferIndex, bufferLength);

			

			List<Attribute> attributes = new List<Attribute>();
			// Reads attributes until the bytes consumed since startIndex reach bufferLength, with
			// each step adding GetSize. For example, if the type and header take 20 bytes of a
			// 32-byte message, attributes are read until 12 more bytes are consumed.
			while(bufferIndex - startIndex < bufferLength) {
				// The lambda can't capture the ref parameter bufferIndex, so its current value is
				// copied into a local first.
				int index = bufferIndex;
				Attribute a = extensions.ForEachUntilNotNull(extension => extension.CreateAttribute(buffer, index, header.transactionID));
				bufferIndex += a.GetSize();
				attributes.Add(a);
			}
			
			return new Message(header, attributes);
		}


		/// <summary>
		/// Disposes every refresh timer, so none of the bindings is refreshed any more.
		/// </summary>
		public void RevokeAllBindings() {
			lock(bindingRefreshTimerLock) {
				foreach (KeyValuePair<Tuple<IPEndPoint,IPEndPoint>,System.Threading.Timer> kv in bindingRefreshTimers) kv.Value.Dispose();
				bindingRefreshTimers.Clear();
			}
		}
		
		public void RevokeBinding(IPEndPoint target, IPEndPoint source) {
			// Null arguments are ignored, and a pair without a timer needs no action.
			if(target == null || source == null) return;
			lock(bindingRefreshTimerLock) {
				Tuple<IPEndPoint, IPEndPoint> t = new Tuple<IPEndPoint, IPEndPoint>(target, source);
				System.Threading.Timer bindingRefreshTimer = null;
				bindingRefreshTimers.TryGetValue(t, out bindingRefreshTimer);
				if(bindingRefreshTimer != null) {
					bindingRefreshTimer.Dispose();
					bindingRefreshTimers.Remove(t);
				}
			}
		}



		/// <summary>
		/// Only requests can be tracked. A value of -1 for an override means the config value is
		/// used: overrideRetransmissionCount 3 gives 3, while -1 gives
		/// config.maxRetransmissionCount. ReSend is passed in as the retransmit action.
		/// </summary>
		public Transaction<Message> AddTransaction(	Message message, 
													Action<Transaction<Message>> onComplete, 
                                                    Action<Transaction<Message>> onFail,     
                                                	IPEndPoint target, IPEndPoint source, 
													IPEndPoint associatedAllocation = null,
													int overrideRetransmissionCount = -1, int overrideTimeout = -1) {

			if(message.MessageClass != MessageClass.Request) {
				throw new Exception("Can not add Transaction for message types other than REQUEST");
			}


			// Custom Retransmission Count
			int retransmitCount = config.maxRetransmissionCount;
			if(overrideRetransmissionCount != -1) {
				//Custom retransmission count specified, use it.
				retransmitCount = overrideRetransmissionCount;
			}

			// Custom Transaction Timeout
			int timeout = config.defaultRetransmissionTimeout;
			if(overrideTimeout != -1) {
				//Custom timeout specified, use it.
				timeout = overrideTimeout;
			}

			Transaction<Message> transaction = new Transaction<Message>(this, source, target, message, 
			                                                            onComplete, ReSend, onFail, 
			                                                            timeout, retransmitCount);
			transaction.associatedAllocation = associatedAllocation;
			openTransactions.AddTransaction(transaction);
			return transaction;
		}
		
		public T GetExtension<T>() where T: IStunExtension {
			return extensions.GetExtension<T>();
		}
		
		/// <summary>
		/// The extension list also receives this controller.
		/// </summary>
		public void AddExtension(IStunExtension extension) {
			extensions.AddExtension(extension, this);
		}

		/// <summary>
		/// Targets config.stunServerEndPoint from localEndPoint. A response goes through
		/// OnBindComplete, which also schedules the refresh.
		/// </summary>
		public void SendBindRequest(Action<Transaction<Message>> onBindComplete, Action<Transaction<Message>> onBindError) {
			Message bindRequest = ConstructBindRequest(null, config.stunServerEndPoint, localEndPoint);
			SendRequest(bindRequest, config.stunServerEndPoint, localEndPoint, null, (Transaction<Message> t) => OnBindComplete(t, onBindComplete, onBindError), onBindError);
		}

		public void SendBindRequest(Action<Transaction<Message>> onBindComplete, Action<Transaction<Message>> onBindError, List<Attribute> attributes, IPEndPoint target, IPEndPoint source, int overrideMaxResend = -1) {
			Message bindRequest = ConstructBindRequest(attributes, target, source);
			SendRequest(bindRequest, target, source, null, (Transaction<Message> t) => OnBindComplete(t, onBindComplete, onBindError), onBindError, overrideMaxResend);
		}

		/// <summary>
		/// Returns null when no credentials exist for (target, source, null allocation). A null
		/// attributes list is replaced only on the path that adds credentials.
		/// </summary>
		public Message ConstructBindRequest(List<Attribute> attributes, IPEndPoint target, IPEndPoint source) {
			MessageType type = new MessageType(MessageClass.Request, MessageMethod.Bind);
			MessageHeader header = new MessageHeader(type);

			Credentials c = GetRemoteCredentials(target, source);
			if(c != null) {
				if(attributes == null) attributes = new List<Attribute>();
				Message.AddCredentials(c, header, attributes);
			} else {
				if(!suppressOutput) Logger.Log("Failed to find credentials for: " + source + " => " + target, Logger.Level.Fatal);
				return null;
			}
			return new Message(header, attributes);
		}

		/// <summary>
		/// A response with an error code goes to errorCallback. Otherwise the success callback runs
		/// and a refresh is queued for the request's destination and source pair. Both callbacks
		/// may be null.
		/// </summary>
		public void OnBindComplete(Transaction<Message> transaction, Action<Transaction<Message>> callback = null, Action<Transaction<Message>> errorCallback = null) {

			Message response = transaction.Response;
			var errorCode = response.GetErrorCode();
			if(errorCode != null) {
				errorCallback?.Invoke(transaction);
			} else {
				
				callback?.Invoke(transaction);
				QueueRebind(transaction.RequestDestination, transaction.RequestSource);
			}
			
		}
		
		/// <summary>
		/// Indications are not tracked. If no credentials are found, the indication is still sent,
		/// without them, after logging.
		/// </summary>
		public void SendBindIndication(IPEndPoint target, IPEndPoint source) {

			List<Attribute> attributes = new List<Attribute>();

			MessageType type = new MessageType(MessageClass.Indication, MessageMethod.Bind);
			MessageHeader header = new MessageHeader(type);

			Credentials c = GetRemoteCredentials(target, source);
			if(c != null) {
				Message.AddCredentials(c, header, attributes);
			} else {
				if(!suppressOutput) Logger.Log("Failed to find credentials for: " + localEndPoint + " => " + target, Logger.Level.Fatal);
			}
			
			Message bindRequest = new Message(header, attributes);
			Send(bindRequest, target, source);
		}
		
		
		
		public void QueueRebind(IPEndPoint target, IPEndPoint source){

			// For example, a 500 ms timeout and a multiplier of 16 give 120000 - 8000 = 112000 ms
			// between refreshes.
			int bindingExpirationTime = Controller.BINDING_EXPIRATION_TIME - config.defaultRetransmissionTimeout * config.finalRetransmissionTimeoutMultiplier;

			lock(bindingRefreshTimerLock) {
				
				if(bindingRefreshTimers == null) throw new ObjectDisposedException("bindingRefreshTimers");
				
				Tuple<IPEndPoint, IPEndPoint> t = new Tuple<IPEndPoint, IPEndPoint>(target, source);
				System.Threading.Timer bindingRefreshTimer = null;
				bindingRefreshTimers.TryGetValue(t, out bindingRefreshTimer);
				// Only the first success for a pair creates a timer. Later successes leave the
				// running timer alone. The timer first fires after one period and then every
				// period.
				if(bindingRefreshTimer == null) {
					
					bindingRefreshTimers[t] = new System.Threading.Timer((object obj) => {
						// Exceptions are caught here because one escaping a thread-pool timer
						// callback would end the process.
						try {
							SendBindIndication(target, source);
						} catch(Exception e) {
							if(!suppressOutput) Logger.Log(e.Message + "\n" + e.StackTrace, Logger.Level.Error);
						}
					}, null, bindingExpirationTime, bindingExpirationTime);
				}
			}
		}

		/// <summary>
		/// Retransmission sends the same request object again and restarts its timeout.
		/// </summary>
		public void ReSend(Transaction<Message> transaction) {

			_Send(transaction.request, transaction.RequestDestination, transaction.RequestSource);
			transaction.StartTimeout();
		}
		
		//takes over retransmission of this message until a SUCCESS response or an ERROR response is received.
		public Transaction<Message> SendRequest(Message message, 
                                                IPEndPoint target, IPEndPoint source, 
                                                IPEndPoint associatedAllocation = null, 
                                                Action<Transaction<Message>> onResponse = null, Action<Transaction<Message>> onFail = null, 
                                                int overrideMaxResend = -1, int overrideTimeout = -1) {

			// The transaction is registered before sending, so a response handled on the receive
			// callback finds it open.
			Transaction<Message> transaction = AddTransaction(message, onResponse, onFail, target, source, associatedAllocation, overrideMaxResend, overrideTimeout);
			if(transaction == null) return null;

			_Send(message, target, source);
			
			return transaction;
		}

        /// <summary>
        /// A request becomes a transaction and is returned. Any other message class is sent once
        /// and null is returned, as it is for a null message.
        /// </summary>
        public Transaction<Message> Send(Message message, IPEndPoint target, IPEndPoint source, IPEndPoint associatedAllocation = null, Action<Transaction<Message>> onResponse = null, Action<Transaction<Message>> onFail = null, int overrideMaxResend = -1, int overrideTimeout = -1) {

            if (message == null) return null;
            else if (message.MessageClass == MessageClass.Request)
            {
                return SendRequest(message, target, source, associatedAllocation, onResponse, onFail, overrideMaxResend,overrideTimeout);
            }
            else
            {
                _Send(message, target, source);
            }
            return null;
        }

		void _Send(Message message, IPEndPoint target, IPEndPoint source) {
			// Delivery is left to the first extension that accepts the message. The returned flag
			// is not used.
			bool handled = extensions.ForEachUntilTrue(extension => extension.Send(message, target, source));
		}

		public void HandleIndication(Message message, IPEndPoint source, IPEndPoint receivedAt) {

			bool wasCompleted = extensions.ForEachAny(extension => extension.HandleIndication(message, source, receivedAt));
			// Logged at Error level when ForEachAny reports that no extension handled the
			// indication.
			if(!wasCompleted) {
				if(!suppressOutput) Logger.Log("Unhandled Indication", Logger.Level.Error);
			}
		}

		public void HandleSuccessResponse(Transaction<Message> transaction, 
                                          Message response, 
                                          IPEndPoint source, IPEndPoint receivedAt) {

			// A null transaction throws. Otherwise the response goes to
			// openTransactions.CompleteTransaction with its source and receiving endpoint.
			if(transaction == null) {
				throw new Exception("Transaction ID does not match an open transaction.");
			}
			
			if(!suppressOutput) Logger.Log("Received "+transaction.request.MessageMethod+" SUCCESS RESPONSE [" + NetworkUtil.ToByteString(response.TransactionID.ToArray()) + "] from " + source + " at " + receivedAt, Logger.Level.Developer);
			openTransactions.CompleteTransaction(response, source, receivedAt);
		}
		
		public void HandleRequest(Message request, byte[] buffer, IPEndPoint source, IPEndPoint receivedAt) {
			if(!suppressOutput) Logger.Log("Received " + request.MessageMethod + " REQUEST [" + NetworkUtil.ToByteString(request.TransactionID.ToArray()) + "] from " + source + " at " + receivedAt, Logger.Level.Developer);
			bool handled = extensions.ForEachUntilTrue(extension => extension.HandleRequest(request, source, receivedAt));
			// Logged at Error level when ForEachUntilTrue reports that no extension handled the
			// request.
			if(!handled) {
				if(!suppressOutput) Logger.Log("Unhandled request.", Logger.Level.Error);
			}
		}


		public bool ValidateMessage(Message request, byte[] buffer) {


			// With no local credentials every message is accepted. Otherwise credentials must be
			// found through the extensions and must accept the message.
			if(localCredentials.Count == 0) return true;
			Credentials matchingCredentials = FindLocalCredentials(request);
			if(matchingCredentials == null) return false;
			return matchingCredentials.ValidateMessage(request, buffer);
		}

		
		public void HandleBindRequest(Message request, IPEndPoint source, IPEndPoint receivedAt) {

			//authentic message, sending success response.
			bool authentic = true;
			if(authentic) {
				SendBindSuccessResponse(source, receivedAt, request);
			} else {
				SendBindErrorResponse(source, receivedAt, request);
			}
		}


		Credentials FindLocalCredentials(Message request) {
			// Takes the first non-null result from the extensions and logs at Fatal level when
			// there is none.
			Credentials c = extensions.ForEachUntilNotNull(extension => extension.FindLocalCredentials(request));
			if(c == null) {
				if(!suppressOutput) Logger.Log("No credentials found", Logger.Level.Fatal);
			}
			return c;
		}
		
		public void SendBindSuccessResponse(IPEndPoint target, IPEndPoint receivedAt, Message request) {

			List<Attribute> attributes = new List<Attribute>();

			// Reports the requester's address and port as seen by this socket.
			var a = new AttributeXORMappedAddress(AttributeType.XORMappedAddress, (ushort)target.Port, target.Address);
			attributes.Add(a);

			// The response reuses the request's transaction ID so the requester can match it. It
			// is sent from receivedAt.
			MessageHeader h = new MessageHeader(new MessageType(MessageClass.SuccessResponse, MessageMethod.Bind), request.TransactionID);

			Message message = new Message(h, attributes);
			Send(message, target, receivedAt);
		}
		
		public void SendBindErrorResponse(IPEndPoint target, IPEndPoint receivedAt, Message request) {
			// Sends error code 401 with the text "Unauthorized".
			SendErrorResponse(MessageMethod.Bind, 401, "Unauthorized", target, receivedAt, request);
		}

		/// <summary>
		/// Builds a response with one error code attribute and the given transaction ID.
		/// </summary>
		public Message ConstructErrorResponse(MessageMethod method, ushort errorCode, string errorMessage, ReadOnlyByteArray transactionID) {

			MessageType type = new MessageType(MessageClass.ErrorResponse, method);
			MessageHeader responseHeader = new MessageHeader(type,transactionID);
			List<Attribute> attributes = new List<Attribute>{
				new AttributeErrorCode(AttributeType.ErrorCode, errorCode, errorMessage)
			};
            return new Message(responseHeader, attributes);
		}
		
		public void SendErrorResponse(MessageMethod method, ushort errorCode, string errorMessage, IPEndPoint target, IPEndPoint receivedAt, Message request) {
            Message response = ConstructErrorResponse(method, errorCode, errorMessage, request.TransactionID);
            Send(response, target, receivedAt);
		}
		
		

		

		
		/// <summary>
		/// Done when a response is received that contains an error code.
		/// </summary>
		/// <param name="response">Response.</param>
		/// <param name="source">Source.</param>
		/// <param name="receivedAt">Received at.</param>
		public void HandleErrorResponse(Transaction<Message> transaction, Message response, IPEndPoint source, IPEndPoint receivedAt) {
			AttributeErrorCode e = response.GetErrorCode();
			
			string logString = "Received " + response.MessageMethod + " ERROR RESPONSE ";
			logString += "[" + NetworkUtil.ToByteString(response.TransactionID.ToArray()) + "] ("+e.errorCode+"): "+e.errorMessage;
			if(!suppressOutput) Logger.Log(logString, Logger.Level.Developer);
			
            bool wasCompleted = false;
			// Each extension returns whether it handled the response and reports through success
			// whether the transaction is finished. wasCompleted ORs those reports.
			bool handled = extensions.ForEachAny(extension => {
                bool success = false;
				bool retVal = extension.HandleErrorResponse(transaction, response, source, ref success);
                wasCompleted |= success;
                return retVal;
            }); 
			// When no extension handled the response, the transaction is treated as finished after
			// logging.
			if(!handled) {
				wasCompleted = true;

				if(response != null) {

					AttributeErrorCode errorCode = response.GetErrorCode();
					
					if(errorCode != null) {
						if(!suppressOutput) Logger.Log("Unhandled error: " + errorCode.errorMessage, Logger.Level.Error);
					} else {
						if(!suppressOutput) Logger.Log("Unhandled error", Logger.Level.Error);
					}
				} else {
					if(!suppressOutput) Logger.Log("Unhandled error", Logger.Level.Error);
				}
			}
			
			// A finished transaction is completed with the flag true. Otherwise it is disposed and
			// cancelled, and a false result from CancelTransaction means no open entry was found.
			if(wasCompleted) {
				//was completed.
				openTransactions.CompleteTransaction(response, source, localEndPoint, true);
			} else {
				transaction.Dispose();
				bool shouldNotExist = openTransactions.CancelTransaction(response, false);
				if(!shouldNotExist) {
					if(!suppressOutput) Logger.Log("No transaction to remove, uh oh", Logger.Level.Error);
				}
			}
		}

		/// <summary>
		/// Copies the credentials to the alternate server's key and points
		/// config.stunServerEndPoint at that server, which the parameterless SendBindRequest also
		/// uses. It then re-sends the request with a fresh header and the same callbacks. Returns
		/// false after re-sending and true when no credentials are found.
		/// </summary>
		public bool HandleErrorAlternateServer(Transaction<Message> transaction, Message response, IPEndPoint source) {
			
			AttributeMappedAddress alternativeTurnServerAddress = response.GetAttribute<AttributeMappedAddress>(AttributeType.AlternateServer);
			
			IPAddress alternateServerIp = alternativeTurnServerAddress.IPAddress;
			IPEndPoint alternateServer = new System.Net.IPEndPoint(alternateServerIp, alternativeTurnServerAddress.port);
			Credentials serverCredentials = GetRemoteCredentials(source, transaction.RequestSource);
			if(serverCredentials == null) {
				if(!suppressOutput) Logger.Log("Failed to find credentials for: " + transaction.RequestSource + " => " + source, Logger.Level.Fatal);
				return true;
			}
			AddRemoteCredentials(serverCredentials, alternateServer, transaction.RequestSource, transaction.associatedAllocation);

			//Still send allocation request.
			config.stunServerEndPoint = alternateServer;
			
			ReadOnlyCollection<Attribute> c = transaction.request.attributes;
			MessageHeader h = new MessageHeader(transaction.request.MessageType);
			// The new list holds the same attribute objects as the original request.
			Message req = new Message(h, c.ToList());
			SendRequest(req, alternateServer, transaction.RequestSource, transaction.associatedAllocation, transaction.onComplete, transaction.onFail);
			
			return false;
		}

		/// <summary>
		/// Answers an unauthorized challenge. The realm and nonce from the response go into the
		/// stored long-term credentials, and the request is re-sent with retryCount + 1. Returns
		/// false for a missing or finished transaction and after re-sending, and true when it gives
		/// up.
		/// </summary>
		public bool HandleErrorUnauthorizedRequest(Transaction<Message> transaction, Message response, System.Net.IPEndPoint source) {

            if (transaction == null) {
				if(!suppressOutput) Logger.Log("Transaction ID does not match an open transaction.");
				return false;
			}

            if (transaction.IsComplete)
            {
                return false;
            }

			Message request = transaction.request;

			//don't resend forever if we keep failing authentication.
			if(request.GetUsername() != null) {
				// Applies only when the request carries a username. Copies with retryCount 0, 1 or
				// 2 are re-sent, and a rejected copy with retryCount 3 ends the retries.
				if(request.retryCount > 2){
					if(!suppressOutput) Logger.Log("Game ID not recognized or other authentication issue. Re-copy the Game ID from the dashboard on the DraraNor website to the DraraNorSetting asset: https://dashboard.example/dashboard", Logger.Level.Fatal);
                    return true;
				}
			}

			List<Attribute> c = request.attributes.ToList();
			
			

			Credentials serverCredentials = GetRemoteCredentials(transaction.RequestDestination, transaction.RequestSource, transaction.associatedAllocation);

            LongTermCredentials lt;
            // Accepts LongTermCredentials and any subclass of it.
            if (serverCredentials != null && (serverCredentials.GetType() == typeof(LongTermCredentials) || serverCredentials.GetType().IsSubclassOf(typeof(LongTermCredentials))))
            {
                lt = serverCredentials as LongTermCredentials;
            }
            else
            {
                if (!suppressOutput) Logger.Log("Server expects long term credentials that we don't have");
                return true;
            }
            // The stored object is changed in place, so later requests for the same triple sign
            // with this realm and nonce.
            lt.realm = response.GetRealm();
            lt.nonce = response.GetNonce();
            lt.CalculateHashKey();
            MessageHeader h = new MessageHeader(request.MessageType);
            
            Message.AddCredentials(lt, h, c);


            Message resend = new Message(h, c, request.retryCount + 1);
            // Send turns the copy into a new transaction and passes the old transaction's
            // maxRetransmissions as the override.
            Send(resend, transaction.RequestDestination, transaction.RequestSource, transaction.associatedAllocation, transaction.onComplete, transaction.onFail, transaction.maxRetransmissions);




            return false;
        }
        
		/// <summary>
		/// A second call returns at once. The flag is set first, under disposeLock, so the receive
		/// loop stops re-arming. Then the timers, transactions, extensions, pool and socket are
		/// released. Closing the socket ends the pending receive, whose callback returns on
		/// ObjectDisposedException.
		/// </summary>
		public void Dispose() {
            lock (disposeLock)
            {
                if (isDisposed) return;
                isDisposed = true;
                lock (bindingRefreshTimerLock)
                {
                    foreach (KeyValuePair<Tuple<IPEndPoint, IPEndPoint>, System.Threading.Timer> kv in bindingRefreshTimers)
                    {
                        kv.Value.Dispose();

                    }
                    bindingRefreshTimers.Clear();
                }
                if (bandwidthTimer != null)
                {
                    bandwidthTimer.Dispose();

                }
                bandwidthTimer = null;

				openTransactions.Dispose();
				
				extensions.Dispose();

                bufferPool.Dispose();
				bufferPool = null;

				multiplexedDataHandler = null;
                socket.Close();
                socket = null;
            }
		}
	}
}
