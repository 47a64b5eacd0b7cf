/*
 * Reports the running OS as an Os value, or Unknown for any platform not checked here.
 */
using System;

namespace Port.Platform
{
	public static class Info
	{
		public static Os GetOs()
		{
			if (OperatingSystem.IsWindows()) return Os.Windows;
			if (OperatingSystem.IsMacOS()) return Os.Mac;
			if (OperatingSystem.IsIOS()) return Os.Ios;
			if (OperatingSystem.IsAndroid()) return Os.Android;
			return Os.Unknown;
		}
	}
}
