/*
 * Decides whether this machine is approved by taking the hardware address of the first active
 * non-loopback network interface and looking it up in a fixed table that maps addresses to names.
 * IsAllowed is true only when a name is found.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace Port.Log
{
	static class AllowList
	{
		internal static bool IsAllowed(ILogger suggested)
		{
			var name = AllowedName(suggested);
			return !string.IsNullOrEmpty(name);
		}

		internal static string AllowedName(ILogger suggested)
		{
			var mac = MacAddress();
			if (string.IsNullOrEmpty(mac))
				return null;

			// Keys must match exactly, in the uppercase hex form without separators that
			// PhysicalAddress.ToString produces.
			foreach (var kv in approved)
			{
				if (kv.Key == mac)
					return kv.Value;
			}

			// An unapproved address is logged only when a logger was passed in.
			if (suggested != null)
				suggested.Log("Not allowed: " + mac);

			return null;
		}

		internal static string MacAddress()
		{
			// Interfaces are checked in the order the OS lists them, so the first one that is up
			// decides. If none is up, the result is null and nothing is approved.
			foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (networkInterface.OperationalStatus == OperationalStatus.Up
					&& networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
					return networkInterface.GetPhysicalAddress().ToString();
			}
			return null;
		}

		static readonly Dictionary<string, string> approved = new Dictionary<string, string>()
		{
			{ "020000000001", "UserA" },
			{ "020000000002", "UserB" },
			{ "020000000003", "UserCHome" },
			{ "020000000004", "UserCHome2" },
			{ "020000000005", "UserCWork" },
			{ "020000000006", "UserD" },
			{ "020000000007", "UserEHome" },
			{ "020000000008", "UserEWork" },
			{ "020000000009", "UserF" },
			{ "02000000000A", "UserG" },
		};
	}
}
