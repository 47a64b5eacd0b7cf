/*
 * Before the first scene loads, checks whether the update helper has a download or an install
 * ready and, if so, switches to the Update scene.
 */
using UnityEngine;
using System.Diagnostics;
using UnityEngine.SceneManagement;

namespace Wild
{
	public static class UpdatePreLauncher
	{
		[RuntimeInitializeOnLoadMethod( RuntimeInitializeLoadType.BeforeSceneLoad )]
		static void OnBeforeSceneLoadRuntimeMethod()
		{
			var update = new Update();
			update.SetDir( Application.dataPath, Application.streamingAssetsPath );

			// The install check runs only when no download is ready; in the editor SetDir fails,
			// so both checks return false.
			if ( update.IsReadyToDownload() || update.IsReadyToInstall() )
			{
				SceneManager.LoadScene( "Update" );
			}
			else
			{
				Nav.Log( new[] { "UpdatePreLauncher done" } );
			}
		}

		[Conditional( "UPDATE_PRELAUNCHER_LOG" )]
		static void PreLauncherLog( object message )
		{
			UnityEngine.Debug.Log( message );
		}
	}
}
