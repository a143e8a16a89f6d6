using System;

namespace DraraNor.Ice
{
	/// <summary>
	/// Host name of the relay servers of a region, used when the relay address is "auto".
	/// </summary>
	public static class RegionURL
	{
		/// <summary>
		/// Setting: the host name pattern, {0} being the region's name (e.g. "{0}.relay.example.org").
		/// The default has no pattern and points every region at the local relay.
		/// </summary>
		public static string hostFormat = "127.0.0.1";

		public static string FromRegion(GeographicRegion region)
		{
			// With "{0}.relay.example.org", a region named Foo_Bar gives
			// "foo-bar.relay.example.org". A format without {0} ignores the region.
			return string.Format(hostFormat, region.ToString().ToLowerInvariant().Replace('_', '-'));
		}
	}
}
