/*
 * Parses and writes three TURN attribute values: transport protocol, address family and channel
 * number. Each class has one constructor that builds it from a value and one that parses it at the
 * offset just after the type field. A parsing constructor reads the length, takes its value from
 * the first bytes and then moves offset past the declared length plus padding. The caller
 * therefore continues at the next attribute whatever length was declared. Serialization writes a
 * fixed 4-byte value with zeroed reserved bytes, which matches GetValueSize.
 */
using System;
using System.Net.Sockets;
using DraraNor.Stun;
using Attribute = DraraNor.Stun.Attribute;
using StunAttributeType = DraraNor.Stun.AttributeType;

namespace DraraNor.Turn
{
	/// <summary>
	/// REQUESTED-TRANSPORT: protocol number (UDP = 17) and 3 reserved bytes.
	/// </summary>
	public class AttributeProtocol : Attribute
	{
		/// <summary>
		/// ProtocolType values equal the IP protocol numbers, so Udp casts to 17.
		/// </summary>
		public readonly ProtocolType protocol;

		public AttributeProtocol( StunAttributeType type, ProtocolType protocol ) : base( type )
		{
			this.protocol = protocol;
		}

		public AttributeProtocol( StunAttributeType type, byte[] buffer, ref int offset ) : base( type )
		{
			// DeserializeLength leaves offset at the first value byte, which the next line reads.
			ushort length = DeserializeLength( buffer, ref offset );
			// Only the first value byte is used; the reserved bytes are skipped.
			protocol = (ProtocolType)buffer[offset];
			offset += length + GetNumPaddingBytes( length );
		}

		public override void SerializeValues( BufferView buffer, ReadOnlyByteArray transactionID )
		{
			// For Udp this writes 0x11 followed by three zero bytes.
			buffer.Add( new byte[] { (byte)protocol, 0, 0, 0 } );
		}

		public override ushort GetValueSize()
		{
			return 4;
		}
	}

	/// <summary>
	/// ADDITIONAL-ADDRESS-FAMILY: family (0x01 IPv4, 0x02 IPv6) and 3 reserved bytes.
	/// </summary>
	public class AttributeAddressFamily : Attribute
	{
		public readonly AddressFamily addressFamily;

		public AttributeAddressFamily( StunAttributeType type, AddressFamily addressFamily ) : base( type )
		{
			this.addressFamily = addressFamily;
		}

		public AttributeAddressFamily( StunAttributeType type, byte[] buffer, ref int offset ) : base( type )
		{
			ushort length = DeserializeLength( buffer, ref offset );
			// Any byte other than 0x02, unknown values included, reads as IPv4.
			addressFamily = buffer[offset] == 0x02 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
			offset += length + GetNumPaddingBytes( length );
		}

		public override void SerializeValues( BufferView buffer, ReadOnlyByteArray transactionID )
		{
			// Any family other than InterNetworkV6 is written as 0x01.
			buffer.Add( new byte[] { (byte)( addressFamily == AddressFamily.InterNetworkV6 ? 0x02 : 0x01 ), 0, 0, 0 } );
		}

		public override ushort GetValueSize()
		{
			return 4;
		}
	}

	/// <summary>
	/// CHANNEL-NUMBER: 2 byte channel and 2 reserved bytes.
	/// </summary>
	public class AttributeChannelNumber : Attribute
	{
		public readonly ushort channel;

		public AttributeChannelNumber( StunAttributeType type, ushort channel ) : base( type )
		{
			this.channel = channel;
		}

		public AttributeChannelNumber( StunAttributeType type, byte[] buffer, ref int offset ) : base( type )
		{
			ushort length = DeserializeLength( buffer, ref offset );
			// A copy of offset so that ToUShort's advance does not move offset; offset advances
			// once below, by the full length.
			int i = offset;
			channel = NetworkUtil.ToUShort( buffer, ref i );
			offset += length + GetNumPaddingBytes( length );
		}

		public override void SerializeValues( BufferView buffer, ReadOnlyByteArray transactionID )
		{
			// The channel bytes are followed by the two reserved zero bytes.
			buffer.Add( NetworkUtil.GetBytes( channel ) );
			buffer.Add( new byte[2] );
		}

		public override ushort GetValueSize()
		{
			return 4;
		}
	}
}
