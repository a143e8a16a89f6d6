/*
 * Tracks requests that are still waiting for an answer, until a response arrives, a timeout ends
 * them or they are cancelled. Each Transaction owns a one-shot timer that is armed once per send,
 * and every expiry either retransmits or fails the transaction. TransactionList indexes the open
 * transactions by request id, and AddTransaction arms the first timeout. Completion, cancellation
 * and the final timeout all remove the entry. Complete, OnTimeout and Cancel decide under the
 * transaction's stateLock through the isComplete flag, so at most one of onComplete or onFail runs
 * through them, and always outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;

namespace DraraNor.Stun {

	/* A request waiting for its response. Retransmits with a doubling timeout, then waits
	 * finalRetransmissionTimeoutMultiplier times the first timeout after the last send and fails
	 * (with no retransmissions, the timeout itself).
	 * https://tools.ietf.org/html/rfc5389#section-7.2.1
	 */
	public class Transaction<T> : IDisposable where T : IMessage {

		/// <summary>
		/// Its TransactionID is the key under which TransactionList stores the transaction.
		/// </summary>
		public readonly T request;
		public T Response { get; private set; }

		public IPEndPoint RequestSource { get; private set; }
		public IPEndPoint RequestDestination { get; private set; }
		public IPEndPoint ResponseSource { get; private set; }
		public IPEndPoint ResponseDestination { get; private set; }
		public IPEndPoint associatedAllocation;

		public readonly Action<Transaction<T>> onComplete;
		public readonly Action<Transaction<T>> onFail;
		/// <summary>
		/// When this is null, OnTimeout rearms the timer itself; when it is set, the timer runs
		/// again only if the callback calls StartTimeout.
		/// </summary>
		readonly Action<Transaction<T>> onTimeoutResend;

		public readonly int maxRetransmissions;
		readonly int initialTimeout;
		readonly int finalTimeoutMultiplier;
		/// <summary>
		/// Holds the current backed-off wait; ResendingFailedRequest advances it on each
		/// retransmission.
		/// </summary>
		readonly RoundTripTimeout timeout;
		int retransmissions = 0;

		/// <summary>
		/// Started in the constructor and stopped in Complete, so RoundTripTime freezes once a
		/// response is recorded.
		/// </summary>
		readonly Stopwatch stopwatch = new Stopwatch();
		/// <summary>
		/// Internal so that TransactionList.Cancel can check and dispose under the same lock.
		/// </summary>
		internal readonly object stateLock = new object();
		/// <summary>
		/// Created on first use and then reused through Change; it becomes null again once the
		/// transaction ends.
		/// </summary>
		Timer timer;
		bool isComplete = false;
		/// <summary>
		/// Set by AddTransaction so the final timeout can remove the transaction from its list.
		/// </summary>
		internal TransactionList<T> list;

		public bool IsComplete { get { lock(stateLock) return isComplete; } }

		public Transaction(Controller owner, IPEndPoint source, IPEndPoint target, T request,
		                   Action<Transaction<T>> onComplete, Action<Transaction<T>> onTimeoutResend, Action<Transaction<T>> onFail,
		                   int timeoutMs, int maxRetransmissions) {
			this.RequestSource = source;
			this.RequestDestination = target;
			this.request = request;
			this.onComplete = onComplete;
			this.onTimeoutResend = onTimeoutResend;
			this.onFail = onFail;
			this.initialTimeout = timeoutMs;
			this.maxRetransmissions = maxRetransmissions;
			// Falls back to 16 when there is no owner or config.
			this.finalTimeoutMultiplier = owner != null && owner.config != null ? owner.config.finalRetransmissionTimeoutMultiplier : 16;
			this.timeout = new RoundTripTimeout(timeoutMs);
			stopwatch.Start();
		}

		// Arms the timer for the current send: the (doubled) timeout, or the final wait after the last retransmission.
		public void StartTimeout() {
			lock(stateLock) {
				// A rearm after completion is ignored, so a late resend callback cannot revive a
				// finished transaction.
				if(isComplete) return;
				// Example with a 500 ms start, 2 retransmissions and multiplier 16: wait 500, then
				// 1000 after the first resend, then, once retransmissions equals 2, wait 500 * 16
				// = 8000 before failing.
				int wait = retransmissions < maxRetransmissions || maxRetransmissions == 0 ? timeout.Timeout : initialTimeout * finalTimeoutMultiplier;
				// The period is Timeout.Infinite, so the timer fires once per arming.
				if(timer == null) timer = new Timer(OnTimeout, null, wait, Timeout.Infinite);
				else timer.Change(wait, Timeout.Infinite);
			}
		}

		/// <summary>
		/// Runs on a thread-pool timer thread; the choice between resend and failure is made under
		/// the lock, and the callbacks run after the lock is released.
		/// </summary>
		void OnTimeout(object state) {
			bool resend;
			lock(stateLock) {
				if(isComplete) return;
				resend = retransmissions < maxRetransmissions;
				if(resend) {
					retransmissions++;
					timeout.ResendingFailedRequest();
				} else {
					isComplete = true;
					// isComplete is set before the lock is released, so a Complete that races in
					// finds the transaction done and does nothing.
					DisposeTimer();
				}
			}
			if(resend) {
				if(onTimeoutResend != null) onTimeoutResend(this);
				else StartTimeout();
				return;
			}
			// Remove checks identity, so an entry that a newer transaction with the same id put in
			// its place stays.
			if(list != null) list.Remove(this);
			onFail?.Invoke(this);
		}

		// Milliseconds from the first send to the response.
		public long RoundTripTime() {
			// Before a response, this is the time so far; after Complete it stays fixed.
			return stopwatch.ElapsedMilliseconds;
		}

		// Records the response and runs onComplete when success, else onFail. Runs once.
		public void Complete(T response, IPEndPoint responseSource, IPEndPoint responseDestination, bool success) {
			lock(stateLock) {
				// A second call, or a call after a timeout or cancellation, returns without any
				// callback.
				if(isComplete) return;
				isComplete = true;
				DisposeTimer();
				stopwatch.Stop();
				Response = response;
				ResponseSource = responseSource;
				ResponseDestination = responseDestination;
			}
			if(success) onComplete?.Invoke(this);
			else onFail?.Invoke(this);
		}

		/// <summary>
		/// Callers hold stateLock.
		/// </summary>
		void DisposeTimer() {
			if(timer != null) timer.Dispose();
			timer = null;
		}

		/// <summary>
		/// Ends the transaction without any callback; a timer tick already queued sees isComplete
		/// and returns.
		/// </summary>
		public void Dispose() {
			lock(stateLock) {
				isComplete = true;
				DisposeTimer();
			}
		}
	}

	/* The open transactions of a controller, by transaction id. */
	public class TransactionList<T> : IDisposable where T : IMessage {

		readonly Dictionary<ReadOnlyByteArray, Transaction<T>> transactions = new Dictionary<ReadOnlyByteArray, Transaction<T>>();
		readonly object listLock = new object();

		public void AddTransaction(Transaction<T> transaction) {
			lock(listLock) {
				// Indexer assignment replaces any entry already stored under the same id.
				transactions[transaction.request.TransactionID] = transaction;
			}
			// The timer is armed only after the transaction can be found, so a response that
			// arrives immediately can already complete it.
			transaction.list = this;
			transaction.StartTimeout();
		}

		public Transaction<T> GetTransaction(ReadOnlyByteArray transactionID) {
			lock(listLock) {
				Transaction<T> t;
				transactions.TryGetValue(transactionID, out t);
				return t;
			}
		}

		/// <summary>
		/// Looking up and removing in one locked step means that of several concurrent completers
		/// or cancellers, only one gets the transaction.
		/// </summary>
		Transaction<T> Take(ReadOnlyByteArray transactionID) {
			lock(listLock) {
				Transaction<T> t;
				if(transactions.TryGetValue(transactionID, out t)) transactions.Remove(transactionID);
				return t;
			}
		}

		internal void Remove(Transaction<T> transaction) {
			lock(listLock) {
				Transaction<T> t;
				if(transactions.TryGetValue(transaction.request.TransactionID, out t) && t == transaction) {
					transactions.Remove(transaction.request.TransactionID);
				}
			}
		}

		public void CompleteTransaction(T response, IPEndPoint source, IPEndPoint receivedAt, bool success = true) {
			// Taking the entry first means a duplicate response finds nothing; with success false,
			// onFail runs instead of onComplete.
			Transaction<T> t = Take(response.TransactionID);
			if(t != null) t.Complete(response, source, receivedAt, success);
		}

		// Returns whether the transaction was open.
		public bool CancelTransaction(T message, bool invokeOnFail) {
			Transaction<T> t = Take(message.TransactionID);
			if(t == null) return false;
			Cancel(t, invokeOnFail);
			return true;
		}

		public bool CancelTransaction(Transaction<T> transaction, bool invokeOnFail) {
			return CancelTransaction(transaction.request, invokeOnFail);
		}

		/// <summary>
		/// Matches are found and removed under listLock, then disposed outside it without running
		/// onFail.
		/// </summary>
		public void CancelTransaction(Func<Transaction<T>, bool> predicate) {
			List<Transaction<T>> cancelled;
			lock(listLock) {
				cancelled = transactions.Values.Where(predicate).ToList();
				foreach(Transaction<T> t in cancelled) transactions.Remove(t.request.TransactionID);
			}
			foreach(Transaction<T> t in cancelled) t.Dispose();
		}

		void Cancel(Transaction<T> t, bool invokeOnFail) {
			bool wasOpen;
			// Checking and disposing under the transaction's lock keeps a concurrent Complete or
			// timeout from also running its callback.
			lock(t.stateLock) {
				wasOpen = !t.IsComplete;
				t.Dispose();
			}
			if(invokeOnFail && wasOpen) t.onFail?.Invoke(t);
		}

		public void CancelAllTransactions() {
			// None of the cancelled transactions gets onFail.
			CancelTransaction(t => true);
		}

		public void Dispose() {
			CancelAllTransactions();
		}
	}
}
