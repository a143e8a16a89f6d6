/*
 * Drives ICE setup for one peer: it picks a relay server, binds a UDP socket for each usable local
 * address, and asks the relay for an allocation on each socket, which yields host,
 * server-reflexive and relayed candidates. The relay server comes either from pinging per-region
 * servers over IPv4 and IPv6 or from resolving the configured name. When gathering ends, the host
 * role reports the relayed address for matchmaking, and the client role creates or restarts a
 * session and sends an offer to the host's relay endpoint. Offers and answers reach HandleOffer
 * through the SDP extension, fill a session's remote candidates and start a 20 ms timer that runs
 * connectivity checks. Lost allocations are retried on the same server first, then on a newly
 * selected one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;
using System.Security.Cryptography;
using DraraNor.Sdp;
using DraraNor.Stun;
using DraraNor.Turn;
using System.Timers;

namespace DraraNor.Ice
{
	/// <summary>
	/// Owns one STUN controller per host candidate and the connectivity timer; Dispose releases
	/// both.
	/// </summary>
	public sealed class Controller : IDisposable
	{
		public static RNGCryptoServiceProvider RNG = new RNGCryptoServiceProvider();

		public IceConfig iceConfig = new IceConfig();

		/// <summary>
		/// Random per-instance ID whose bytes are sent in every allocate request, both the first
		/// ones and re-allocations.
		/// </summary>
		public Guid PeerGUID = Guid.NewGuid();


        //Host Candidates

        public List<Candidate> localHostCandidates = new List<Candidate>();

        public object localCandidatesLock = new object();
        /// <summary>
        /// Holds host, server-reflexive and relayed candidates together;
        /// EliminateRedundantCandidates assigns a new list to this field rather than editing the
        /// old one.
        /// </summary>
        public List<Candidate> localCandidates = new List<Candidate>();

		public object candidateStunControllersLock = new object();
		/// <summary>
		/// Torn down together by Dispose, or by OnUnRecoverableAllocationLoss when the initial
		/// allocation fails.
		/// </summary>
		public readonly List<DraraNor.Stun.Controller> candidateStunControllers = new List<DraraNor.Stun.Controller>();

        public SessionList sessions = new SessionList();

        /// <summary>
        /// Controller whose SDP extension sends answers and is pumped by Update; it is set to the
        /// primary candidate's controller once gathering finishes.
        /// </summary>
        public DraraNor.Stun.Controller sdpStunController;

        /// <summary>
        /// Candidate whose transport endpoint is put into answers and exposed through
        /// relayEndPoint; it is the primary candidate chosen after gathering.
        /// </summary>
        public Candidate sipRelayCandidate;

        public IPEndPoint relayEndPoint
        {
            get {
                if (sipRelayCandidate != null)
                    return sipRelayCandidate.transportEndPoint;
                return null;
            }
        }

		Random random = new Random();

		/// <summary>
		/// Chosen relay server for each address family; a null entry makes GatherHostCandidates
		/// skip every local address of that family.
		/// </summary>
		public IPEndPoint relayServerEndPointV4;
		public IPEndPoint relayServerEndPointV6;

		/// <summary>
		/// First relayed candidate after gathering, or the first server-reflexive one if there is
		/// none; it is replaced each time an allocation is re-established.
		/// </summary>
		Candidate primaryCandidate;

		/// <summary>
		/// Started by HandleOffer; each tick runs NextConnectivityCheck on a timer thread.
		/// </summary>
		readonly System.Timers.Timer connectivityCheckTimer;

		public ActionQueue actionQueue = new ActionQueue();

		public Action<CandidatePair> onCandidatePairSelected;
		readonly Action<string> onFatalError;
		readonly Action onOfferFailed;

		/// <summary>
		/// Random.Next excludes its upper bound, so the value lies in 1111..9998.
		/// </summary>
		public int controllerID;

		/// <summary>
		/// StartAsClient reads this to decide whether to start gathering, act at once, or wait for
		/// a gathering that is already running.
		/// </summary>
		enum GatheringState
		{
			NOT_STARTED,
            GATHERING_HOST_CANDIDATES,
			GATHERING_REFLEXIVE_AND_RELAY_CANDIDATES,
			DONE
		}
		GatheringState gatheringState = GatheringState.NOT_STARTED;
		/// <summary>
		/// Set by StartAsHost or StartAsClient and called with the primary candidate, both when
		/// gathering ends and when an allocation is re-established.
		/// </summary>
		Action<Candidate> afterGatheringLocalCandidates = null;

		public IPEndPoint sendOfferToThisAddressAfterGatheringLocalCandidates = null;

		/// <summary>
		/// Guards isFetchingRelayServerAddress and onFinishedPingingSTUNServers, which hand work
		/// over between the ping callbacks and the gathering or recovery code.
		/// </summary>
		object pingLock = new object();
		StunPinger ipv4Pinger;
		StunPinger ipv6Pinger;
		/// <summary>
		/// One-shot continuation: it is read and cleared under pingLock before it runs, so each
		/// assignment fires at most once.
		/// </summary>
		Action onFinishedPingingSTUNServers;
		bool isFetchingRelayServerAddress = false;

		bool isClient;
		bool isServer;

		/// <summary>
		/// Maps each pinged endpoint back to the full address list of its region, so that the
		/// winning region can supply a fresh random server.
		/// </summary>
		Dictionary<IPEndPoint, IPAddress[]> regionServerListByPingAddress = new Dictionary<IPEndPoint, IPAddress[]>();

		public Action<CandidatePair, CandidatePair> onConnectionReEstablished = null;

		/// <summary>
		/// Wraps the config's error callbacks through actionQueue, starts relay selection only when
		/// username, password, port and server address are all present, and creates the 20 ms check
		/// timer without starting it.
		/// </summary>
		public Controller(IceConfig config)
		{
			iceConfig = config;

			onFatalError = actionQueue.CreateActionWrapper<string>(config.onFatalError);
			onOfferFailed = actionQueue.CreateActionWrapper(config.onOfferFailed);

			if (config.username != null && config.password != null && config.icePort != 0 && !string.IsNullOrEmpty(config.iceServerAddress))
			{
				SelectTurnServerEndPoints();
			}
			else
			{
				// Without credentials no relay endpoint is chosen, so host gathering later skips
				// every address and no primary candidate results.
				Logger.Log("Missing credentials", Logger.Level.Fatal);
			}

			connectivityCheckTimer = new System.Timers.Timer(20);
			connectivityCheckTimer.Elapsed += NextConnectivityCheck;

			controllerID = random.Next(1111, 9999);
		}

		/// <summary>
		/// For the fixed auto-select server name, resolves every region's host name three times,
		/// keeps one random IPv4 and one random IPv6 endpoint per lookup, and races them through
		/// two pingers. Otherwise it resolves the configured name directly and runs any pending
		/// continuation at once. The exclude arguments drop endpoints whose address matches a relay
		/// that just failed.
		/// </summary>
		void SelectTurnServerEndPoints(IPEndPoint excludeIPv4 = null, IPEndPoint excludeIPv6 = null)
		{
			if (iceConfig.iceServerAddress == "auto.connect.relay.example")
			{
				lock (pingLock)
				{
					// Set before pinging starts so that GatherLocalCandidates defers itself until
					// AllPingsDone clears the flag.
					isFetchingRelayServerAddress = true;
				}

				List<IPEndPoint> serverList4 = new List<IPEndPoint>();
				List<IPEndPoint> serverList6 = new List<IPEndPoint>();

				// Three passes let each region add up to three random picks per family to the ping
				// lists; the picks may repeat.
				for (int j = 0; j < 3; j++)
				{
					// Index 0 of GeographicRegion is skipped; with five enum values, regions 1 to
					// 4 are resolved on each pass.
					for (int i = 0; i < Enum.GetValues(typeof(GeographicRegion)).Length; i++)
					{
						if (i == 0)
							continue;

						IPAddress[] list = null;

						// A failed lookup leaves list null, and that region is skipped for this
						// pass only.
						try
						{
							list = Dns.GetHostAddresses(RegionURL.FromRegion((GeographicRegion)i));
						}
						catch
						{
						}

						if (list == null)
							continue;

						var endpoints = SelectRandomEndPoints(list);

						if (endpoints.Item1 != null)
						{
							if (excludeIPv4 == null || !endpoints.Item1.Address.Equals(excludeIPv4.Address))
							{
								// An endpoint picked twice simply overwrites its map entry with
								// the latest region list.
								regionServerListByPingAddress[endpoints.Item1] = list;
								serverList4.Add(endpoints.Item1);
							}
						}

						if (endpoints.Item2 != null)
						{
							if (excludeIPv6 == null || !endpoints.Item2.Address.Equals(excludeIPv6.Address))
							{
								regionServerListByPingAddress[endpoints.Item2] = list;
								serverList6.Add(endpoints.Item2);
							}
						}
					}
				}

				ipv4Pinger = new StunPinger(serverList4, OnDonePingingIPv4, 0);
				ipv6Pinger = new StunPinger(serverList6, OnDonePingingIPv6, 33);
				// Needed because each ping callback enqueues AllPingsDone only when the other
				// pinger already exists and has finished.
				if (ipv4Pinger.isDonePinging && ipv6Pinger.isDonePinging) // the IPv4 pings may have ended before ipv6Pinger was set
					actionQueue.Enqueue(AllPingsDone);
			}
			else
			{
				IPAddress[] list = null;
				try
				{
					// Direct path: nothing is pinged, so isFetchingRelayServerAddress stays false
					// and gathering is never deferred.
					list = Dns.GetHostAddresses(iceConfig.iceServerAddress);

					var endpoints = SelectRandomEndPoints(list);

					relayServerEndPointV4 = endpoints.Item1;
					relayServerEndPointV6 = endpoints.Item2;
				}
				catch (Exception e)
				{
					// A failed lookup leaves both relay endpoints at their previous values.
					Logger.Log("Could not resolve the relay server " + iceConfig.iceServerAddress + ": " + e.Message, Logger.Level.Error);
				}

				// Runs a continuation that OnAllocationLost stored before calling this method, so
				// recovery goes on without waiting for pings.
				Action done = null;
				lock (pingLock)
				{
					done = onFinishedPingingSTUNServers;
					onFinishedPingingSTUNServers = null;
				}

				if (done == null)
					return;

				done();
			}
		}

        /// <summary>
        /// Either tuple item is null when the list has no address of that family; both endpoints
        /// use icePort.
        /// </summary>
        Tuple<IPEndPoint, IPEndPoint> SelectRandomEndPoints(IPAddress[] list)
        {
            var list4 = list.Where(address => address.AddressFamily == AddressFamily.InterNetwork);
            var list6 = list.Where(address => address.AddressFamily == AddressFamily.InterNetworkV6);

            var ep4 = GetRandomEndPoint(list4, iceConfig.icePort);
            var ep6 = GetRandomEndPoint(list6, iceConfig.icePort);

            return new Tuple<IPEndPoint, IPEndPoint>(ep4, ep6);
        }

        /// <summary>
        /// Ping callback for IPv4. It takes the winner's whole region list, filters it to IPv4 and
        /// picks a random server, which need not be the address that was pinged. A null winner
        /// keeps the current endpoint.
        /// </summary>
        void OnDonePingingIPv4(IPEndPoint closestAddress, long shortestRTT)
        {
			if (closestAddress != null)
			{
				var ipaddresslist = regionServerListByPingAddress[closestAddress];
				var list4 = ipaddresslist.Where(address => address.AddressFamily == AddressFamily.InterNetwork);

				var ep4 = GetRandomEndPoint(list4, iceConfig.icePort);

				relayServerEndPointV4 = ep4;
			}

			if (ipv6Pinger != null && ipv6Pinger.isDonePinging)
                actionQueue.Enqueue(AllPingsDone);
        }

        /// <summary>
        /// IPv6 counterpart of OnDonePingingIPv4.
        /// </summary>
        void OnDonePingingIPv6(IPEndPoint closestAddress, long shortestRTT)
        {
			if (closestAddress != null)
			{
				var ipaddresslist = regionServerListByPingAddress[closestAddress];
				var list6 = ipaddresslist.Where(address => address.AddressFamily == AddressFamily.InterNetworkV6);

				var ep6 = GetRandomEndPoint(list6, iceConfig.icePort);

				relayServerEndPointV6 = ep6;
			}

            if (ipv4Pinger != null && ipv4Pinger.isDonePinging)
                actionQueue.Enqueue(AllPingsDone);
        }

        /// <summary>
        /// Runs from the action queue. Both ping callbacks may enqueue it, so the null check on
        /// ipv4Pinger turns the second call into a no-op.
        /// </summary>
        void AllPingsDone()
        {
			if (ipv4Pinger == null) // done already
				return;

			if (ipv4Pinger != null)
				ipv4Pinger.Dispose();

			ipv4Pinger = null;

			if (ipv6Pinger != null)
				ipv6Pinger.Dispose();

			ipv6Pinger = null;

			// Fallback when neither family got a server: Next(1, Length) picks a random region
			// index from 1 to the last enum value.
			if (relayServerEndPointV4 == null && relayServerEndPointV6 == null)
			{
				Logger.Log("Something went wrong pinging relay servers. Choosing one at random", Logger.Level.Error);
				int i = random.Next(1, Enum.GetValues(typeof(GeographicRegion)).Length);
				var list = Dns.GetHostAddresses(RegionURL.FromRegion((GeographicRegion)i));
				var endpoints = SelectRandomEndPoints(list);

				relayServerEndPointV4 = endpoints.Item1;
				relayServerEndPointV6 = endpoints.Item2;
			}

			Action done = null;
			lock (pingLock)
			{
				// The flag is cleared and the continuation taken under one lock, so a
				// GatherLocalCandidates call either sees the flag and gets picked up here, or sees
				// it cleared and runs at once.
				isFetchingRelayServerAddress = false;

				done = onFinishedPingingSTUNServers;
				onFinishedPingingSTUNServers = null;
			}

			if (done != null)
			{
				done();
			}
		}

		/// <summary>
		/// Returns null for a null or empty sequence, otherwise a uniform pick. The sequence is
		/// enumerated by both Count calls and by ElementAt, which re-runs any Where filter behind
		/// it.
		/// </summary>
		IPEndPoint GetRandomEndPoint(IEnumerable<IPAddress> addresses, ushort port)
		{
			if (addresses == null || addresses.Count() == 0)
				return null;

			int randomIndex = random.Next(0, addresses.Count());
			IPAddress randomAddress = addresses.ElementAt(randomIndex);
			return new IPEndPoint(randomAddress, port);
		}

		/// <summary>
		/// Pumps the SDP extension of the current signalling controller and then the action queue;
		/// wrapped callbacks are queued on actionQueue, which this call updates.
		/// </summary>
		public void Update()
		{
			if (sdpStunController != null)
			{
				sdpStunController.GetExtension<DraraNor.Sdp.SDPExtension>().Update();
			}

			if (actionQueue != null)
				actionQueue.Update();
		}

		/// <summary>
		/// Reports a failed offer through the wrapped config callback.
		/// </summary>
		public void OnFailedToSelectCandidate(Transaction<Stun.Message> transaction)
		{
			Logger.Log("Candidate selection failed..that's not good", Logger.Level.Fatal);
			onOfferFailed();
		}

		/// <summary>
		/// Marks the controller as host, starts gathering and stores the wrapped callbacks. When
		/// gathering ends, OnGatheredCandidatesForHost reports the relayed candidate's address and
		/// port through onReadyForMatchmaking.
		/// </summary>
		public void StartAsHost(Action<string, ushort> onReadyForMatchmaking = null, Action<CandidatePair> onCandidatePairSelected = null, Action<CandidatePair, CandidatePair> onConnectionReEstablished = null)
		{
			isServer = true;
			isClient = false;

			Action<string, ushort> safeOnReadyForMatchmaking = actionQueue.CreateActionWrapper<string, ushort>(onReadyForMatchmaking);
			Action<CandidatePair> safeOnCandidatePairSelected = actionQueue.CreateActionWrapper<CandidatePair>(onCandidatePairSelected);
			Action<CandidatePair, CandidatePair> safeOnConnectionReEstablished = actionQueue.CreateActionWrapper<CandidatePair, CandidatePair>(onConnectionReEstablished);

			afterGatheringLocalCandidates = (relayCandidate) => OnGatheredCandidatesForHost(relayCandidate, safeOnReadyForMatchmaking);
			GatherLocalCandidates();

			this.onCandidatePairSelected = safeOnCandidatePairSelected;
			this.onConnectionReEstablished = safeOnConnectionReEstablished;
		}

		/// <summary>
		/// Can be called again after gathering: in the DONE state it re-runs the client step at
		/// once with the stored primary candidate and the new relay endpoint.
		/// </summary>
		public void StartAsClient(IPEndPoint relayEndPoint, Action<CandidatePair> onCandidatePairSelected, Action<CandidatePair, CandidatePair> onConnectionReEstablished)
		{
			isClient = true;
			isServer = false;

			Action<CandidatePair> safeOnCandidatePairSelected = actionQueue.CreateActionWrapper<CandidatePair>(onCandidatePairSelected);
			Action<CandidatePair, CandidatePair> safeOnConnectionReEstablished = actionQueue.CreateActionWrapper<CandidatePair, CandidatePair>(onConnectionReEstablished);

			this.onCandidatePairSelected = safeOnCandidatePairSelected;
			afterGatheringLocalCandidates = (primaryCandidate) => OnGatheredCandidatesForClient(primaryCandidate, relayEndPoint);
			this.onConnectionReEstablished = safeOnConnectionReEstablished;

			if (gatheringState == GatheringState.NOT_STARTED)
			{
				GatherLocalCandidates();
			}
			else if (gatheringState == GatheringState.DONE)
			{
				OnGatheredCandidatesForClient(primaryCandidate, relayEndPoint);
			}
			else // the gathering process has already been initialized. we'll just wait until it's done
			{

			}
		}

		public void FinalizeSession(Session session)
		{
			session.CleanUp(true);
		}

		/// <summary>
		/// Makes the given candidate's controller the signalling controller and reports its address
		/// and port. Exceptions are only logged, for example when gathering found no candidate and
		/// the argument is null.
		/// </summary>
		private void OnGatheredCandidatesForHost(Candidate relayCandidate, Action<string, ushort> onReadyForMatchmaking = null)
		{
			try
			{
				sdpStunController = relayCandidate.stunController;
				sipRelayCandidate = relayCandidate;

				onReadyForMatchmaking?.Invoke(relayCandidate.TransportAddress.ToString(), relayCandidate.TransportPort);
			}
			catch (Exception e)
			{
				Logger.Log(e.ToString());
			}
		}

		/// <summary>
		/// Reuses and restarts the session keyed by the host's relay endpoint, or creates a
		/// controlling one. It then registers that session's local ICE credentials on every local
		/// candidate's controller and sends the initial offer with the primary candidate as
		/// signalling candidate.
		/// </summary>
		void OnGatheredCandidatesForClient(Candidate primaryCandidate, IPEndPoint hostRelayEndPoint)
		{
			try
			{
				Session session = sessions.GetSessionByEndPoint(hostRelayEndPoint);

				if (session == null)
				{
					session = AddSession(hostRelayEndPoint, true);
				}
				else
				{
					session.Restart();
				}

				IceCredentials credentials = new IceCredentials(session.localUsernameFragment.ToString(), session.localPassword.ToString());
				// The hash key is computed once, before the same credentials object is shared by
				// all controllers.
				credentials.CalculateHashKey();
				lock (localCandidatesLock)
				{
					foreach (Candidate candidate in localCandidates)
					{
						candidate.stunController.AddLocalCredentials(credentials);
					}
				}

				sdpStunController = primaryCandidate.stunController;
				sipRelayCandidate = primaryCandidate;

                session.SendInitialOffer(onOfferFailed, hostRelayEndPoint);
            }
			catch (Exception e)
			{
                Logger.Log(e.Message + "\n" + e.StackTrace);
            }
		}

		/// <summary>
		/// Creates a non-controlling session for an incoming offer, seeds it with the remote
		/// fragment, password and default media address, and keys it by that address.
		/// </summary>
		private Session AddSession(DraraNor.Sdp.SdpMessage offer)
		{
			Session session = new Session(this, false);

			session.remoteUsernameFragment = offer.usernameFragment.ToString();
			session.remotePassword = offer.password.ToString();
			session.remoteDefaultMediaAddress = offer.defaultMediaAddress;

			sessions.AddSession(session, offer.defaultMediaAddress);

			return session;
		}

		/// <summary>
		/// Keys the new session by the given remote endpoint; the client path passes true for
		/// isControlling.
		/// </summary>
		private Session AddSession(IPEndPoint remoteEndPoint, bool isControlling)
		{
			Session session = new Session(this, isControlling);

			sessions.AddSession(session, remoteEndPoint);

			return session;
		}

        /// <summary>
        /// While relay selection pings are running, stores itself as the continuation and returns;
        /// AllPingsDone calls it again later. Host gathering is synchronous, and the reflexive and
        /// relay part runs on its own thread.
        /// </summary>
        public void GatherLocalCandidates()
        {
			lock (pingLock)
			{
				if (isFetchingRelayServerAddress)
				{
					onFinishedPingingSTUNServers = GatherLocalCandidates;
					return;
				}
			}

			GatherHostCandidates();
            GatherReflexiveAndRelayCandidates();
        }

        /// <summary>
        /// Binds one socket per usable local address and skips any address whose family has no
        /// chosen relay server. Simple mode takes the addresses of the machine's host name. The
        /// other mode walks the interfaces that are up and filters out addresses by
        /// duplicate-detection state, transience and IPv6 privacy.
        /// </summary>
        public void GatherHostCandidates()
		{
			gatheringState = GatheringState.GATHERING_HOST_CANDIDATES;

			if (iceConfig.useSimpleAddressGathering)
			{
				IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());

				foreach (IPAddress ip in host.AddressList)
				{
					if (ip.AddressFamily == AddressFamily.InterNetwork)
					{
						if (relayServerEndPointV4 == null)
							continue;
					}

					if (ip.AddressFamily == AddressFamily.InterNetworkV6)
					{
						// In simple mode an IPv6 address also needs enableIPv6.
						if (relayServerEndPointV6 == null || !iceConfig.enableIPv6)
							continue;
					}

					AddHostCandidate(ip);
				}
			}
			else
			{
				NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

				foreach (NetworkInterface networkInterface in networkInterfaces)
				{
					if (networkInterface.OperationalStatus != OperationalStatus.Up)
						continue;

					IPInterfaceProperties ipProperties = networkInterface.GetIPProperties();

					if (ipProperties == null)
						continue;

					UnicastIPAddressInformationCollection unicastAddresses = null;

					try
					{
						unicastAddresses = ipProperties.UnicastAddresses;
					}
					catch (Exception)
					{
					}

					if (unicastAddresses == null)
						continue;

					// True when the interface has any IPv6 address with a random suffix; global
					// IPv6 addresses without such a suffix are then skipped below.
					bool isPrivacyTurnedOn = false;
					try
					{
						isPrivacyTurnedOn = unicastAddresses.Any(ai => ai.Address.AddressFamily == AddressFamily.InterNetworkV6 && ai.SuffixOrigin == SuffixOrigin.Random);
					}
					catch (Exception)
					{
						// Means this is running on mono. We'll just have to ignore
					}

					foreach (UnicastIPAddressInformation address in unicastAddresses)
					{
						// If these properties throw, none of the filters in this block apply and
						// the address goes straight on to the family checks.
						try
						{
							// Only Preferred addresses pass; tentative, duplicate and deprecated
							// ones are skipped.
							if (address.DuplicateAddressDetectionState != DuplicateAddressDetectionState.Preferred)
								continue;

							if (address.IsTransient) // Transients have a "lifetime" on Win and Mac and last for "seconds." not good enough
								continue;

							// IPv6 Privacy Extensions are supported, but we want the network device to be managing its IP, not individual apps
							if (isPrivacyTurnedOn && IsGlobalIPv6(address.Address) && address.SuffixOrigin != SuffixOrigin.Random)
								continue;
						}
						catch (Exception)
						{
							// Means this is running on mono. We'll just have to ignore
						}

						if (address.Address.AddressFamily == AddressFamily.InterNetwork)
						{
							if (relayServerEndPointV4 == null)
								continue;
						}

						if (address.Address.AddressFamily == AddressFamily.InterNetworkV6)
						{
							if (relayServerEndPointV6 == null)
								continue;
						}

						if (!iceConfig.enableIPv6 && address.Address.AddressFamily == AddressFamily.InterNetworkV6)
						{
							continue;
						}

						AddHostCandidate(address.Address);
					}
				}
			}

			foreach (Candidate candidate in localHostCandidates)
			{
				Logger.Log("Found host candidate: " + candidate.ToString(), Logger.Level.Developer);
			}
		}

		/// <summary>
		/// Classifies the address by the first hex group of its text form. Loopback, site-local,
		/// fc/fd, fe80 to febf and a first group of 100 are non-global. Example: 2001:db8::1 gives
		/// 2001 = 8193, which lies outside 0xfe80..0xfebf, so the result is true; fe80::1 gives
		/// 65152, inside the range, so the result is false.
		/// </summary>
		public static bool IsGlobalIPv6(IPAddress address)
		{
			if (address.AddressFamily != AddressFamily.InterNetworkV6)
				return false;

			string ipString = address.ToString();

			if (ipString == "::1") // The localhost network
				return false;

			// RemoveEmptyEntries makes an address such as ::1234 yield 1234 instead of an empty
			// first group.
			string addressClass = ipString.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries)[0];

			if (address.IsIPv6SiteLocal)
				return false;

			// fc00::/7 Is reserved for ULAs. The prefix of the /7 is as follows:
			//      fc:   1111 1100
			//      fd:   1111 1101
			// All addresses in these ranges are not global, and must be filtered out.

			if (addressClass.Length >= 4 && addressClass.Substring(0, 2) == "fc")
				return false;

			if (addressClass.Length >= 4 && addressClass.Substring(0, 2) == "fd")
				return false;

			// Link-local
			// The range is fe80::/10 (unicast only)
			int addrClassInt = System.Convert.ToInt32(addressClass, 16);

			// Get the start of the range: 
			int rangeStart = Convert.ToInt32("fe80", 16);

			// The last address of fe80::/10 is febf:ffff:ffff:ffff:ffff:ffff:ffff:ffff
			int rangeEnd = Convert.ToInt32("febf", 16);

			if (addrClassInt >= rangeStart && addrClassInt <= rangeEnd)
				return false;

			if (addressClass == "100")
				return false;

			return true;
		}

		/// <summary>
		/// Binds a UDP socket to an ephemeral port on the address and builds a STUN controller
		/// aimed at the relay server of that family, with TURN, ICE and SDP extensions. It then
		/// records the result as a host candidate. Any bind error other than address-in-use closes
		/// the socket and returns without a candidate.
		/// </summary>
		void AddHostCandidate(System.Net.IPAddress address)
		{
			Socket socket = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);

			// Up to ten attempts; only AddressAlreadyInUse leads to another attempt.
			int bindAttemptsRemaining = 10;
			bool didBind = false;

			while (bindAttemptsRemaining > 0 && !didBind)
			{
				try
				{
					socket.Bind(new IPEndPoint(address, 0));
					didBind = true;
				}
				catch (System.Net.Sockets.SocketException e)
				{
					if (e.SocketErrorCode == SocketError.AddressAlreadyInUse)
					{
						didBind = false;
					}
					else
					{
						Logger.Log("Fatal socket error: " + e.SocketErrorCode.ToString() + "\n" + e.StackTrace, Logger.Level.Fatal);
						socket.Close();
						return;
					}
				}

				bindAttemptsRemaining--;
			}

			if (!didBind)
			{
				Logger.Log("Failed to bind socket", Logger.Level.Fatal);
				socket.Close();
			}
			else
			{
				IPEndPoint relayServerEndPoint;
				// Any family other than IPv4 or IPv6 throws, and at that point the socket is
				// already bound.
				if (address.AddressFamily == AddressFamily.InterNetwork)
					relayServerEndPoint = relayServerEndPointV4;
				else if (address.AddressFamily == AddressFamily.InterNetworkV6)
					relayServerEndPoint = relayServerEndPointV6;
				else
					throw new SocketException((int)SocketError.AddressFamilyNotSupported);

				// Config timeouts are in seconds and are converted to milliseconds; a
				// RequestTimeout of 0.5 gives 500.
				ControllerConfig controllerConfig = new ControllerConfig() {
					stunServerEndPoint = relayServerEndPoint,
					username = iceConfig.username,
					password = iceConfig.password,
					maxRetransmissionCount = 3,
					origin = iceConfig.origin,
					defaultRetransmissionTimeout = (int)(iceConfig.RequestTimeout * 1000),
					allocationRetransmissionTimeout = (int)(iceConfig.RelayRequestTimeout * 1000),
					maxAllocationRetransmissionCount = iceConfig.RelayRefreshMaxAttempts,
                };

				var stunController = new Stun.Controller(controllerConfig, socket, onFatalError);

				var turnExtension = new TurnExtension(relayServerEndPoint);

				stunController.AddExtension(turnExtension);
				stunController.AddExtension(new IceExtension(this));
				// HandleOffer receives the offers and answers that arrive on this socket.
				stunController.AddExtension(new DraraNor.Sdp.SDPExtension(HandleOffer));

				// The candidate is added to three collections: host candidates, all candidates and
				// the controller list.
				Candidate hostCandidate = Candidate.CreateHostCandidate(stunController);
				localHostCandidates.Add(hostCandidate);

				lock (localCandidatesLock)
				{
					localCandidates.Add(hostCandidate);
				}

				lock (candidateStunControllersLock)
				{
					candidateStunControllers.Add(stunController);
				}
			}
		}

		/// <summary>
		/// On a background thread, sends one allocate request per host candidate, 20 ms apart, and
		/// blocks until every request has set its event through OnAllocateSuccess or
		/// OnAllocationFailed. If every allocation failed it reports an unrecoverable initial loss;
		/// otherwise it finishes gathering.
		/// </summary>
		public void GatherReflexiveAndRelayCandidates()
		{
			gatheringState = GatheringState.GATHERING_REFLEXIVE_AND_RELAY_CANDIDATES;

			Thread thread = new Thread(() =>
			{
				try
				{
					Object lockObject = new Object();
					// One event per host candidate, indexed the same way as localHostCandidates.
					ManualResetEvent[] manualResetEvents = new ManualResetEvent[localHostCandidates.Count];
					for (int i = 0; i < localHostCandidates.Count; i++)
					{
						var mre = new ManualResetEvent(false);
						manualResetEvents[i] = mre;
					}

					List<Candidate> failedAllocationCandidates = new List<Candidate>();

					// With no host candidates, gathering finishes at once and no primary candidate
					// is found.
					if (localHostCandidates.Count == 0)
					{
						OnDoneGatheringLocalCandidates();
						return;
					}

					for (int i = 0; i < localHostCandidates.Count; i++)
					{
						lock (lockObject)
						{
							// Copied into locals so that each lambda captures this iteration's
							// event and candidate.
							var finishedEvent = manualResetEvents[i];
							var hostCandidate = localHostCandidates[i];

							TurnExtension extension = hostCandidate.stunController.GetExtension<TurnExtension>();

							var transaction = extension.SendAllocateRequest(
								message => OnAllocateSuccess(hostCandidate, message, finishedEvent),
								message => OnAllocationFailed(hostCandidate, message, failedAllocationCandidates, finishedEvent),
								message => OnAllocationLost(hostCandidate, message),
								PeerGUID.ToByteArray(),
								iceConfig.RelayLifetime,
								iceConfig.RelayRefreshTime,
								-1,
								-1
							);
						}
						Thread.Sleep(20);
					}

					// Blocks with no timeout until every allocation callback has set its event.
					WaitHandle.WaitAll(manualResetEvents);

					lock (lockObject)
					{
						foreach (ManualResetEvent mre in manualResetEvents)
						{
							mre.Close();
						}
						manualResetEvents = null;
					}

					// Example: two host candidates with two failures is a total failure, while one
					// success out of two goes on to finish gathering.
					if (failedAllocationCandidates.Count == localHostCandidates.Count)
					{
						OnUnRecoverableAllocationLoss(true);
						return;
					}

					OnDoneGatheringLocalCandidates();
				}
				catch (ThreadAbortException)
				{

				}
				catch (Exception e)
				{
					Logger.Log(e.Message + "\n" + e.StackTrace);
				}
			});

			thread.Start();
		}

		/// <summary>
		/// The first consecutive loss retries the allocation on the same server. A later loss
		/// selects a new server that excludes this candidate's addresses, and the selection's
		/// continuation re-allocates through OnTurnServerReplaced. OnReAllocateFailed stops calling
		/// back here once the counter reaches three.
		/// </summary>
		void OnAllocationLost(Candidate lostRelayHostCandidate, DraraNor.Stun.Message message)
		{
			Logger.Log("Attempting to aquire a new allocation for local candidate: " + lostRelayHostCandidate?.ToString(), Logger.Level.Warn);
			Candidate lostRelayCandidate = null;
			lock (localCandidatesLock)
			{
				// Finds the relayed candidate that shares the lost host candidate's controller, so
				// the counter below belongs to that controller's TURN extension.
				lostRelayCandidate = localCandidates.Find((c) => c.candidateType == CandidateType.RELAYED && c.stunController == lostRelayHostCandidate.stunController);
			}
			TurnExtension lostRelayTurnExtension = lostRelayCandidate.stunController.GetExtension<TurnExtension>();
			lostRelayTurnExtension.numConsecutiveTimesAllocationLost++;

			if (lostRelayTurnExtension.numConsecutiveTimesAllocationLost == 1)
			{
				// First try to aquire a new candidate while keeping your current aquired addresses
				ReAllocate(lostRelayHostCandidate);
			}
			else
			{
				// In this case, we'll want to set a new relay address.

				// Now, the problem is, one of the global pingers could still be going. Wait for that to finish. If we don't, we might attempt to
				// allocate on an address that is given by that pinger while it still goes.
				lock (pingLock)
				{
					// Stored before SelectTurnServerEndPoints, which runs it right away for a
					// directly configured server or later from AllPingsDone.
					onFinishedPingingSTUNServers = () => OnTurnServerReplaced(lostRelayHostCandidate);
				}

				// Exclude the address of the current candidates (they're bad) to avoid giving us a new address we already have

				IPEndPoint excludeIPv4 = null;
				IPEndPoint excludeIPv6 = null;
				try
				{
					excludeIPv4 = lostRelayHostCandidate.GetTransportEndPoint(AddressFamily.InterNetwork);
				}
				catch (System.Net.Sockets.SocketException)
				{
					// We don't have a v4 candidate. We're ok like that
				}

				try
				{
					excludeIPv6 = lostRelayHostCandidate.GetTransportEndPoint(AddressFamily.InterNetworkV6);
				}
				catch (System.Net.Sockets.SocketException)
				{
					// We don't have a v6 candidate. We're ok like that
				}

				// Choose a new server to contact
				SelectTurnServerEndPoints(excludeIPv4, excludeIPv6);
			}
		}

		/// <summary>
		/// Points every host candidate's controller and TURN extension at the newly chosen server
		/// of its family, revoking its channels first, and registers long-term credentials for the
		/// new server. Only the lost candidate is then re-allocated.
		/// </summary>
		void OnTurnServerReplaced(Candidate lostRelayHostCandidate)
		{
			// We need to reset everything to recreate new bindings to the new server
			foreach (var hostCandidate in localHostCandidates)
			{
				// Clear all channel endpoints. Otherwise the send indication machine will send data still through the channels (But they are useless because we got a new allocation)
				IPEndPoint relayServerEndPoint;
				if (hostCandidate.stunController.localEndPoint.AddressFamily == AddressFamily.InterNetwork)
					relayServerEndPoint = relayServerEndPointV4;
				else if (hostCandidate.stunController.localEndPoint.AddressFamily == AddressFamily.InterNetworkV6)
					relayServerEndPoint = relayServerEndPointV6;
				else
					throw new SocketException((int)SocketError.AddressFamilyNotSupported);

				hostCandidate.stunController.GetExtension<TurnExtension>().RevokeAllChannels();
				hostCandidate.stunController.config.stunServerEndPoint = relayServerEndPoint;
				hostCandidate.stunController.GetExtension<TurnExtension>().TurnServerEndpoint = relayServerEndPoint;

				if (!string.IsNullOrEmpty(hostCandidate.stunController.config.username) &&
					!string.IsNullOrEmpty(hostCandidate.stunController.config.password))
				{
					LongTermCredentials longTermCredentials = new LongTermCredentials(
						hostCandidate.stunController.config.username,
						hostCandidate.stunController.config.password
					);

					longTermCredentials.CalculateHashKey();

					hostCandidate.stunController.AddRemoteCredentials(longTermCredentials,
						hostCandidate.stunController.config.stunServerEndPoint,
						hostCandidate.stunController.localEndPoint,
						null
					);
				}
			}

			ReAllocate(lostRelayHostCandidate);
		}

		/// <summary>
		/// Sends a fresh allocate request on the candidate's own TURN extension; success, failure
		/// and later loss route to the recovery handlers.
		/// </summary>
		void ReAllocate(Candidate hostCandidate)
		{
			TurnExtension lostRelayTurnExtension = hostCandidate.stunController.GetExtension<TurnExtension>();

			var transaction = lostRelayTurnExtension.SendAllocateRequest(
				(response) => OnAllocationReEstablished(hostCandidate, response),
				(response) => OnReAllocateFailed(hostCandidate, response),
				(response) => OnAllocationLost(hostCandidate, response),
				PeerGUID.ToByteArray(),
				iceConfig.RelayLifetime,
				iceConfig.RelayRefreshTime,
				-1,
				-1
			);
		}

		/// <summary>
		/// Replaces the old relayed candidate with the new one, revokes the old binding and makes
		/// the new candidate primary. A host re-announces itself and restarts each completed,
		/// non-controlling session whose selected pair used the old candidate. A client re-runs its
		/// offer step if any matching controlling session exists, and otherwise only updates the
		/// signalling controller and relay candidate.
		/// </summary>
		void OnAllocationReEstablished(Candidate hostCandidate, DraraNor.Stun.Message response)
		{
			// Remove the candidate
			Candidate oldCandidate = null;
			lock (localCandidatesLock)
			{
				oldCandidate = localCandidates.Find((c) => c.candidateType == CandidateType.RELAYED && c.stunController == hostCandidate.stunController);
				localCandidates.Remove(oldCandidate);
			}

			oldCandidate.stunController.RevokeBinding(oldCandidate.stunController.config.stunServerEndPoint, oldCandidate.transportEndPoint);

			// Adds a server-reflexive candidate if its endpoint is new, plus a fresh relayed
			// candidate; no event is passed, so nothing is signalled.
			var candidate = OnAllocateSuccess(hostCandidate, response);
			Logger.Log("Replacing allocation: " + oldCandidate?.ToString() + " with " + candidate?.ToString(), Logger.Level.Warn);

			primaryCandidate = candidate;

			if (isServer)
			{
				afterGatheringLocalCandidates((primaryCandidate));

				sessions.ForEach((s) =>
				{
					if (
						s.isControlling == false &&
						s.isRestarting == false &&
						s.state == Session.State.COMPLETED &&
						s.selectedPair.localCandidate == oldCandidate
					)
					{
						s.Restart();
						s.SendInitialOffer(onOfferFailed, s.remoteDefaultMediaAddress);
					}
				});
			}
			else if (isClient)
			{
				bool shouldReSendInvite = false;
				sessions.ForEach((s) =>
				{
					if (
						s.isControlling &&
						s.isRestarting == false &&
						s.state == Session.State.COMPLETED &&
						s.selectedPair.localCandidate == oldCandidate
					)
					{
						shouldReSendInvite = true;
					}
				});

				if (shouldReSendInvite)
				{
					afterGatheringLocalCandidates(primaryCandidate);
				}
				else
				{
					sdpStunController = primaryCandidate.stunController;
					sipRelayCandidate = primaryCandidate;
				}
			}
		}

		void OnReAllocateFailed(Candidate hostCandidate, DraraNor.Stun.Message response)
		{
			// Error 437 is read as meaning the allocation still exists, so the refresh cycle is
			// resumed instead of allocating again.
			if (response != null && response.GetErrorCode() != null && response.GetErrorCode().errorCode == 437)
			{
				Logger.Log("Allocation was still good. Everything is gravy baby.");

				TurnExtension lostRelayTurnExtension = hostCandidate.stunController.GetExtension<TurnExtension>();

				lostRelayTurnExtension.QueueRefreshRequest(iceConfig.RelayLifetime, iceConfig.RelayRefreshTime, null, (r) => OnAllocationLost(hostCandidate, r), true);
				return;
			}

			// OnAllocationLost has already raised the counter. Tracing: 1 re-allocates on the same
			// server, 2 picks a new server, 3 picks another, and a failure at 3 gives up.
			if (hostCandidate.stunController.GetExtension<TurnExtension>().numConsecutiveTimesAllocationLost < 3)
			{
				OnAllocationLost(hostCandidate, response);
			}
			else
			{
				OnUnRecoverableAllocationLoss();
			}
		}

		/// <summary>
		/// A failure during the initial connection disposes every controller, the timer and the
		/// candidate list before reporting; a later loss only reports.
		/// </summary>
		public void OnUnRecoverableAllocationLoss(bool wasInitialConnection = false)
		{
			if (wasInitialConnection)
			{
				lock (candidateStunControllersLock)
				{
					foreach (var csc in candidateStunControllers)
						csc.Dispose();

					candidateStunControllers.Clear();
				}

				connectivityCheckTimer.Dispose();

				lock (localCandidatesLock)
				{
					if (localCandidates != null)
						localCandidates.Clear();
				}

				if (onFatalError != null)
				{
					onFatalError("Failed to connect to relay server");
				}
			}
			else
			{
				if (onFatalError != null)
				{
					onFatalError("Lost connection to relay server and failed to reconnect");
				}
			}
		}

		/// <summary>
		/// Adds the candidate to the shared failure list once and sets its event; a 403 error also
		/// raises a fatal error.
		/// </summary>
		public void OnAllocationFailed(Candidate candidate, Stun.Message message, List<Candidate> failedAllocationCandidates, ManualResetEvent finishedEvent)
		{
			if (message != null)
			{
				var errorCode = message.GetErrorCode();

				if (errorCode != null && errorCode.errorCode == 403)
				{
					onFatalError?.Invoke("Exceeded CCU Limit.");
				}
			}

			// Contains guards against counting one candidate twice, which keeps the all-failed
			// comparison on the gathering thread correct.
			if (!failedAllocationCandidates.Contains(candidate))
			{
				failedAllocationCandidates.Add(candidate);
			}

			try
			{
				finishedEvent.Set();
			}
			catch (ObjectDisposedException)
			{
				// This can happen if another thread "bails" on this operation and disposes of these waithandles
			}
		}

		/// <summary>
		/// Adds a server-reflexive candidate from the response's XOR-mapped address unless this
		/// controller already has a candidate with that endpoint. It then always adds a relayed
		/// candidate on the allocation endpoint and returns that candidate.
		/// </summary>
		public Candidate OnAllocateSuccess(Candidate hostCandidate, DraraNor.Stun.Message response, ManualResetEvent finishedEvent = null)
		{
			AttributeXORMappedAddress serverReflexiveAddress = response.GetXORMappedAddress();

			lock (localCandidatesLock)
			{
				if (!localCandidates.Any((c) => c.stunController == hostCandidate.stunController && c.HasEndPoint(serverReflexiveAddress.IPEndPoint)))
				{
					var srflxCandidate = Candidate.CreateServerReflexiveCandidate(hostCandidate, serverReflexiveAddress.IPEndPoint);
					localCandidates.Add(srflxCandidate);
				}
			}

			TurnExtension turnExtension = hostCandidate.stunController.GetExtension<TurnExtension>();

			Candidate allocationCandidate = Candidate.CreateRelayedCandidate(hostCandidate.stunController,
				turnExtension.allocationEndPoint,
				serverReflexiveAddress.IPEndPoint
			);

			// Carries over the allocation's dual-stack endpoint so GetTransportEndPoint can answer
			// for the other family.
			allocationCandidate.transportEndPointDualStack = turnExtension.allocationEndPointDualStack;

			lock (localCandidatesLock)
			{
				localCandidates.Add(allocationCandidate);
			}

			if (finishedEvent != null)
			{
				try
				{
					finishedEvent.Set();
				}
				catch (ObjectDisposedException)
				{
					// This can happen if another thread "bails" on this operation and disposes of these waithandles
				}
			}

			return allocationCandidate;
		}

		/// <summary>
		/// Prunes redundant candidates, picks the primary (relayed first, then server-reflexive),
		/// marks gathering DONE and calls the role callback, which may receive null.
		/// </summary>
		void OnDoneGatheringLocalCandidates()
		{
			EliminateRedundantCandidates();

			lock (localCandidatesLock)
			{
				foreach (Candidate candidate in localCandidates)
				{
					Logger.Log("Found candidate: " + candidate.ToString(), Logger.Level.Debug);
				}

				var relayCandidates = localCandidates.Where(c => c.candidateType == CandidateType.RELAYED);
				primaryCandidate = relayCandidates.FirstOrDefault();

				if (primaryCandidate == null)
				{
					var srflxCandidates = localCandidates.Where(c => c.candidateType == CandidateType.SERVER_REFLEXIVE);
					primaryCandidate = srflxCandidates.FirstOrDefault();
				}

				if (primaryCandidate == null)
				{
					Logger.Log("No primary candidate", Logger.Level.Fatal);
				}
			}

			gatheringState = GatheringState.DONE;

			afterGatheringLocalCandidates?.Invoke(primaryCandidate);
		}

		/// <summary>
		/// Looks up a session by the sender's default media address. An INVITE for a known address
		/// only re-sends an answer and returns. Otherwise the session is matched by username
		/// fragment and restarted, or created, and its credentials go to all local candidates
		/// before an answer is sent. New INVITEs and known ANSWERs then load the remote credentials
		/// and candidates, build pairs, mark the session RUNNING and start the timer.
		/// </summary>
		internal void HandleOffer(DraraNor.Sdp.Message message, IPEndPoint source)
		{
			SdpMessage offerMessage = message.payload;
			Session session = sessions.GetSessionByEndPoint(offerMessage.defaultMediaAddress);

			if (message.messageType == DraraNor.Sdp.MessageType.INVITE)
			{
				if (session != null)
				{
					// The answer advertises the relay endpoint in the same address family as the
					// offer's default address.
					IPEndPoint transportEndPoint = sipRelayCandidate.GetTransportEndPoint(
						offerMessage.defaultMediaAddress.AddressFamily
					);

					SdpMessage answerMessage = new SdpMessage(transportEndPoint,
						localCandidates,
						session.localUsernameFragment,
						session.localPassword);

					sdpStunController.GetExtension<SDPExtension>().SendAnswer(offerMessage.defaultMediaAddress, answerMessage, message.TransactionID);

					return;
				}

				// The same peer at a new address is matched by its username fragment.
				session = sessions.GetSessionByRemoteUsername(message.payload.usernameFragment.ToString());
				if (session != null)
				{
					session.Restart();
				}
				else
				{
					session = AddSession(offerMessage);
				}

				IceCredentials credentials = new IceCredentials(session.localUsernameFragment.ToString(), session.localPassword.ToString());
				credentials.CalculateHashKey();
				lock (localCandidatesLock)
				{
					foreach (var candidate in localCandidates)
					{
						candidate.stunController.AddLocalCredentials(credentials);
					}
				}

				IPEndPoint transportEP = sipRelayCandidate.GetTransportEndPoint(
					offerMessage.defaultMediaAddress.AddressFamily
					);

				SdpMessage newAnswerMessage = new SdpMessage(transportEP,
					localCandidates,
					session.localUsernameFragment,
					session.localPassword);

				sdpStunController.GetExtension<SDPExtension>().SendAnswer(offerMessage.defaultMediaAddress, newAnswerMessage, message.TransactionID);

			}
			else if (message.messageType == DraraNor.Sdp.MessageType.ANSWER)
			{
				if (session == null)
				{
					Logger.Log("Received an answer for a session that doesn't exist: " + offerMessage.defaultMediaAddress.ToString());
					return;
				}
			}

			session.remoteUsernameFragment = offerMessage.usernameFragment.ToString();
			session.remotePassword = offerMessage.password.ToString();
			session.remoteDefaultMediaAddress = offerMessage.defaultMediaAddress;

			// Registered after the remote fragment is set, so later lookups by remote username can
			// find this session.
			sessions.RegisterRemoteUsername(session);

			foreach (var candidate in offerMessage.candidates)
			{
				// The remote candidate that matches the default media address is flagged as the
				// default one.
				if (candidate.HasEndPoint(offerMessage.defaultMediaAddress))
				{
					candidate.isDefault = true;
				}

				session.remoteCandidates.Add(candidate);
			}

			session.BuildCandidatePairList();
			session.state = Session.State.RUNNING;

			try
			{
				// Starting a timer that is already running has no effect, so repeated offers are
				// harmless here.
				connectivityCheckTimer.Start();
			}
			catch (ObjectDisposedException)
			{
				// The timer may already have been disposed after an unrecoverable allocation loss
			}
		}

		/// <summary>
		/// Runs every 20 ms on a timer thread and performs one check for the next session from
		/// sessions, but only while that session is RUNNING; exceptions are logged.
		/// </summary>
		void NextConnectivityCheck(object sender, System.Timers.ElapsedEventArgs arg)
		{
			try
			{
				Session session = sessions.GetNextActiveSession();
				if (session == null || session.state != Session.State.RUNNING)
				{
					return;
				}

				session.PerformNextConnectivityCheck();
			}
			catch (Exception e)
			{
				Logger.Log(e.Message + "\n" + e.StackTrace, Logger.Level.Error);
			}
		}

		/// <summary>
		/// For every pair with the same endpoint and base, drops the one with lower priority, or
		/// the first one on a tie. Keeps only the first relayed candidate of highest priority and
		/// revokes allocations on every other host controller. Example: relays with priorities 10
		/// and 20 leave only the 20.
		/// </summary>
		void EliminateRedundantCandidates()
		{
			List<Candidate> redundantCandidates = new List<Candidate>();

			// Remove equivalent candidates
			for (int i = 0; i < localCandidates.Count; i++)
			{
				Candidate firstCandidate = localCandidates[i];

				for (int j = i + 1; j < localCandidates.Count; j++)
				{
					Candidate secondCandidate = localCandidates[j];

					//If address and base are the same...
					if (firstCandidate.HasEndPoint(secondCandidate.transportEndPoint) &&
						firstCandidate.baseCandidate == secondCandidate.baseCandidate)
					{
						//One candidate must be lower priority. The lower priority candidate is redundant, regardless of
						//candidate type.

						if (firstCandidate.priority > secondCandidate.priority)
							redundantCandidates.Add(secondCandidate);
						else
							redundantCandidates.Add(firstCandidate);
					}
				}
			}

			// Remove relay candidates that are not the chosen highest priority one
			var allRelayCandidates = localCandidates.Where(c => c.candidateType == CandidateType.RELAYED);

			// DefaultIfEmpty makes Max return 0 when there are no relayed candidates.
			uint maxRelayPriotity = allRelayCandidates.Select(c => c.priority).DefaultIfEmpty().Max();
			Candidate maxPriorityRelay = allRelayCandidates.FirstOrDefault(c => c.priority == maxRelayPriotity);
			var allButMaxPriorityRelay = allRelayCandidates.Where(c => c != maxPriorityRelay);

			redundantCandidates.AddRange(allButMaxPriorityRelay);


			// Add unique candidates to specification set

			redundantCandidates = redundantCandidates.Distinct().ToList();

			#region Revoke Allocations for removed Candidates
			// This is actually not an ICE procedure. However, it makes sense here.
			foreach (var candidate in localHostCandidates)
			{
				if (candidate.stunController == maxPriorityRelay.stunController)
					continue;

				candidate.stunController.GetExtension<TurnExtension>().RevokeAllocation();
			}
			#endregion

			// Assigns a new list to the field instead of editing the old list in place.
			localCandidates = localCandidates.Except(redundantCandidates).ToList();
		}

		/// <summary>
		/// Disposes every candidate controller under its lock, then the connectivity timer.
		/// </summary>
		public void Dispose()
		{
			lock (candidateStunControllersLock)
			{
				foreach (var csc in candidateStunControllers)
					csc.Dispose();

				candidateStunControllers.Clear();
			}

			connectivityCheckTimer.Dispose();
		}
	}
}
