using System.Net.Sockets;
using DraraNor.Ice;

namespace DraraNor
{
	/// <summary>
	/// Base class for mutually exclusive message types.
	/// </summary>
	public abstract class IMessage
	{
		/// <summary>
		/// The transasactionID associated with this message.
		/// </summary>
		public abstract ReadOnlyByteArray TransactionID { get; }
	}
}
