/*
 * Groups the state kept for one peer: IPv4 and IPv6 sockets, a relay flag, a STUN controller, the
 * chosen candidate pair and two 4096-byte outgoing buffers; disposing closes both sockets.
 */
using System;
using System.Net.Sockets;
using DraraNor.Ice;
using DraraNor.Stun;

namespace DraraNor
{
	/// <summary>
	/// Container for state of sockets that communicate with a peer.
	/// </summary>
	public class Bridge : IDisposable
	{
		public Socket socket;
		public Socket socketIPv6;
		public bool isRelay;
		/// <summary>
		/// Four bytes are reserved in front, so Count leaves 4092 bytes for the payload.
		/// </summary>
		public PaddedBuffer outgoingBufferIPv4 = new PaddedBuffer(new ArraySegment<byte>(new byte[4096]), 4);
		public PaddedBuffer outgoingBufferIPv6 = new PaddedBuffer(new ArraySegment<byte>(new byte[4096]), 4);
		public Stun.Controller stunController;
		public CandidatePair candidatePair;

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (socket != null)
				{
					socket.Close();
					socket = null;
				}
				if (socketIPv6 != null)
				{
					socketIPv6.Close();
					socketIPv6 = null;
				}
			}
		}

		public void Dispose()
		{
			// Cleanup
			Dispose(true);
		}
	}
}
