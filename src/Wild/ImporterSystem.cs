/*
 * Connects the importer screen to an ImportManager. Init passes the UI to the screen, creates the
 * manager, and subscribes so that the menu window hides and the nav bar shows once job processing
 * starts. Update ticks the manager every frame.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Wild.Assets;
using Port;
using Wild.Unity;

namespace Wild
{
	public class ImporterSystem : WildspaceComponent
	{
		public ImporterScreen importerScreen;

		//references
		private ScreenUI ui;

		private ImportManager importManager;

		//ACTIONS ------------------------------------------------------------------------------------------
		public void Init(ScreenUI ui)
		{
			this.ui = ui;
			importerScreen.Init(ui);
			importManager = new ImportManager(importerScreen);

			importManager.onStartProcessingJobs += OnProcessingImportCommands;
		}

		/// <summary>
		/// Unsubscribes so the manager no longer calls into this component after it is destroyed.
		/// </summary>
		public void OnDestroy()
		{
			if (importManager != null)
				importManager.onStartProcessingJobs -= OnProcessingImportCommands;
		}

		public void OnProcessingImportCommands()
		{
			ui.ShowMenuWindow(false);
			ui.ShowNavBar(true);
		}
		private void Update()
		{
			// Init must run before the first Update, because importManager is only created there.
			importManager.Update();
		}
	}
}
