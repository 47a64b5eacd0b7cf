/*
 * Shows a task-modal error dialog with an OK button through a native message box that has no owner
 * window.
 */
namespace Wild.Utils
{
	using Wild.Windows;
	
	
	
	public static class MessageBox
	{
		public static void ErrorModal(string message, string title = "Error")
		{
			// MB_OK | MB_ICONERROR | MB_TASKMODAL
			Api.MessageBoxW(System.UIntPtr.Zero, message, title, 0x2010u);
		}
	}
}
