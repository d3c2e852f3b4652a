/*
 * Checks whether an IP address equals, or falls inside, any entry of a list of addresses and CIDR
 * ranges. The string overload splits the list and hands it to the array overload, which reads the
 * current request's client address and passes it to MatchAny; Match wraps a single entry the same
 * way.
 */
using System;
using System.Net;
using System.Web;

namespace TorviVia.Net
{
	internal abstract class IPUtility
	{
		
		private IPUtility()
		{
		}

		public static bool VerifyIP(string allowedIPs)
		{
		    if (string.IsNullOrEmpty(allowedIPs))
		        return false;

    		return VerifyIP(
	    		allowedIPs.Split(
		    		new[] {',',';',' '},
			    	StringSplitOptions.RemoveEmptyEntries
				    )
		    	);
		}

		public static bool VerifyIP(string[] allowedIPs)
		{
			if (allowedIPs == null || allowedIPs.Length == 0)
				return false;

			if (HttpContext.Current == null ||
				HttpContext.Current.Request == null)
				throw new Exception("There is no current HttpContext, so users hostaddress can't be determined.");

			var remoteIP = HttpContext.Current.Request.UserHostAddress;
			return MatchAny(remoteIP, allowedIPs);
		}

	    public static bool Match(string sourceIP, string compareTo)
	    {
	        return IPUtility.MatchAny(sourceIP, new string[]{compareTo});
	    }

		public static bool MatchAny(string sourceIP, string[] compareTo)
		{
			var sourceAddress = IPAddress.Parse(sourceIP);
			foreach (var ip in compareTo)
			{
				if (ip.Contains("/"))
				{
					//this is a CIDR notation
					var iprange = ip.Split(
						new[] {'/'},
						StringSplitOptions.RemoveEmptyEntries
						);
					var compareIP = IPAddress.Parse(iprange[0]);
					int subnet = int.Parse(iprange[1]);

					// The prefix length becomes a host-bit count: "/24" passes 32 - 24 = 8.
					if (sourceAddress.IsInSameSubnet(
							compareIP,
							SubnetMask.CreateByHostBitLength(32 - subnet)))
						return true;
				}
				else
				{
					//not a CIDR notation, only check ips.
					var compareIP = IPAddress.Parse(ip);
					if (sourceAddress.Equals(compareIP))
						return true;
				}
			}

			return false;
		}
	}
}
