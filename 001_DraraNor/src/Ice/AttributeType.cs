using System;
using DraraNor.Stun;
using StunAttributeType = DraraNor.Stun.AttributeType;

namespace DraraNor.Ice
{
	/// <summary>
	/// ICE attribute types (https://tools.ietf.org/html/rfc8445#section-16.1) and their parsers.
	/// </summary>
	public static class AttributeType
	{
		public static readonly StunAttributeType Priority = new StunAttributeType(0x0024);
		public static readonly StunAttributeType UseCandidate = new StunAttributeType(0x0025);
		public static readonly StunAttributeType IceControlled = new StunAttributeType(0x8029);
		public static readonly StunAttributeType IceControlling = new StunAttributeType(0x802A);

		/// <summary>
		/// Parses the ICE attribute at bufferIndex (its type field). Returns null for types that are not ICE's.
		/// </summary>
		public static Stun.Attribute CreateAttribute(byte[] buffer, int bufferIndex)
		{
			// bufferIndex is passed by ref, so each attribute constructor continues from wherever
			// ToUShort left it.
			StunAttributeType type = (StunAttributeType)NetworkUtil.ToUShort(buffer, ref bufferIndex);
			if (type == Priority)
				return new AttributeInt(type, buffer, ref bufferIndex);
			if (type == IceControlled || type == IceControlling)
				return new AttributeLong(type, buffer, ref bufferIndex);
			if (type == UseCandidate)
				return new Stun.Attribute(type, ref bufferIndex);
			// Null tells the caller that the type is none of the four ICE attributes above.
			return null;
		}
	}
}
