using System;
using System.Net;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using DraraNor.Sdp;
using DraraNor.Stun;
using DraraNor.Turn;

namespace DraraNor.Ice
{
	/// <summary>
	/// ICE state of one agent toward one peer: ufrags and passwords, check list, triggered queue,
	/// valid pairs and the selected pair. isControlling can flip while checks run, through role
	/// conflict handling.
	/// </summary>
	public class Session : IDisposable
	{
		public enum State
		{
			NOT_STARTED,
			RUNNING,
			COMPLETED,
			FAILED }

		/// <summary>
		/// Local ufrag and password are fresh random Guids per session and are kept across Restart.
		/// The remote values arrive as strings.
		/// </summary>
		public Guid localUsernameFragment;
		public string remoteUsernameFragment;
		public Guid localPassword;
		public string remotePassword;
		public List<Candidate> remoteCandidates = new List<Candidate>();
		public List<CandidatePair> candidatePairs = new List<CandidatePair>();
		/// <summary>
		/// FIFO queue. PerformNextConnectivityCheck takes its head before any ordinary WAITING or
		/// FROZEN pair.
		/// </summary>
		public List<CandidatePair> triggeredCheckQueue = new List<CandidatePair>();
		public List<CandidatePair> validCandidatePairs = new List<CandidatePair>();
		public CandidatePair defaultCandidatePair;
		public CandidatePair selectedPair = null;
		public IPEndPoint remoteRelayEndPoint;

		private Controller iceController;
		public bool isControlling;
		/// <summary>
		/// Drawn once per session and sent unchanged in every check. It is compared as unsigned
		/// when resolving role conflicts.
		/// </summary>
		public ulong tieBreaker;
		public Session.State state = Session.State.NOT_STARTED;
		public CandidatePair candidatePairToReplaceAfterRestart;
		public bool isRestarting = false;
		public IPEndPoint remoteDefaultMediaAddress;

		public Session(Controller controller, bool isControlling)
		{
			this.iceController = controller;
			this.isControlling = isControlling;
			
			this.localUsernameFragment = Guid.NewGuid();
			this.localPassword = Guid.NewGuid();

			// Eight random bytes fill the whole UInt64. Byte order does not matter for a random
			// value.
			Byte[] tieBreakerBuf = new byte[sizeof(UInt64)];
			Controller.RNG.GetBytes(tieBreakerBuf);
			this.tieBreaker = BitConverter.ToUInt64(tieBreakerBuf, 0);
		}

		/// <summary>
		/// Each step starts only in the success callback of the previous one: permission for the
		/// peer on our relay, then permission for us on the peer's relay, then the offer. Whichever
		/// step fails, onOfferFailed is called once and later steps never run.
		/// </summary>
		public void SendInitialOffer(Action onOfferFailed, IPEndPoint remoteRelayEndPoint)
		{
			this.remoteRelayEndPoint = remoteRelayEndPoint;

			CreatePermissionForRemoteOnLocalRelay(m2 =>
				CreatePermissionForLocalOnRemoteRelay(m3 => 
					SendOffer(remoteRelayEndPoint, t =>
					{
						Logger.Log("No response received from host.", Logger.Level.Error);
						onOfferFailed.Invoke();
					}), m3 => onOfferFailed.Invoke()), m => onOfferFailed.Invoke());
		}

		public void CreatePermissionForRemoteOnLocalRelay(Action<Stun.Message> onSuccess, Action<Stun.Message> onFail)
		{
			TurnExtension ext       = this.iceController.sdpStunController.GetExtension<TurnExtension>();
			ext.SendCreatePermissionRequest(this.remoteRelayEndPoint.Address, onSuccess, onFail);
		}

		public void CreatePermissionForLocalOnRemoteRelay(Action<Stun.Message> onSuccess, Action<Stun.Message> onFail)
		{
			IPEndPoint relayEndPoint = iceController.sipRelayCandidate.transportEndPoint;
			Stun.Controller stun = iceController.sdpStunController;
			TurnExtension ext       = stun.GetExtension<TurnExtension>();

			// The peer's relay is addressed at remoteRelayEndPoint's IP with our own TURN server's
			// port.
			IPEndPoint localTurnEndPoint = new IPEndPoint(remoteRelayEndPoint.Address, ext.TurnServerEndpoint.Port);
			Credentials credentials = stun.GetRemoteCredentials(localTurnEndPoint, relayEndPoint, remoteRelayEndPoint);

			// When nothing is stored for the peer's relay, the outbound long term credentials of
			// our TURN server are copied and registered under the peer relay's endpoints, so later
			// requests there find them.
			if(credentials == null)
			{
				// Use outbound credentials
				Credentials outboundCredentials = stun.GetRemoteCredentials(ext.TurnServerEndpoint, stun.localEndPoint, null);
			
				// Only LongTermCredentials or a subclass of it can be copied. Anything else ends
				// the call with onFail(null).
				if(outboundCredentials == null || (outboundCredentials.GetType() != typeof(LongTermCredentials) && !outboundCredentials.GetType().IsSubclassOf(typeof(LongTermCredentials))))
				{
					Logger.Log("Failed to find credentials for: " + stun.localEndPoint + " => " + ext.TurnServerEndpoint, Logger.Level.Fatal);
					onFail?.Invoke(null);
					return;
				}

				var longTermCredentials = (LongTermCredentials)outboundCredentials;
				credentials = new LongTermCredentials(longTermCredentials.username.value, longTermCredentials.password);
				stun.AddRemoteCredentials(credentials, localTurnEndPoint, relayEndPoint, remoteRelayEndPoint);
			}

			IPEndPoint remoteTransportEndpoint = iceController.sipRelayCandidate.GetTransportEndPoint(remoteRelayEndPoint.AddressFamily, false);
			// The permission is for our relay transport address in the peer relay's address
			// family.
			ext.SendCreatePermissionRequest(remoteTransportEndpoint.Address, onSuccess, onFail, remoteRelayEndPoint, localTurnEndPoint, relayEndPoint, false, -1);
		}

		public void SendOffer(IPEndPoint remoteRelayEndPoint, Action<Transaction<Sdp.Message>> onFail)
		{
			// The SDP advertises our relay transport endpoint in the same address family as the
			// peer's relay.
			IPEndPoint relaySdpEndPoint = iceController.sipRelayCandidate.GetTransportEndPoint(remoteRelayEndPoint.AddressFamily, false);

			SdpMessage sdp = new SdpMessage(relaySdpEndPoint, iceController.localCandidates, this.localUsernameFragment, this.localPassword);

			SDPExtension sdpExtension   = iceController.sdpStunController.GetExtension<SDPExtension>();
			sdpExtension.SendInitialOffer(remoteRelayEndPoint, sdp, onFail);
		}

		//   6.1.2.2.  Constructing the Check List

		//   A local candidate is paired with a remote candidate if and only if
		//   the two candidates have the same component ID and have the same IP
		//   address version.  A local candidate and remote candidate with
		//   different usernames (ufrag) MAY be paired.
		public void BuildCandidatePairList()
		{
			// localCandidates is read under its lock because peer reflexive candidates are added
			// to it from response handlers.
			lock(this.iceController.localCandidatesLock)
			{
				foreach (Candidate localCandidate in this.iceController.localCandidates)
				{
					foreach (Candidate remoteCandidate in this.remoteCandidates)
					{
						// A family mismatch is skipped only when neither candidate is dual stack.
						if (!localCandidate.IsDualStack && !remoteCandidate.IsDualStack && localCandidate.TransportAddress.AddressFamily != remoteCandidate.transportEndPoint.AddressFamily)
							continue;

						// At one point, we wrongly required that both local and remote candidates are of the same type
						// to form a candidate pair. This causes some issues when one peer has only host and STUN candidates,
						// while the other has only TURN candidates. "In theory" we should still be able to communicate.
						// Peers may be using IPv4 while the STUN server gave out IPv6.

						if(this.iceController.iceConfig.forceRelayOnly)
						{
							// With forceRelayOnly, at least one side of the pair must be relayed.
							if(!(localCandidate.candidateType == CandidateType.RELAYED || remoteCandidate.candidateType == CandidateType.RELAYED))
								continue;
						}

						CandidatePair pair = new CandidatePair(localCandidate, remoteCandidate, this);
						this.candidatePairs.Add(pair);

						// If several pairs have both candidates default, the last one built wins.
						if(localCandidate.isDefault && remoteCandidate.isDefault)
							this.defaultCandidatePair = pair;
					}
				}
			}
			
			//   6.1.2.3.  Pruning the Pairs
			//   The next step is to prune the candidate pairs, and freeze some of
			//   them.  This is done to bound the total number of connectivity checks
			//   that agents have to perform, and also to set the stage for covering
			//   the cases where a mix of proxy and non-proxy candidates are available
			//   between the agents.

			// The first step is to
			//   remove redundant candidate pairs, that is, those where there are two
			//   pairs with the same local and remote candidates:  one which is
			//   derived from a server reflexive candidate and one derived from the
			//   host candidate on the same interface as that reflexive candidate.

			// Sort the candidate pairs by priority and de-dupe by address
			this.candidatePairs.Sort((l, r) => r.Priority.CompareTo(l.Priority));

			// This runs after the sort. Once a reflexive local candidate is replaced by its base,
			// it shares a local endpoint with the host pair, so the loop below keeps only the
			// earlier pair.
			foreach(CandidatePair candidatePair in this.candidatePairs)
			{
				if (candidatePair.localCandidate.candidateType == CandidateType.SERVER_REFLEXIVE || candidatePair.localCandidate.candidateType == CandidateType.SERVER_REFLEXIVE_EXCLUSIVE)
				{
					// Convert the server reflexive candidates to base candidates now
					candidatePair.localCandidate = candidatePair.localCandidate.baseCandidate;
				}
			}

			// Removals are collected first, because removing inside the nested loops would shift
			// the indices. A pair may be collected more than once, and Remove on an already
			// removed pair does nothing.
			List<CandidatePair> remove = new List<CandidatePair>();

			for(int i=0; i<this.candidatePairs.Count; i++)
			{
				CandidatePair outer = this.candidatePairs[i];

				for(int j=i+1; j<this.candidatePairs.Count; j++)
				{
					CandidatePair inner = this.candidatePairs[j];

					// Remove pairs that have the same transport addresses.
					if(outer.localCandidate.transportEndPoint.Equals(inner.localCandidate.transportEndPoint) && outer.remoteCandidate.transportEndPoint.Equals(inner.remoteCandidate.transportEndPoint))
						remove.Add(inner);
				}
			}

			foreach(CandidatePair pair in remove)
			{
				this.candidatePairs.Remove(pair);
				// The queue must not keep pairs that are no longer on the check list.
				this.triggeredCheckQueue.Remove(pair);
			}

			// Set the initial state of all created candidate pairs
			var waiting = from x in this.candidatePairs where x.localCandidate.foundation == x.remoteCandidate.foundation select x;

			var grouped = waiting.GroupBy(x => x.localCandidate.foundation);

			foreach(var group in grouped)
			{
				ulong maxPriority = group.Max(x => x.Priority);
				// On equal priorities, First picks the earliest pair in the sorted list.
				CandidatePair maxPair = group.First(x => x.Priority == maxPriority);
				maxPair.state = CandidatePair.State.WAITING;
			}

			foreach(CandidatePair pair in this.candidatePairs)
			{
				// Outgoing checks use "remoteUfrag:localUfrag" and the remote password, the
				// reverse of the split done on incoming checks. All pairs share one credentials
				// value.
				string username = this.remoteUsernameFragment + ":" + localUsernameFragment;;
				IceCredentials credentials = new IceCredentials(username, this.remotePassword);
				credentials.CalculateHashKey();

				pair.localCandidate.AddRemoteCredentials(pair.remoteCandidate, credentials);
			}

			// Snapshot taken before the thread starts. Relayed pairs created later are not channel
			// bound here.
			List<CandidatePair> relayedPairs = new List<CandidatePair>(from cp in candidatePairs where cp.localCandidate.candidateType == CandidateType.RELAYED select cp);

			// Runs on its own thread so the pauses do not block the caller. Each pair costs 40 ms,
			// plus another 40 ms for a dual-stack remote: for example, 3 pairs with one dual-stack
			// remote take at least 160 ms.
			Thread bindChannelThread = new Thread(new ThreadStart(delegate
			{
				foreach(CandidatePair cp in relayedPairs)
				{
					if(cp.localCandidate == null || cp.remoteCandidate == null || cp.localCandidate.stunController == null)
						continue;

					TurnExtension turnExt = cp.localCandidate.stunController.GetExtension<TurnExtension>();
					IPEndPoint remote = cp.remoteCandidate.transportEndPoint;
					// There is no success callback, so only failures are reported, through
					// OnChannelBindFailedForCandidatePair.
					turnExt?.SendChannelBindRequest(remote, null, m => OnChannelBindFailedForCandidatePair(m, cp));

					Thread.Sleep(40);

					if(cp.localCandidate == null || cp.remoteCandidate == null || cp.localCandidate.stunController == null) // Session could have ended/failed mid bind
						continue;
					
					turnExt = cp.localCandidate.stunController.GetExtension<TurnExtension>(); // Might have to get the extension again after sending first channel bind if the connection switches to a dual stack connection mid-bind
					remote = cp.remoteCandidate.transportEndPoint;

					if (cp.remoteCandidate.IsDualStack)
					{
						remote = cp.remoteCandidate.transportEndPointDualStack;
						turnExt?.SendChannelBindRequest(remote, null, m => OnChannelBindFailedForCandidatePair(m, cp));
	
						Thread.Sleep(40);
					}
				}
			}));
			bindChannelThread.Start();

			foreach(CandidatePair cp in this.candidatePairs)
				Logger.Log("Candidate Pair: " + cp.localCandidate + " => " + cp.remoteCandidate, Logger.Level.Debug);
		}

		/// <summary>
		/// A null message means no response arrived. Otherwise the ERROR-CODE text is logged, if
		/// the attribute is present.
		/// </summary>
		void OnChannelBindFailedForCandidatePair(Stun.Message m, CandidatePair pair)
		{
			if(m == null)
			{
				Logger.Log("Failed to bind channel on relay server: Timeout" + "\n" + pair.ToString(), Logger.Level.Error);
				return;
			}

			var errorCode = m.GetAttribute<AttributeErrorCode>(Stun.AttributeType.ErrorCode);

			if(errorCode == null)
			{
				Logger.Log("Failed to bind channel on relay server: Unknown error" + "\n" + pair, Logger.Level.Error);
				return;
			}

			Logger.Log("Failed to bind channel on relay server for pair " + pair + "\n" + errorCode.errorMessage, Logger.Level.Error);
		}

		/// <summary>
		/// WAITING pairs are preferred over FROZEN ones, and the highest Priority wins. The strict
		/// comparison keeps the first of equal priorities. Returns null when neither state is
		/// present.
		/// </summary>
		private CandidatePair SelectNextCandidatePairForConnectionTest()
		{
			IEnumerable<CandidatePair> waitingPairs = from x in this.candidatePairs where x.state == CandidatePair.State.WAITING select x;

			if(waitingPairs.Count() > 0)
			{
				CandidatePair selected = null;
				UInt64 selectedPriority = UInt64.MinValue;

				foreach(CandidatePair candidatePair in waitingPairs)
				{
					if(candidatePair.Priority > selectedPriority)
					{
						selected = candidatePair;
						selectedPriority = candidatePair.Priority;
					}
				}

				return selected;
			}

			IEnumerable<CandidatePair> frozenPairs = from x in this.candidatePairs where x.state == CandidatePair.State.FROZEN select x;

			if(frozenPairs.Count() > 0)
			{
				CandidatePair selected = null;
				UInt64 selectedPriority = UInt64.MinValue;

				foreach(CandidatePair candidatePair in frozenPairs)
				{
					if(candidatePair.Priority > selectedPriority)
					{
						selected = candidatePair;
						selectedPriority = candidatePair.Priority;
					}
				}

				return selected;
			}

			return null;
		}

		/// <summary>
		/// Sends at most one check per call and returns false when nothing is left to check. The
		/// pair is marked IN_PROGRESS before sending so that selection does not pick it again.
		/// </summary>
		public Boolean PerformNextConnectivityCheck()
		{
			CandidatePair pairToCheck = null;

			// Any triggered checks are given priority
			if(this.triggeredCheckQueue.Count > 0)
			{
				pairToCheck = this.triggeredCheckQueue[0];
				this.triggeredCheckQueue.RemoveAt(0);
			}

			if(pairToCheck == null)
				pairToCheck = SelectNextCandidatePairForConnectionTest();

			if(pairToCheck == null)
				return false;

			Candidate localCandidate = pairToCheck.localCandidate;
			Candidate remoteCandidate = pairToCheck.remoteCandidate;

			pairToCheck.state = CandidatePair.State.IN_PROGRESS;

			//   When sent by the offerer, the attribute value MUST contain a 64-bit
			//   tiebreaker value (see Section 7.1.2.3) generated randomly using
			//   cryptographically strong random number generator described in
			//   [RFC4086].  The same value MUST be used for all checks generated by
			//   the agent.  Its purpose is to ensure that endpoints can reliably
			//   detect roles conflicts.  When sent by an answerer, an agent MUST
			//   include the ICE-CONTROLLED attribute in the request.

			var attributes = new List<Stun.Attribute>();
			UInt16 localPrecedence = IPPrecedenceTable.GetPrecedence(localCandidate.TransportAddress);
			// PRIORITY carries what a peer reflexive candidate for our local address would get,
			// using the precedence of that address.
			UInt32 priority = Candidate.CalculatePriority(CandidateType.PEER_REFLEXIVE, localPrecedence);

			// Values above int.MaxValue keep their bits and appear negative as an int.
			var priorityAttribute = new AttributeInt(AttributeType.Priority, (int)priority);
			Stun.Attribute roleAttribute;

			if(this.isControlling)
			{
				// If there was already an ice-controlled in the connectivity check, Session.OnReceivedIncomingConnectivityCheck already switched to controlled role.
				roleAttribute = new AttributeLong(AttributeType.IceControlling, (long)this.tieBreaker);
			}
			else
				roleAttribute = new AttributeLong(AttributeType.IceControlled, (long)this.tieBreaker);

			attributes.Add(priorityAttribute);
			attributes.Add(roleAttribute);

			IPEndPoint remoteEndPoint = remoteCandidate.transportEndPoint;
			// The local endpoint is taken from the base candidate in the remote's family. The
			// remote is then resolved again in that local family, so both ends agree when either
			// side is dual stack.
			IPEndPoint localEndPoint = localCandidate.baseCandidate.GetTransportEndPoint(remoteEndPoint.AddressFamily, true);
			remoteEndPoint = remoteCandidate.GetTransportEndPoint(localEndPoint.AddressFamily, false);
			// One handler serves success and timeout; it tells them apart by a null Response.
			localCandidate.stunController.SendBindRequest(t => OnConnectivityCheckResponse(pairToCheck, t), t => OnConnectivityCheckResponse(pairToCheck, t), attributes, remoteEndPoint, localEndPoint, -1);

			return true;
		}

		/// <summary>
		/// Returns true only when a 487 was sent, which makes the caller skip the success response.
		/// A controlled agent nominates on USE-CANDIDATE once the pair has succeeded; before that
		/// it only pre-nominates, and the nomination completes in OnConnectivityCheckResponse.
		/// </summary>
		public Boolean OnReceivedIncomingConnectivityCheck(Stun.Controller receivingStunController, Stun.Message request, IPEndPoint source, IPEndPoint receivedAt)
		{
			if(HandleRoleConflictFromIncomingConnectivityCheck(receivingStunController, request, source, receivedAt))
				return true;

			CandidatePair pair = CreateNewCandidatePairIfNecessary(receivingStunController, request, source, receivedAt);

			if(pair == null)
			{
				Logger.Log("No candidate pair found for incoming connectivity check from " + source + " received at " + receivedAt, Logger.Level.Fatal);
				return false;
			}

			if(!this.isControlling)
			{
				Stun.Attribute useCandidate = request.GetAttribute<Stun.Attribute>(AttributeType.UseCandidate);

				if(useCandidate != null)
				{
					if(pair.state == CandidatePair.State.SUCCEEDED)
					{
						// Guards against selecting again when USE-CANDIDATE repeats on later
						// checks.
						if(!pair.isNominated)
						{
							OnCandidatePairSelected(pair);
							pair.isNominated = true;
						}
					}
					else
						pair.isPreNominated = true;
				}
			}

			return false;
		}

		/// <summary>
		/// Every failure path marks the generating pair FAILED and calls CheckIfDone. A 487 instead
		/// re-queues the pair and skips CheckIfDone.
		/// </summary>
		private void OnConnectivityCheckResponse(CandidatePair generatingPair, Transaction<Stun.Message> transaction)
		{
			if(transaction.Response == null)
			{
				// No response - Timeout
				generatingPair.state = CandidatePair.State.FAILED;
				CheckIfDone();
				return;
			}

			// The response must come from the address the request was sent to and arrive where it
			// was sent from. Otherwise the pair fails.
			if(!transaction.RequestDestination.Equals(transaction.ResponseSource))
			{
				Logger.Log("Connectivity check response was sent from the wrong place. Expected " + transaction.RequestDestination + " Actual " + transaction.ResponseSource, Logger.Level.Warn);
				generatingPair.state = CandidatePair.State.FAILED;
				CheckIfDone();
				return;
			}

			if(!transaction.RequestSource.Equals(transaction.ResponseDestination))
			{
				Logger.Log("Connectivity check response arrived at the wrong place. Expected " + transaction.RequestSource + " Actual " + transaction.ResponseDestination, Logger.Level.Warn);
				generatingPair.state = CandidatePair.State.FAILED;
				CheckIfDone();
				return;
			}

			//   When the Binding request fails, the value in the ERROR-CODE
			//   attribute MUST be one of the error codes from Section 6.

			var errorCodeAttribute = transaction.Response.GetErrorCode();
			if(errorCodeAttribute != null)
			{
				//   487 (Role Conflict):  Indicates a Role Conflict; this error
				//   response MUST include a USERNAME, and MESSAGE-INTEGRITY
				//   attribute, authenticating the ERROR response.  Section 7.2.1.1
				//   explains how to handle this response.
				if(transaction.Response.GetErrorCode().errorCode == 487)
				{
					HandleRoleConflictFromConnectivityCheckResponse(generatingPair, transaction);
					return;
				}

				Logger.Log("Connectivity check returned error response", Logger.Level.Warn);
				generatingPair.state = CandidatePair.State.FAILED;
				CheckIfDone();
				return;
			}

			var ra = transaction.Response.GetXORMappedAddress();

			if(ra == null)
			{
				Logger.Log("Missing XOR Mapped Address in bind response", Logger.Level.Warn);
				generatingPair.state = CandidatePair.State.FAILED;
				CheckIfDone();
				return;
			}

			// Selected the local candidate that reflects the received reflexive address
			Candidate localCandidate = null;
			IPEndPoint reflexiveAddress = ra.IPEndPoint;

			// We know the local candidate, we probably ran into it as a base candidate of some other candidate
			if(generatingPair.localCandidate.HasEndPoint(reflexiveAddress))
			{
				localCandidate = generatingPair.localCandidate;
			}
			else
			{
				lock(iceController.localCandidatesLock)
				{
					IEnumerable<Candidate> matchingCandidates = from c in this.iceController.localCandidates where c.HasEndPoint(reflexiveAddress) select c;
					if(matchingCandidates.Count() != 0) localCandidate = matchingCandidates.First();
					
					if(localCandidate == null)
					{
						// Create a peer reflexive candidate for the reflexive address, the priority
						// is in the response
						var priorityAttribute = transaction.request.GetAttribute<AttributeInt>(AttributeType.Priority);
						// The priority is read from the PRIORITY attribute of the request this
						// transaction sent, and the ushort cast keeps its low 16 bits.
						localCandidate = Candidate.CreatePeerReflexiveCandidateFromResponse(generatingPair.localCandidate, reflexiveAddress, (ushort)priorityAttribute.value);
						// The add happens under localCandidatesLock, matching every other reader
						// of this list.
						this.iceController.localCandidates.Add(localCandidate);

						if(Logger.logLevel == Logger.Level.Developer)
							Logger.Log("Creating peer reflexive candidate: " + localCandidate, Logger.Level.Warn);
					}
				}
			}

			// Check for the candidate pair described by the local and remote candidates
			CandidatePair validatedPair = this.candidatePairs.Find(cp => cp.localCandidate == localCandidate && cp.remoteCandidate == generatingPair.remoteCandidate);

			// There was no matching candidate pair, make one
			if(validatedPair == null)
			{
				validatedPair = new CandidatePair(localCandidate, generatingPair.remoteCandidate, this);

				string username = this.remoteUsernameFragment + ":" + this.localUsernameFragment;;
				IceCredentials credentials = new IceCredentials(username, this.remotePassword);
				credentials.CalculateHashKey();

				validatedPair.localCandidate.AddRemoteCredentials(validatedPair.remoteCandidate, credentials);
			}

			// Repeated successful checks add the same pair again; there is no duplicate check.
			this.validCandidatePairs.Add(validatedPair);

			//   o  Set the state of the pair that generated the check to
			//      Succeeded.
			generatingPair.state = CandidatePair.State.SUCCEEDED;

			//   o  Check the state of all candidate pairs with the same foundation,
			//      and set the state of all candidate pairs with the same foundation
			//      that are Frozen to Waiting.
			foreach(CandidatePair pair in this.candidatePairs)
			{
				if(pair.localCandidate.foundation == generatingPair.localCandidate.foundation &&
					pair.remoteCandidate.foundation == generatingPair.remoteCandidate.foundation &&
					pair.state == CandidatePair.State.FROZEN)
				{
					pair.state = CandidatePair.State.WAITING;
				}
			}

			// The controlling side nominates if its own request carried USE-CANDIDATE. The
			// controlled side completes a pre-nomination here.
			if(isControlling) // Aggressive Nomination
			{
				if(transaction.request.GetAttribute<Stun.Attribute>(AttributeType.UseCandidate) != null)
				{
					generatingPair.isNominated = true;
				}
			}
			else
			{
				if(generatingPair.isPreNominated)
				{
					generatingPair.isNominated = true;
					OnCandidatePairSelected(generatingPair);
				}
			}

			CheckIfDone();
		}

		/// <summary>
		/// When controlling without forceRelayOnly, a single succeeded non-relayed pair ends the
		/// checks without waiting for relay checks. Otherwise the checks end only when every pair
		/// is SUCCEEDED or FAILED. In this class a pair is set SUCCEEDED only after a valid pair
		/// was added, so a direct success leads to FinishSession.
		/// </summary>
		public void CheckIfDone()
		{
			// Check to see if there are any pending checks, done
			bool foundSucceededControllingPair = false;

			if(this.isControlling && !this.iceController.iceConfig.forceRelayOnly)
			{
				// ICE states that we should nominate once we get a successful connectivity check.  As the controlling endpoint we go through all pairs in order of priority and assign
				// the first one selected the USE-CANDIDATE flag.

				// If we have a successful candidate that is direct.  Don't wait for connectivity to be validated to use a relay connection

				foreach(CandidatePair pair in this.candidatePairs)
				{
					if(!(pair.localCandidate.candidateType == CandidateType.RELAYED || pair.remoteCandidate.candidateType == CandidateType.RELAYED))
					{
						if(pair.state == CandidatePair.State.SUCCEEDED)
						{
							foundSucceededControllingPair = true;
							break;
						}
					}
				}
			}

			bool done = false;

			if(!foundSucceededControllingPair)
			{
				done = true;

				foreach(CandidatePair cp in this.candidatePairs)
				{
					if(cp.state != CandidatePair.State.SUCCEEDED && cp.state != CandidatePair.State.FAILED)
					{
						done = false;
						break;
					}
				}
			}

			// After one candidate pair at least was successful, or all pair attempts have succeeded or
			// failed, or after we are done waiting candidates.
			if((foundSucceededControllingPair || done) && this.validCandidatePairs.Count == 0)
			{
				// No succesful pairs found	
				this.state = Session.State.FAILED;
			}
			else if((foundSucceededControllingPair || done) && this.validCandidatePairs.Count > 0)
			{
				FinishSession();
			}
		}

		/// <summary>
		/// Runs its body only once, because COMPLETED and FAILED both return early. It cancels this
		/// session's outstanding checks on every candidate controller; a controlling agent then
		/// nominates the highest-priority valid pair, which is relayed only under forceRelayOnly.
		/// </summary>
		void FinishSession()
		{
			if(this.state == State.COMPLETED || this.state == State.FAILED)
				return;

			this.state = State.COMPLETED;

			// No more requests need to be sent for this session
			lock(iceController.candidateStunControllersLock)
			{
				foreach(Stun.Controller sc in iceController.candidateStunControllers)
				{
					sc.openTransactions.CancelTransaction(t => t.request.GetUsername()?.value == this.remoteUsernameFragment + ":" + this.localUsernameFragment);
				}
			}

			// The controlling agent MUST include the USE-CANDIDATE attribute in order to nominate a candidate pair (Section 8.1.1).
			if(isControlling)
			{
				ulong maxCandidatePriority = 0;
				CandidatePair selected = null;
				foreach(CandidatePair pair in this.validCandidatePairs)
				{
					// The strict comparison keeps the first pair among equal priorities.
					if(pair.Priority > maxCandidatePriority)
					{
						if(this.iceController.iceConfig.forceRelayOnly)
						{
							if(pair.localCandidate.candidateType == CandidateType.RELAYED || pair.remoteCandidate.candidateType == CandidateType.RELAYED)
							{
								maxCandidatePriority = pair.Priority;
								selected = pair;
							}
						}
						else
						{
							maxCandidatePriority = pair.Priority;
							selected = pair;
						}
					}

					Logger.Log("Session Candidate: " + pair.ToString(), Logger.Level.Developer);
				}

				Logger.Log("Nominated Pair: " + selected.ToString(), Logger.Level.Debug);

				IPEndPoint remote;
				IPEndPoint local;
				Candidate remoteCandidate;
				Candidate localCandidate;

				var nominationAttributes = new List<Stun.Attribute>();
				nominationAttributes.Add(new Stun.Attribute(AttributeType.UseCandidate));
				
				remoteCandidate = selected.remoteCandidate;
				localCandidate = selected.localCandidate.baseCandidate;
				remote = remoteCandidate.transportEndPoint;
				// Same family resolution as in PerformNextConnectivityCheck.
				local = localCandidate.GetTransportEndPoint(remote.AddressFamily, true);
				remote = remoteCandidate.GetTransportEndPoint(local.AddressFamily, false);

				// We should only bind on the selected candidate for regular nomination  - other bindings should have already completed
				selected.localCandidate.stunController.SendBindRequest(t => OnCandidatePairSelected(selected), this.iceController.OnFailedToSelectCandidate, nominationAttributes, remote, local, 5);
			}
		}

		/// <summary>
		/// After a restart it reports the old and new pair through onConnectionReEstablished.
		/// Otherwise it reports the first selection through onCandidatePairSelected.
		/// </summary>
		void OnCandidatePairSelected(CandidatePair selectedPair)
		{
			Logger.Log("Selected Pair: " + selectedPair, Logger.Level.Debug);
			this.state = Session.State.COMPLETED;
			this.selectedPair = selectedPair;

			// No more requests need to be sent for this session
			lock(iceController.candidateStunControllersLock)
			{
				foreach(Stun.Controller sc in iceController.candidateStunControllers)
				{
					sc.openTransactions.CancelTransaction(t => t.request.GetUsername()?.value == this.remoteUsernameFragment + ":" + this.localUsernameFragment);
				}
			}

			if(this.isRestarting)
			{
				// isRestarting is cleared only after the callback, so the callback still sees the
				// restart.
				iceController.onConnectionReEstablished?.Invoke(this.candidatePairToReplaceAfterRestart, selectedPair);
				this.isRestarting = false;
			}
			else
				iceController.onCandidatePairSelected?.Invoke(selectedPair);
		}

		/// <summary>
		/// Ufrags, passwords and tieBreaker are kept. selectedPair must be saved before it is
		/// nulled below, and CleanUp must run before candidatePairs is cleared because it walks
		/// that list.
		/// </summary>
		public void Restart()
		{
			foreach(CandidatePair pair in candidatePairs)
			{
				// All four combinations of plain and dual-stack endpoints are revoked.
				pair.localCandidate.stunController.RevokeBinding(pair.remoteCandidate.transportEndPoint, pair.localCandidate.transportEndPoint);
				pair.localCandidate.stunController.RevokeBinding(pair.remoteCandidate.transportEndPoint, pair.localCandidate.transportEndPointDualStack);
				pair.localCandidate.stunController.RevokeBinding(pair.remoteCandidate.transportEndPointDualStack, pair.localCandidate.transportEndPoint);
				pair.localCandidate.stunController.RevokeBinding(pair.remoteCandidate.transportEndPointDualStack, pair.localCandidate.transportEndPointDualStack);
			}

			this.isRestarting = true;
			this.candidatePairToReplaceAfterRestart = this.selectedPair;

			this.state = Session.State.NOT_STARTED;
			CleanUp(false);
			candidatePairs.Clear();
			this.selectedPair = null;
			validCandidatePairs.Clear();
			triggeredCheckQueue.Clear();
			remoteCandidates.Clear();
			defaultCandidatePair = null;
		}

		/// <summary>
		/// The role is inferred from the request we sent. If we sent ICE-CONTROLLED, the peer wants
		/// us controlling; if we sent ICE-CONTROLLING, we become controlled.
		/// </summary>
		public void HandleRoleConflictFromConnectivityCheckResponse(CandidatePair generatingPair, Transaction<Stun.Message> transaction)
		{
			var iceControlled = transaction.request.GetAttribute<AttributeLong>(AttributeType.IceControlled);
			var iceControlling = transaction.request.GetAttribute<AttributeLong>(AttributeType.IceControlling);

			if(iceControlled != null)
				this.isControlling = true;
			else if(iceControlling != null)
				this.isControlling = false;

			// The checks are performed again since its request was not replied with success previously
			generatingPair.state = CandidatePair.State.WAITING;

			// The pair is queued once, so a repeated 487 does not grow the queue.
			if(!this.triggeredCheckQueue.Contains(generatingPair))
				this.triggeredCheckQueue.Add(generatingPair);
		}

		/// <summary>
		/// Equal tiebreakers count as the peer's value being greater or equal. With ours at 10:
		/// when controlling, a peer ICE-CONTROLLING of 20 gets a 487 and a value of 5 switches us
		/// to controlled. When controlled, a peer ICE-CONTROLLED of 20 switches us to controlling
		/// and a value of 5 gets a 487.
		/// </summary>
		public Boolean HandleRoleConflictFromIncomingConnectivityCheck(Stun.Controller stunController, Stun.Message request, IPEndPoint source, IPEndPoint receivedAt)
		{
			if(this.isControlling)
			{
				var iceControlling = request.GetAttribute<AttributeLong>(AttributeType.IceControlling);

				if(iceControlling != null)
				{
					// The long to ulong cast reinterprets the bits, so the comparison is unsigned
					// like tieBreaker.
					ulong value = (ulong)iceControlling.value;

					if(value >= this.tieBreaker)
					{
						SendRoleConflictResponse(stunController, request, source, receivedAt);
						return true;
					}

					this.isControlling = false;
				}
			}
			else // Controlled
			{
				var iceControlled = request.GetAttribute<AttributeLong>(AttributeType.IceControlled);

				if(iceControlled != null)
				{
					ulong value = (ulong)iceControlled.value;

					// Generate role conflict for peer
					if(value >= this.tieBreaker)
					{
						this.isControlling = true;
					}
					else
					{
						SendRoleConflictResponse(stunController, request, source, receivedAt);
						return true;
					}
				}
			}

			return false;
		}

		public void SendRoleConflictResponse(Stun.Controller stunController, Stun.Message request, IPEndPoint source, IPEndPoint receivedAt)
		{
			// Send a 487 Role Conflict error response for their role conflict
			stunController.SendErrorResponse(MessageMethod.Bind, 487, "Role Conflict", source, receivedAt, request);
		}

		/// <summary>
		/// Returns null only when no local candidate owns receivedAt. An unknown source becomes a
		/// peer reflexive remote candidate. A new pair starts WAITING and is queued; existing
		/// FROZEN or WAITING pairs are queued once; FAILED pairs are reset to WAITING and queued;
		/// IN_PROGRESS and SUCCEEDED pairs are left unchanged.
		/// </summary>
		public CandidatePair CreateNewCandidatePairIfNecessary(Stun.Controller stunController, Stun.Message request, IPEndPoint remoteEndPoint, IPEndPoint receivedAt)
		{
			Candidate localCandidate;
			Candidate remoteCandidate;

			// We don't actually know what the local candidate is that this check represents, the check arrived at the address we sent from. We might have sent from a relay or srfx address
			// that is different from the host candidate that runs the stun controller
			lock(iceController.localCandidatesLock)
			{
				localCandidate = iceController.localCandidates.Find(delegate(Candidate candidate) { return candidate.HasEndPoint(receivedAt); });
				if(localCandidate != null)
					localCandidate = localCandidate.baseCandidate; // We want to test the connection between local and remote host addresses, so use the base candidate that owns the stun controller generating the request
			}

			if(localCandidate == null) // We didn't find the local candidate
			{
				Logger.Log("Can not find local candidate: " + receivedAt, Logger.Level.Fatal);
				return null;
			}

			// We know the local candidate, now we need the remote candidate
			remoteCandidate = this.remoteCandidates.Find(delegate(Candidate c) { return c.HasEndPoint(remoteEndPoint); });

			// The remote candidate is not one we were provided by the client - create it
			// 	Candidates constructed
			// 	from peer-derived candidates are known as peer reflexive, since they
			// 	represent a peer candidate that is discovered through its reflection.
			if(remoteCandidate == null)
			{
				// The peer's PRIORITY attribute is read and used unchanged.
				uint priority = (uint) request.GetAttribute<AttributeInt>(AttributeType.Priority).value;
				remoteCandidate = Candidate.CreatePeerReflexiveCandidateFromRequest(stunController, remoteEndPoint, priority);
				this.remoteCandidates.Add(remoteCandidate);

				if(Logger.logLevel == Logger.Level.Developer)
					Logger.Log("Creating new remote candidate: " + remoteCandidate, Logger.Level.Info);

				// Channel bind to peer reflexive addresses
				if(localCandidate.candidateType == CandidateType.RELAYED)
				{
					TurnExtension turnExt = localCandidate.stunController.GetExtension<TurnExtension>();
					// Without a channel to the new remote address, the relay has no channel for
					// this peer.
					turnExt.SendChannelBindRequest(remoteEndPoint);
				}
			}

			// We now have the local and remote candidate - check the candidate pairs for existing checks
			CandidatePair candidatePair = this.candidatePairs.Find(delegate(CandidatePair x)
			{
				return x.localCandidate == localCandidate && x.remoteCandidate == remoteCandidate;
			});

			if(candidatePair == null)
			{
				// If not on the check list, we create a candidate pair and start a new connectivity check
				candidatePair = new CandidatePair(localCandidate, remoteCandidate, this) {state = CandidatePair.State.WAITING};

				if(Logger.logLevel == Logger.Level.Developer)
					Logger.Log("Creating new candidate pair: " + candidatePair, Logger.Level.Info);

				string username = this.remoteUsernameFragment + ":" + this.localUsernameFragment;
				IceCredentials credentials = new IceCredentials(username, this.remotePassword);
				credentials.CalculateHashKey();

				candidatePair.localCandidate.AddRemoteCredentials(candidatePair.remoteCandidate, credentials);

				this.candidatePairs.Add(candidatePair);
				this.triggeredCheckQueue.Add(candidatePair);

				// Performing a connectivity check immediately may result in a wonky
				// stun message being sent first (one with USE-CANDIDATE before any others)
				// so we force the pair to check later in the loop
			}
			else
			{
				if(candidatePair.state == CandidatePair.State.FROZEN || candidatePair.state == CandidatePair.State.WAITING)
				{
					if(!this.triggeredCheckQueue.Contains(candidatePair))
						this.triggeredCheckQueue.Add(candidatePair);
				}
				else if(candidatePair.state == CandidatePair.State.FAILED)
				{
					// 	When there is a failure or timeout on
					//   the connectivity check, the agent sets the state of the pair to Failed.

					// Enqueue a new triggered connectivity check
					candidatePair.state = CandidatePair.State.WAITING;

					if(!this.triggeredCheckQueue.Contains(candidatePair))
						this.triggeredCheckQueue.Add(candidatePair);
				}
			}

			return candidatePair;
		}

		// Clean up permissions on the remote relay and binddings on our local peers
		public void CleanUp(bool preserveSelectedPair=true)
		{
			if(remoteRelayEndPoint != null)
			{
				Candidate sipRelayCandidate = this.iceController.sipRelayCandidate;
				TurnExtension turnExt = sipRelayCandidate.stunController.GetExtension<TurnExtension>();
				turnExt.RevokePermission(this.remoteRelayEndPoint.Address);

				IPEndPoint remoteTransportEndpoint = sipRelayCandidate.GetTransportEndPoint(remoteRelayEndPoint.AddressFamily, false);
				IPEndPoint ourLocalTurnEndPoint = new IPEndPoint(remoteRelayEndPoint.Address, turnExt.TurnServerEndpoint.Port);
				turnExt.RevokePermission(remoteTransportEndpoint.Address, remoteRelayEndPoint, ourLocalTurnEndPoint, sipRelayCandidate.transportEndPoint);
			}

			foreach(CandidatePair pair in this.candidatePairs)
			{
				if(pair == this.selectedPair && preserveSelectedPair)
				{
					continue;
				}

				Candidate remoteCandidate = pair.remoteCandidate;
				Candidate localCandidate = pair.localCandidate;
				Candidate baseCandidate = pair.localCandidate.baseCandidate; // If our candidate is not host, then its stun controller will not be attached to a local host, instead it will be attached to a TURN candidate

				// If we are cleaning up after a restart and this binding will be used to replace the selected candidate pair, don't clean up its bindings
				if(preserveSelectedPair && baseCandidate == this.selectedPair.localCandidate.baseCandidate && remoteCandidate.HasEndPoint(this.selectedPair.remoteCandidate.transportEndPoint))
					continue;

				TurnExtension turnExt = baseCandidate.stunController.GetExtension<TurnExtension>();

				// Close the restricted bindings between the remote candidate endpoints and the local candidate local and remote endpoints
				turnExt.stunController.RevokeBinding(remoteCandidate.transportEndPoint, localCandidate.transportEndPoint);
				turnExt.stunController.RevokeBinding(remoteCandidate.transportEndPoint, localCandidate.transportEndPointDualStack);
				turnExt.stunController.RevokeBinding(remoteCandidate.transportEndPointDualStack, localCandidate.transportEndPoint);
				turnExt.stunController.RevokeBinding(remoteCandidate.transportEndPointDualStack, localCandidate.transportEndPointDualStack);

				// Channels exist only on relayed candidates, for both remote endpoint variants.
				if(localCandidate.candidateType == CandidateType.RELAYED)
				{
					turnExt.RevokeChannel(remoteCandidate.transportEndPoint);
					turnExt.RevokeChannel(remoteCandidate.transportEndPointDualStack);
				}
			}
		}

		/// <summary>
		/// Releases all bindings, including the selected pair's. Lists and state stay as they are.
		/// </summary>
		public void Dispose()
		{
			CleanUp(false);
		}
	}
}
