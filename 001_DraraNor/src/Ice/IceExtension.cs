using System;
using System.Net;
using DraraNor.Stun;

namespace DraraNor.Ice
{
	/// <summary>
	/// ICE on a Stun.Controller: parses the ICE attributes, finds the local short term credentials of a check
	/// and answers incoming connectivity checks (https://tools.ietf.org/html/rfc8445#section-7.3).
	/// </summary>
	public class IceExtension : IStunExtension
	{
		readonly Controller iceController;

		public IceExtension(Controller iceController)
		{
			this.iceController = iceController;
		}

		public override Stun.Attribute CreateAttribute(byte[] buffer, int bufferIndex, ReadOnlyByteArray transactionID)
		{
			return AttributeType.CreateAttribute(buffer, bufferIndex);
		}

		// USERNAME of a check is "localUfrag:remoteUfrag"; the local credentials are registered by local ufrag.
		public override Credentials FindLocalCredentials(Stun.Message request)
		{
			AttributeString username = request.GetUsername();
			if (username == null)
				return null;

			Credentials c;
			// Only the text before the first colon is looked up, and a USERNAME with no colon is
			// looked up whole. If nothing is registered under that ufrag, c stays null and null is
			// returned.
			stunController.localCredentials.TryGetValue(username.value.Split(':')[0], out c);
			return c;
		}

		public override bool HandleRequest(Stun.Message request, IPEndPoint source, IPEndPoint receivedAt)
		{
			if (request.MessageMethod != MessageMethod.Bind)
				return false;

			AttributeString username = request.GetUsername();
			// Without a colon the USERNAME cannot be "localUfrag:remoteUfrag", so false reports
			// the request as not handled here.
			if (username == null || !username.value.Contains(":"))
				return false;

			// Integrity is checked before the session lookup, so a failing check gets 401 even
			// when no session matches the ufrag.
			if (!stunController.ValidateMessage(request, request.header.buffer))
			{
				stunController.SendErrorResponse(MessageMethod.Bind, 401, "Unauthorized", source, receivedAt, request);
				return true;
			}

			Session session = iceController.sessions.GetSessionByLocalUsername(username.value.Split(':')[0]);
			if (session == null)
				return false;

			// true when a 487 role conflict was already sent
			if (!session.OnReceivedIncomingConnectivityCheck(stunController, request, source, receivedAt))
				stunController.SendBindSuccessResponse(source, receivedAt, request);

			return true;
		}

		public override int GetExtensionPriority()
		{
			return 400;
		}
	}
}
