/*
 * On construction, starts a native update check on macOS. It picks a channel, gives the native
 * library an appcast URL built from that channel, and asks for a check whose result comes back
 * through a static callback. An "update" result triggers the native update, and a non-production
 * channel is shown as a badge.
 */
using UnityEngine;
using AOT;
using System.Runtime.InteropServices;
using System;

namespace Wild
{
	public class MacUpdate
	{
		public const string ProductionChannel = "release";
		private readonly string channel;
		/// <summary>
		/// Static because native code calls the static hasUpdateCb, which forwards here; each new
		/// instance replaces it.
		/// </summary>
		private static Action<string> _hasUpdateCallback;

		public static string Channel()
		{
			string result = Environment.GetEnvironmentVariable( "WS_Channel" );

			// An unset or empty WS_Channel selects "release".
			if ( string.IsNullOrEmpty( result ) )
			{
				result = ProductionChannel;
			}

			return result;
		}

		public MacUpdate()
		{
			channel = Channel();

			initUpdate( "https://downloads.updates.example/macos/" + channel + "/appcast.xml" );

			StartUpdateCheck();

			if ( channel != ProductionChannel )
			{
				WildNative.setBadge( channel );
			}
		}

		void StartUpdateCheck()
		{
			_hasUpdateCallback = x =>
			{
				if ( x.Equals( "update" ) )
				{
					Debug.Log( "Update found" );
					updateForReal();
				}
			};

			Debug.Log( "Init Sparkle updater" );
			checkForUpdate( hasUpdateCb );
		}

		[MonoPInvokeCallback( typeof( AsyncCallback ) )]
		private static void hasUpdateCb( string result )
		{
			_hasUpdateCallback( result );
		}

		[UnmanagedFunctionPointer( CallingConvention.Cdecl )]
		public delegate void AsyncCallback( string path );

		[DllImport( "WildNative", CallingConvention = CallingConvention.Cdecl )]
		private static extern void initUpdate( string url );

		[DllImport( "WildNative", CallingConvention = CallingConvention.Cdecl )]
		private static extern void checkForUpdate( AsyncCallback callback );

		[DllImport( "WildNative", CallingConvention = CallingConvention.Cdecl )]
		private static extern void updateForReal();
	}
}
