/*
 * Lets several protocols share one controller by offering each of them the same hooks in priority
 * order. IStunExtension defines the hooks, and ExtensionList keeps the extensions sorted by
 * descending priority. ExtensionList runs its loops over a copy taken under a lock, so an
 * extension can be added while a dispatch is running. StunExtension has priority 0, so it is asked
 * after every extension that keeps the default. It checks that a datagram is STUN, has the
 * controller parse it, and routes requests, indications and responses back to the controller's
 * handlers by message class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace DraraNor.Stun {

	/* A protocol plugged into a Stun.Controller (TURN, ICE, SDP and the plain STUN one).
	 * Every hook answers "not mine" (false/null) unless overridden.
	 */
	public abstract class IStunExtension : IDisposable {

		/// <summary>
		/// Set by ExtensionList.AddExtension before the extension joins the list; the StunExtension
		/// hooks call it without a null check, so an extension must be added before it sees
		/// traffic.
		/// </summary>
		public Controller stunController;

		/// <summary>
		/// The three factory hooks parse at bufferIndex, and a null result means another extension
		/// should try; ForEachUntilNotNull below stops at the first non-null one.
		/// </summary>
		public virtual MessageMethod CreateMessageMethod(byte[] buffer, int bufferIndex) { return null; }
		public virtual MessageClass CreateMessageClass(byte[] buffer, int bufferIndex) { return null; }
		/// <summary>
		/// The transaction id is passed along because XOR-encoded address attributes need it to
		/// decode their value.
		/// </summary>
		public virtual Attribute CreateAttribute(byte[] buffer, int bufferIndex, ReadOnlyByteArray transactionID) { return null; }
		public virtual bool HandleReceive(byte[] buffer, int index, int count, IPEndPoint remote, IPEndPoint receivedAt) { return false; }
		public virtual bool HandleRequest(Message request, IPEndPoint source, IPEndPoint receivedAt) { return false; }
		public virtual bool HandleIndication(Message message, IPEndPoint remote, IPEndPoint receivedAt) { return false; }
		public virtual bool HandleResponse(Transaction<Message> transaction, Message response, IPEndPoint source, IPEndPoint receivedAt) { return false; }
		/// <summary>
		/// isComplete is passed by ref so a handler can tell the caller whether the transaction is
		/// finished; handlers that return false leave it as the caller set it.
		/// </summary>
		public virtual bool HandleErrorResponse(Transaction<Message> transaction, Message response, IPEndPoint source, ref bool isComplete) { return false; }
		public virtual bool Send(Message message, IPEndPoint target, IPEndPoint source) { return false; }
		public virtual Credentials FindLocalCredentials(Message request) { return null; }

		// Extensions are asked in descending priority.
		public virtual int GetExtensionPriority() { return 100; }

		/// <summary>
		/// Subclasses release their resources by overriding Dispose(bool); on this path disposing
		/// is true.
		/// </summary>
		public void Dispose() {
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing) {
		}
	}

	public class ExtensionList : IDisposable {

		/// <summary>
		/// Not readonly because AddExtension replaces it with a newly sorted list; it is read and
		/// replaced only under listLock.
		/// </summary>
		List<IStunExtension> extensions = new List<IStunExtension>();
		readonly object listLock = new object();

		/// <summary>
		/// The loops below run callbacks over this copy without holding the lock; an extension
		/// added meanwhile is first seen by the next dispatch.
		/// </summary>
		IStunExtension[] Snapshot() {
			lock(listLock) return extensions.ToArray();
		}

		public void AddExtension(IStunExtension extension, Controller owner) {
			extension.stunController = owner;
			lock(listLock) {
				extensions.Add(extension);
				// OrderByDescending is a stable sort, so equal priorities keep their insertion
				// order: two extensions at 100 are asked in the order they were added, and both
				// come before StunExtension at 0.
				extensions = extensions.OrderByDescending(e => e.GetExtensionPriority()).ToList();
			}
		}

		public T GetExtension<T>() where T : IStunExtension {
			// Returns the first extension of type T (or a subclass) in priority order, or null if
			// there is none.
			return Snapshot().OfType<T>().FirstOrDefault();
		}

		// Asks every extension; true if any said true.
		public bool ForEachAny(Func<IStunExtension, bool> f) {
			bool any = false;
			// Uses |= rather than || so that f still runs for every extension after one of them
			// returns true; a short-circuit would skip the rest.
			foreach(IStunExtension e in Snapshot()) any |= f(e);
			return any;
		}

		public bool ForEachUntilTrue(Func<IStunExtension, bool> f) {
			// Stops at the first true, so lower-priority extensions are not asked at all.
			foreach(IStunExtension e in Snapshot()) if(f(e)) return true;
			return false;
		}

		public T ForEachUntilNotNull<T>(Func<IStunExtension, T> f) where T : class {
			foreach(IStunExtension e in Snapshot()) {
				T result = f(e);
				if(result != null) return result;
			}
			return null;
		}

		/// <summary>
		/// Each extension in the copy is disposed before the list is emptied.
		/// </summary>
		public void Dispose() {
			foreach(IStunExtension e in Snapshot()) e.Dispose();
			lock(listLock) extensions.Clear();
		}
	}

	/* Plain STUN (RFC 5389): recognises STUN messages, parses them and hands them to the controller;
	 * answers Binding requests; sends over the controller's socket. Asked last.
	 */
	public class StunExtension : IStunExtension {

		public override MessageMethod CreateMessageMethod(byte[] buffer, int bufferIndex) {
			// A method value that is not valid gives null, leaving the message type to another
			// extension.
			ushort methodValue = MessageMethod.ParseMethodValue(buffer, bufferIndex);
			return MessageMethod.IsValidMethod(methodValue) ? new MessageMethod(methodValue) : null;
		}

		public override MessageClass CreateMessageClass(byte[] buffer, int bufferIndex) {
			return MessageClass.Parse(buffer, bufferIndex);
		}

		public override Attribute CreateAttribute(byte[] buffer, int bufferIndex, ReadOnlyByteArray transactionID) {
			return AttributeType.CreateAttribute(buffer, bufferIndex, transactionID);
		}

		// A STUN message: top two bits zero, the magic cookie, a length that fits, a valid FINGERPRINT if any.
		public static bool IsStunMessage(byte[] buffer, int index, int count) {
			// The mask 0xC0 keeps the top two bits of the first byte, so any first byte of 0x40 or
			// more fails: 0x01 passes and 0x41 is rejected.
			if(count < MessageHeader.SIZE || (buffer[index] & 0xC0) != 0) return false;
			// Offset 2 skips the 2-byte message type to reach the length; ToUShort advances i, so
			// the next read at index + 4 is the cookie.
			int i = index + 2;
			int length = NetworkUtil.ToUShort(buffer, ref i);
			// Attribute values are padded to 4 bytes, so the length must be a multiple of 4, and
			// the header plus body must fit in count; bytes after the message are allowed.
			if(length % 4 != 0 || MessageHeader.SIZE + length > count) return false;
			if(NetworkUtil.ToUInt(buffer, ref i) != Controller.COOKIE) return false;
			// The fingerprint check covers only the header plus the declared length, not all of
			// count.
			return Message.HasValidFingerprint(buffer, index, MessageHeader.SIZE + length);
		}

		public override bool HandleReceive(byte[] buffer, int index, int count, IPEndPoint remote, IPEndPoint receivedAt) {
			if(!IsStunMessage(buffer, index, count)) return false;
			int i = index + 2;
			// IsStunMessage has already shown that this size fits in count.
			int length = MessageHeader.SIZE + NetworkUtil.ToUShort(buffer, ref i);
			// i goes back to the start of the message because ReadMessage reads the header again;
			// it advances i by ref.
			i = index;
			Message message = stunController.ReadMessage(buffer, ref i, length);

			if(message.MessageClass == MessageClass.Request) {
				// Only the request path also gets the raw buffer.
				stunController.HandleRequest(message, buffer, remote, receivedAt);
			} else if(message.MessageClass == MessageClass.Indication) {
				stunController.HandleIndication(message, remote, receivedAt);
			} else {
				// Success and error responses both land here and are matched to an open
				// transaction by id.
				Transaction<Message> transaction = stunController.openTransactions.GetTransaction(message.TransactionID);
				// A response with no open transaction, for example a late duplicate after the
				// transaction completed or timed out, is dropped.
				if(transaction != null) stunController.HandleResponse(transaction, message, remote, receivedAt);
			}
			// The datagram is claimed even when its response was dropped, so no other extension
			// gets it.
			return true;
		}

		public override bool HandleRequest(Message request, IPEndPoint source, IPEndPoint receivedAt) {
			// Only Binding is answered here; other request methods return false for other
			// extensions.
			if(request.MessageMethod != MessageMethod.Bind) return false;
			stunController.HandleBindRequest(request, source, receivedAt);
			return true;
		}

		public override bool HandleIndication(Message message, IPEndPoint remote, IPEndPoint receivedAt) {
			return message.MessageMethod == MessageMethod.Bind; // keep-alive, nothing to do
		}

		public override bool HandleResponse(Transaction<Message> transaction, Message response, IPEndPoint source, IPEndPoint receivedAt) {
			// Any class other than SuccessResponse, that is an error response, goes to the error
			// handler.
			if(response.MessageClass == MessageClass.SuccessResponse) {
				stunController.HandleSuccessResponse(transaction, response, source, receivedAt);
			} else {
				stunController.HandleErrorResponse(transaction, response, source, receivedAt);
			}
			return true;
		}

		public override bool HandleErrorResponse(Transaction<Message> transaction, Message response, IPEndPoint source, ref bool isComplete) {
			AttributeErrorCode error = response.GetErrorCode();
			// A response without ERROR-CODE, or with a code not handled below, returns false and
			// leaves isComplete untouched.
			if(error == null) return false;
			if(error.errorCode == 401) {
				// The controller's 401 handler decides whether the transaction is complete.
				isComplete = stunController.HandleErrorUnauthorizedRequest(transaction, response, source);
				return true;
			}
			// TURN handles 300 for Allocate
			if(error.errorCode == 300 && transaction.request.MessageMethod != MessageMethod.Allocate) {
				isComplete = stunController.HandleErrorAlternateServer(transaction, response, source);
				return true;
			}
			return false;
		}

		public override bool Send(Message message, IPEndPoint target, IPEndPoint source) {
			// Always claims the send, so it serves as the fallback once higher-priority extensions
			// have declined.
			stunController.SendMessage(message, target, source);
			return true;
		}

		public override int GetExtensionPriority() {
			// 0 sorts below the default of 100, so every extension that keeps the default is asked
			// first.
			return 0;
		}
	}
}
