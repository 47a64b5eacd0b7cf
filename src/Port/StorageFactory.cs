/*
 * Picks where settings are kept. A storage passed in through args wins. Otherwise the Windows
 * registry is used on Windows, or a JSON file under settings.settingsPath elsewhere, and
 * MakeSecure applies the same order for secure storage.
 */
using System.IO;

namespace Port {
	internal static class StorageFactory
	{
		internal static IStorage Make(ApiArgs args, SettingsOld settings)
		{
			if (args.SettingsStorage != null) {
				return args.SettingsStorage;
			}

			if (args.os == Platform.Os.Windows) {
				return new Storage.Registry(@"SOFTWARE\Northwind\Northwind Studio");
			}

			return new Storage.File(Path.Combine(settings.settingsPath, @"Northwind Studio.json"));
		}

		internal static IStorage MakeSecure(ApiArgs args, SettingsOld settings)
		{
			if (args.secureStorage != null) {
				return args.secureStorage;
			}

			if (args.os == Platform.Os.Windows) {
				return new Storage.Win.Secure();
			}

			return new Storage.File(Path.Combine(settings.settingsPath, @"Northwind Studio-secure.json"));
		}
	}
}
