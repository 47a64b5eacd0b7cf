/*
 * Drives an external update.exe helper that checks for, downloads and installs updates. SetDir
 * must succeed first: it finds the install root from the data folder and copies the helper into an
 * update folder, and without it CanRun fails every call. The IsReadyTo methods run the helper and
 * block until its output ends, parsing each line as JSON. The Start methods launch the helper
 * without waiting and queue its output lines in output. Each UpdateLoop call drains that queue and
 * raises OnProgressUpdate, OnComplete and OnError.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using Port.Async;
using SimpleJSON;
using Port;
using Debug = UnityEngine.Debug;

namespace Wild
{
	public class Update
	{
		public const string ProductionChannel = "production";
		public Action<float> OnProgressUpdate;
		public Action OnComplete;
		public Action<string> OnError;

		string rootDir;
		string updateExePath;
		readonly string channel;

		StreamReader outputStream;
		string resultTxt;
		readonly Shuttle<string> output = new Shuttle<string>();
		readonly Response lastError = new Response();

		public static string Channel()
		{
			// Channel setting order highest to lowest priority
			// 1. env variable
			// 2. Fallback constant
			string result = Environment.GetEnvironmentVariable( "ws_channel" );

			if ( string.IsNullOrEmpty( result ) )
			{
				result = ProductionChannel;
			}

			return result;
		}

		public Update()
		{
			channel = Channel();
		}

		public bool SetDir( string dataFolderDir, string streamingAssetsFolderDir )
		{
			// Both fields are cleared first, so any failed call leaves CanRun false.
			rootDir = null;
			updateExePath = null;

			if ( Application.isEditor )
			{
				return false;
			}

			// Example: data folder C:/Wild/app/Wild_Data gives wildExe C:/Wild/app, root C:/Wild
			// and update folder C:/Wild/update.
			var wildExe = Directory.GetParent( dataFolderDir );
			var rootDirInfo = wildExe?.Parent;

			if ( wildExe == null || rootDirInfo == null )
			{
				Debug.LogError( "Update unable to find folders from given dir" );

				return false;
			}

			var updateDir = Path.Combine( rootDirInfo.FullName, "update" );

			if ( !Directory.Exists( updateDir ) )
			{
				Directory.CreateDirectory( updateDir );
			}

			var tempUpdateExePath = Path.Combine( streamingAssetsFolderDir, "update.exe" );
			var wildUpdateExePath = Path.Combine( updateDir, "update.exe" );

			// Overwrites any earlier copy; if the bundled helper is missing, a copy made earlier
			// is still used.
			if ( File.Exists( tempUpdateExePath ) ) File.Copy( tempUpdateExePath, wildUpdateExePath, true );

			rootDir = wildExe.Parent.FullName;
			updateExePath = wildUpdateExePath;

			return true;
		}

		public bool IsReadyToInstall()
		{
			if ( !CanRun() )
			{
				return false;
			}

			var lines = GetOutput( $"-mode isready -dir {QuoteArg( rootDir )} -version {Application.version} -channel {QuoteArg( channel )}" );

			// Returns true at the first line whose info is "ready"; lines that carry an error are
			// reported and scanning continues.
			foreach ( var line in lines )
			{
				var resp = Response.Read( line );
				if ( resp != null )
				{
					if ( resp.info == "ready" )
					{
						return true;
					}
					else if ( !string.IsNullOrEmpty( resp.error ) )
					{
						OnError?.Invoke( resp.error );
						Debug.LogError( "IsReadyToInstall: " + resp.error );
					}
				}
			}

			return false;
		}

		public bool StartInstall()
		{
			if ( !CanRun() )
			{
				return false;
			}

			var curProc = Process.GetCurrentProcess();
			// Passes this process's id to the helper and returns true once the helper has been
			// started.
			return Run( $"-mode install -dir {QuoteArg( rootDir )} -pid {curProc.Id} -channel {QuoteArg( channel )}" );
		}

		public bool IsReadyToDownload()
		{
			if ( !CanRun() )
			{
				return false;
			}

			var lines = GetOutput( $"-mode isreadyd -dir {QuoteArg( rootDir )} -version {Application.version} -channel {QuoteArg( channel )}" );

			foreach ( var line in lines )
			{
				var resp = Response.Read( line );
				if ( resp != null )
				{
					if ( resp.info == "ready" )
					{
						return true;
					}
					else if ( !string.IsNullOrEmpty( resp.error ) )
					{
						OnError?.Invoke( resp.error );
						Debug.LogError( "IsReadyToDownload: " + resp.error );
					}
				}
			}

			return false;
		}

		public bool StartDownload()
		{
			if ( !CanRun() )
			{
				return false;
			}

			var curProc = Process.GetCurrentProcess();

			return Run( $"-mode download -dir {QuoteArg( rootDir )} -channel {QuoteArg( channel )} -version {Application.version}" );
		}

		#region Internals

		bool CanRun()
		{
			if ( string.IsNullOrEmpty( rootDir ) )
			{
				return false;
			}

			if ( string.IsNullOrEmpty( updateExePath ) )
			{
				return false;
			}

			return File.Exists( updateExePath );
		}

		/// <summary>
		/// Quotes for the Windows command-line parser: backslashes before a quote are doubled and
		/// the quote is escaped, and trailing backslashes are doubled so they don't escape the
		/// closing quote. Example: a\"b becomes "a\\\"b", C:\dir\ becomes "C:\dir\\", and null
		/// becomes "".
		/// </summary>
		static string QuoteArg( string value )
		{
			value = Regex.Replace( value ?? "", @"(\\*)""", @"$1$1\""" );
			value = Regex.Replace( value, @"(\\+)$", @"$1$1" );
			return "\"" + value + "\"";
		}

		string[] GetOutput( string args )
		{
			var proc = new Process()
			{
				StartInfo = new ProcessStartInfo()
				{
					FileName = updateExePath,
					Arguments = args,
					UseShellExecute = false,
					RedirectStandardOutput = true,
					CreateNoWindow = true,
				},
			};

			var lines = new List<string>();

			// Reads until the end of the stream on the calling thread; if the process does not
			// start, an empty array is returned.
			if ( proc.Start() )
			{
				while ( !proc.StandardOutput.EndOfStream )
				{
					var line = proc.StandardOutput.ReadLine();
					lines.Add( line );
				}
			}

			return lines.ToArray();
		}

		/// <summary>
		/// Must be called regularly, such as once a frame, for the Start methods' callbacks to
		/// fire; a single line can raise several callbacks.
		/// </summary>
		public void UpdateLoop()
		{
			var output = this.output.PopFast();
			if ( output == null )
			{
				return;
			}

			foreach ( var line in output )
			{
				var data = Response.Read( line );
				if ( data.has_progress )
				{
					OnProgressUpdate?.Invoke( data.progress );
				}

				if ( data.lifecycle == "end" )
				{
					OnComplete?.Invoke();
				}

				if ( !string.IsNullOrEmpty( data.error ) )
				{
					OnError?.Invoke( data.error );
				}
			}
		}

		bool Run( string args )
		{
			if ( string.IsNullOrEmpty( updateExePath ) )
			{
				return false;
			}

			UnityEngine.Debug.Log( "Running" );

			var startInfo = new ProcessStartInfo()
			{
				FileName = updateExePath,
				Arguments = args,
				UseShellExecute = false,
				RedirectStandardOutput = true,
				CreateNoWindow = true,
			};

			Debug.Log( "ARGS: " + args );

			// Discards lines left over from an earlier run so they are not reported for this one.
			output.PopFast();

			var proc = new Process();

			proc.OutputDataReceived += Proc_OutputDataReceived;

			proc.StartInfo = startInfo;
			proc.Start();
			// Must follow Start; from then on each output line arrives through
			// Proc_OutputDataReceived.
			proc.BeginOutputReadLine();

			return true;
		}

		private void Proc_OutputDataReceived( object sender, DataReceivedEventArgs e )
		{
			// Null Data marks the end of the output stream.
			if ( e.Data != null )
			{
				output.Push( e.Data.ToString() );
			}
		}

		#endregion

		class Response
		{
			public string error;
			public string info;
			public string lifecycle;

			public bool has_progress;
			public float progress;

			/// <summary>
			/// Always returns a Response. A line that fails to parse leaves every field unset, and
			/// has_progress tells a missing progress apart from 0.
			/// </summary>
			public static Response Read( string body )
			{
				var result = new Response();
				try
				{
					var json = JSON.Parse( body );

					JSONNode node;
					if ( ( node = json[ "error" ] ) != null )
					{
						result.error = node;
					}

					if ( ( node = json[ "info" ] ) != null )
					{
						result.info = node;
					}

					if ( ( node = json[ "lifecycle" ] ) != null )
					{
						result.lifecycle = node;
					}

					if ( ( node = json[ "progress" ] ) != null )
					{
						result.has_progress = true;
						result.progress = node.AsFloat;
					}
				}
				catch ( Exception )
				{
				}

				return result;
			}
		}

	}
}
