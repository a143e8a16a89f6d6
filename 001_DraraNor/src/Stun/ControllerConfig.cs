using System.Net;

namespace DraraNor.Stun {

	/* Settings of one Stun.Controller. Retransmission follows https://tools.ietf.org/html/rfc5389#section-7.2.1 */
	public class ControllerConfig {
		public IPEndPoint stunServerEndPoint;
		public string username;
		public string password;
		public string origin;

		/// <summary>
		/// Example: with the defaults, successive sends are spaced 500, 1000, 2000 ms and so on.
		/// </summary>
		public int maxRetransmissionCount = 7;
		public int defaultRetransmissionTimeout = 500; // ms, doubled on each retransmission
		public int finalRetransmissionTimeoutMultiplier = 16; // Rm: wait Rm * timeout after the last send before failing
		/// <summary>
		/// Allocate requests have their own timeout and count.
		/// </summary>
		public int allocationRetransmissionTimeout = 500;
		public int maxAllocationRetransmissionCount = 7;

		public bool suppressOutput = false;
	}
}
