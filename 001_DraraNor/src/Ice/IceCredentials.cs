using System;
using System.Text;
using DraraNor.Stun;

namespace DraraNor.Ice
{
	/// <summary>
	/// Short term credentials of a connectivity check: key = SASLprep(password).
	/// https://tools.ietf.org/html/rfc5389#section-15.4
	/// </summary>
	public class IceCredentials : Credentials
	{
		public readonly string password;

		public IceCredentials(string username, string password) : base(username)
		{
			this.password = password;
		}

		public override void CalculateHashKey()
		{
			// The key depends only on the password after SASLprep; the username plays no part in
			// it.
			hashKey = Encoding.UTF8.GetBytes(SaslPrep(password));
		}
	}
}
