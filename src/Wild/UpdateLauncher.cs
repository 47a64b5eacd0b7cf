/*
 * Runs the update scene: it reports helper progress on a bar and in text, then either quits into
 * the installer or loads the Main scene. Start reads the launch arguments, sends error logs to
 * errorTxt and picks a path in InitUpdater. A pending download runs first, and when UpdateLoop in
 * Update reports its end, OnComplete starts the install. A successful install launch quits the
 * app, while errors, a failed install code or having nothing to do all go to Finish.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;

namespace Wild
{
	public class UpdateLauncher : WildspaceComponent
	{
		private const string DownloadMessage = "Updating...";
		private const string PostUpdateMessage = "The app will restart after updating";
		private const string InstallMessage = "Installing...";
		private const string ErrorMessage = "Unable to update application. Please try again.";

		public enum State
		{
			NONE,
			DOWNLOADING,
			INSTALLING,
		}

		public TextMeshProUGUI displayTxt;
		public TextMeshProUGUI displayPostUpdateTxt;
		public TextMeshProUGUI errorTxt;
		public Transform progressBar;

		/// <summary>
		/// Tells OnComplete which phase just ended: DOWNLOADING leads on to the install, anything
		/// else to Finish.
		/// </summary>
		State updateState = State.NONE;
		readonly Update update = new Update();
		LaunchError launchError = new LaunchError();

		void Start()
		{
			LauncherLog( "UpdateLauncher.Start() 1" );
			ReadArgs();
			Application.logMessageReceived += HandleLog;
			errorTxt.text = "";

			OnUpdateProgress( 0f );
			InitUpdater();
			LauncherLog( "UpdateLauncher.Start() 2 - end" );
		}

		void InitUpdater()
		{
			LauncherLog( "UpdateLauncher.InitUpdater() 1" );
			update.OnProgressUpdate += OnUpdateProgress;
			update.OnComplete += OnComplete;
			update.OnError += OnError;

			// The result is not checked. On failure every later helper call returns false, so the
			// final else branch below calls Finish.
			update.SetDir( Application.dataPath, Application.streamingAssetsPath );

			// An install failure reported on the command line skips updating and goes straight to
			// the main scene.
			if ( launchError.code == LaunchError.InstallFailed )
			{
				LauncherLog( "UpdateLauncher.InitUpdater() 2" );
				Finish();
				return;
			}

			LauncherLog( "UpdateLauncher.InitUpdater() 3" );

			// The downloading case is a bit special.  The user has already seen the Install Modal and click Yes.  It's too late
			// for a "Cancel Installation" option.  They _should_ also be downloading a patch vs. a minor version when the app is quit.
			if ( update.IsReadyToDownload() )
			{
				LauncherLog( "UpdateLauncher.InitUpdater() 4" );
				StartDownload();
				LauncherLog( "UpdateLauncher.InitUpdater() 5" );
			}
			// Case where the user downloaded patch in a previous session and didn't complete installation
			else if ( update.IsReadyToInstall() )
			{
				LauncherLog( "UpdateLauncher.InitUpdater() 6" );
				StartInstall();
				LauncherLog( "UpdateLauncher.InitUpdater() 7" );
			}
			// This can happen in the event the user canceled a previously started update
			else
			{
				LauncherLog( "UpdateLauncher.InitUpdater() 8" );
				Finish();
				LauncherLog( "UpdateLauncher.InitUpdater() 9" );
			}
			LauncherLog( "UpdateLauncher.InitUpdater() 10" );
			LauncherLog( "UpdateLauncher.InitUpdater() 11" );
		}

		private void OnDestroy()
		{
			Application.logMessageReceived -= HandleLog;
			update.OnProgressUpdate -= OnUpdateProgress;
			update.OnComplete -= OnComplete;
			update.OnError -= OnError;
		}

		void Update()
		{
			if ( Input.GetKeyDown( KeyCode.Delete ) )
			{
				errorTxt.text = "";
			}
			// Drains helper output each frame, so progress, completion and error callbacks all run
			// here on the main thread.
			update.UpdateLoop();
		}

		void HandleLog( string logString, string stackTrace, UnityEngine.LogType type )
		{
			LauncherLog( "UpdateLauncher.HandleLog() 1 " + logString );
			// Error logs, including those from the helper checks, are appended to the on-screen
			// error text; the Delete key clears it.
			if ( type == UnityEngine.LogType.Error && errorTxt != null )
			{
				errorTxt.text += logString + "\n";
			}
		}

		void SetDisplayText( string message, bool showPostUpdateText )
		{
			if ( displayTxt != null )
			{
				displayTxt.text = message;
			}

			// The restart notice shows only during a download; otherwise it is cleared.
			if ( showPostUpdateText && displayPostUpdateTxt != null )
			{
				displayPostUpdateTxt.text = PostUpdateMessage;
			}
			else if ( displayPostUpdateTxt != null )
			{
				displayPostUpdateTxt.text = "";
			}
		}

		void StartDownload()
		{
			LauncherLog( "UpdateLauncher.StartDownload() 1" );
			SetDisplayText( DownloadMessage, true );
			updateState = State.DOWNLOADING;
			update.StartDownload();
			LauncherLog( "UpdateLauncher.StartDownload() 2 - end" );
		}

		void StartInstall()
		{
			LauncherLog( "UpdateLauncher.StartInstall() 1" );
			SetDisplayText( InstallMessage, false );

			updateState = State.INSTALLING;
			// This kills the update if the installer cannot be launched.  
			if ( update.StartInstall() )
			{
				WildspaceController.navManager.Save();
				updateState = State.NONE;
				Application.Quit();
			}
			else
			{
				OnError( "Failed to install" );
			}
			LauncherLog( "UpdateLauncher.StartInstall() 2 - end" );
		}

		void Finish()
		{
			LauncherLog( "UpdateLauncher.Finish() 1" );
			updateState = State.NONE;
			SceneManager.LoadScene( "Main" );
			LauncherLog( "UpdateLauncher.Finish() 2 - end" );
		}

		void OnError( string errorMessage )
		{
			LauncherLog( "UpdateLauncher.OnError() " + errorMessage );
			Finish();
		}

		void OnComplete()
		{
			LauncherLog( "UpdateLauncher.OnComplete() 1" );
			if ( updateState == State.DOWNLOADING )
			{
				StartInstall();
			}
			else
			{
				Finish();
			}
			LauncherLog( "UpdateLauncher.OnComplete() 2" );
		}

		/// <summary>
		/// Progress maps straight to the bar's x scale, so 0 gives an empty bar, 0.25 a quarter and
		/// 1 full scale.
		/// </summary>
		void OnUpdateProgress( float progress )
		{
			var scale = progressBar.transform.localScale;
			scale.x = progress;
			progressBar.transform.localScale = scale;
		}

		/// <summary>
		/// Pairs -errcode and -errmsg with the argument that follows each, and a later pair wins.
		/// Example: -errcode 7 -errmsg x gives code 7 and message x, while a missing or non-integer
		/// code leaves code 0.
		/// </summary>
		void ReadArgs()
		{
			launchError = new LaunchError( 0 );
			string lastArg = null;
			string codeStr = null, msgStr = null;

			foreach ( var arg in Environment.GetCommandLineArgs() )
			{
				if ( !string.IsNullOrEmpty( lastArg ) )
				{
					if ( lastArg == "-errcode" )
					{
						codeStr = arg;
					}
					else if ( lastArg == "-errmsg" )
					{
						msgStr = arg;
					}
				}

				lastArg = arg;
			}

			if ( !string.IsNullOrEmpty( codeStr ) )
			{
				if ( int.TryParse( codeStr, NumberStyles.Integer, CultureInfo.InvariantCulture.NumberFormat, out var result ) )
				{
					launchError = new LaunchError( result, msgStr );

				}
			}
		}

		struct LaunchError
		{
			public const int InstallFailed = 1816;
			public int code;
			public string msg;

			public LaunchError( int code, string msg = null )
			{
				this.code = code;
				this.msg = msg;
			}
		}

		/// <summary>
		/// Calls to this method, arguments included, are compiled out unless UPDATE_LAUNCHER_LOG is
		/// defined.
		/// </summary>
		[Conditional( "UPDATE_LAUNCHER_LOG" )]
		static void LauncherLog( object message )
		{
			UnityEngine.Debug.Log( message );
		}
	}
}
