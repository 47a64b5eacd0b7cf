using System.Collections.Generic;

namespace Wild
{
	// Desktop toast notifications (shown by the OS while the app is in the background). This build has no
	// notification service of the OS to hand them to, so it reports itself unsupported and sends nothing.
	public static class Notifications
	{
		public class ToastInput
		{
			public readonly List<string> lines = new List<string>();

			/// <summary>
			/// Replaces any earlier lines rather than appending to them.
			/// </summary>
			public void SetText(params string[] text)
			{
				lines.Clear();
				lines.AddRange(text);
			}
		}

		public static bool Supported => false;

		public static ToastInput NewToastInput()
		{
			return new ToastInput();
		}

		/// <summary>
		/// Does nothing here; check Supported before building toast input.
		/// </summary>
		public static void SendToast(ToastInput input)
		{
		}
	}
}
