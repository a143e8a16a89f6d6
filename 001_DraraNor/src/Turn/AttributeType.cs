using System;
using DraraNor.Stun;
using StunAttributeType = DraraNor.Stun.AttributeType;

namespace DraraNor.Turn
{
	/// <summary>
	/// TURN attribute types (https://tools.ietf.org/html/rfc8656#section-18) and their parsers.
	/// </summary>
	public static class AttributeType
	{
		public static readonly StunAttributeType ChannelNumber = new StunAttributeType( 0x000C );
		public static readonly StunAttributeType Lifetime = new StunAttributeType( 0x000D );
		public static readonly StunAttributeType XORPeerAddress = new StunAttributeType( 0x0012 );
		public static readonly StunAttributeType Data = new StunAttributeType( 0x0013 );
		public static readonly StunAttributeType XORRelayedAddress = new StunAttributeType( 0x0016 );
		public static readonly StunAttributeType RequestedTransport = new StunAttributeType( 0x0019 );
		/// <summary>
		/// Type codes 0x8000 and above are comprehension-optional, so this attribute can be ignored
		/// by servers that don't know it.
		/// </summary>
		public static readonly StunAttributeType AdditionalAddressFamily = new StunAttributeType( 0x8000 );
		/// <summary>
		/// The library's own attribute: the peer's session GUID. Comprehension-optional, so servers that don't know it ignore it.
		/// </summary>
		public static readonly StunAttributeType SessionGUID = new StunAttributeType( 0xC001 );

		/// <summary>
		/// Parses the TURN attribute at bufferIndex (its type field). Returns null for types that are not TURN's.
		/// </summary>
		public static Stun.Attribute CreateAttribute( byte[] buffer, int bufferIndex, ReadOnlyByteArray transactionID )
		{
			// Reads the type and moves bufferIndex past it, so each parser starts at the length
			// field.
			StunAttributeType type = (StunAttributeType)NetworkUtil.ToUShort( buffer, ref bufferIndex );
			if( type == XORPeerAddress || type == XORRelayedAddress )
				return new AttributeXORMappedAddress( type, buffer, ref bufferIndex, transactionID );
			if( type == Lifetime )
				return new AttributeInt( type, buffer, ref bufferIndex );
			if( type == Data )
				return new AttributeData( type, buffer, ref bufferIndex );
			if( type == ChannelNumber )
				return new AttributeChannelNumber( type, buffer, ref bufferIndex );
			if( type == RequestedTransport )
				return new AttributeProtocol( type, buffer, ref bufferIndex );
			if( type == AdditionalAddressFamily )
				return new AttributeAddressFamily( type, buffer, ref bufferIndex );
			if( type == SessionGUID )
				return new AttributeRaw( type, buffer, ref bufferIndex );
			// Null lets the controller ask the next extension.
			return null;
		}
	}
}
