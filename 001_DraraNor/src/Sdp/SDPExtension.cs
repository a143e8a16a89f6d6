/*
 * Sends offers and answers as data through this controller's TURN allocation. An offer gets a
 * random transaction id and a retransmitting transaction. An answer reuses the offer's id, and
 * HandleReceive uses that id to complete the pending offer. Received messages and failed offers
 * are queued from the receive side. Update drains both queues on the caller's thread, so onMessage
 * and onFail run only there.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using DraraNor.Stun;
using DraraNor.Turn;

namespace DraraNor.Sdp
{
	/// <summary>
	/// Carries offers and answers to the peer's relayed address through our TURN allocation.
	/// Offers are retransmitted until answered; received messages and failures are delivered on Update().
	/// </summary>
	public class SDPExtension : IStunExtension
	{
		readonly Action<Message, IPEndPoint> onMessage;
		readonly ConcurrentQueue<Tuple<Message, IPEndPoint>> received = new ConcurrentQueue<Tuple<Message, IPEndPoint>>();
		readonly ConcurrentQueue<Tuple<Transaction<Message>, Action<Transaction<Message>>>> failed = new ConcurrentQueue<Tuple<Transaction<Message>, Action<Transaction<Message>>>>();
		readonly TransactionList<Message> offers = new TransactionList<Message>();

		public SDPExtension(Action<Message, IPEndPoint> onMessage)
		{
			this.onMessage = onMessage;
		}

		public void SendInitialOffer(IPEndPoint remoteRelayEndPoint, SdpMessage offer, Action<Transaction<Message>> onFail)
		{
			byte[] id = new byte[12];
			// The random id is what lets an answer be matched to this offer.
			RandomNumberGenerator.Fill(id);
			Message message = new Message(MessageType.INVITE, new ReadOnlyByteArray(id), offer);

			IPEndPoint source = stunController.GetExtension<TurnExtension>().allocationEndPoint;
			// On each retransmission the offer is sent again and the timeout restarts. A final
			// failure is only queued, so onFail runs later inside Update.
			Transaction<Message> transaction = new Transaction<Message>(stunController, source, remoteRelayEndPoint, message,
				null,
				t => { Send(t.request, t.RequestDestination); t.StartTimeout(); },
				t => failed.Enqueue(Tuple.Create(t, onFail)),
				stunController.config.defaultRetransmissionTimeout, stunController.config.maxRetransmissionCount);
			offers.AddTransaction(transaction);
			// The first send happens here. The transaction only covers the resends.
			Send(message, remoteRelayEndPoint);
		}

		public void SendAnswer(IPEndPoint target, SdpMessage answer, ReadOnlyByteArray offerTransactionID)
		{
			// The answer carries the offer's transaction id, so the sender's pending offer can be
			// found.
			Send(new Message(MessageType.ANSWER, offerTransactionID, answer), target);
		}

		void Send(Message message, IPEndPoint target)
		{
			byte[] bytes = message.ToBytes();
			stunController.GetExtension<TurnExtension>().SendData(bytes, 0, bytes.Length, target);
		}

		public override bool HandleReceive(byte[] buffer, int index, int count, IPEndPoint remote, IPEndPoint receivedAt)
		{
			// Returning false lets the other extensions handle data that isn't an SDP message.
			if (!Message.IsSdpMessage(buffer, index, count))
				return false;

			Message message = new Message(buffer, index, count);
			if (message.messageType == MessageType.ANSWER)
			{
				// only the first answer to a pending offer counts; answers to retransmitted offers are dropped
				if (offers.GetTransaction(message.TransactionID) == null)
					return true;
				offers.CompleteTransaction(message, remote, receivedAt);
			}
			// Offers and the answers that matched are both delivered through onMessage.
			received.Enqueue(Tuple.Create(message, remote));
			return true;
		}

		/// <summary>
		/// Main thread: delivers received offers/answers and failed offers.
		/// </summary>
		public void Update()
		{
			Tuple<Message, IPEndPoint> m;
			// All received messages are delivered before any failed offers are reported.
			while (received.TryDequeue(out m))
				onMessage(m.Item1, m.Item2);

			Tuple<Transaction<Message>, Action<Transaction<Message>>> f;
			while (failed.TryDequeue(out f))
				f.Item2?.Invoke(f.Item1);
		}

		public override int GetExtensionPriority()
		{
			return 300;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				offers.Dispose();
		}
	}
}
