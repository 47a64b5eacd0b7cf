using System;
using UnityEngine;
using Wild.Unity;
using Wild.Utils;

namespace Wild
{
	class PanicException : ApplicationException
	{
		public PanicException( string msg, Exception innerException ) : base( msg, innerException )
		{
		}

		public PanicException( string msg ) : base( msg )
		{
		}

		public PanicException()
		{
		}
	}

	static class ErrorHandling
	{
		/// <summary>
		/// Logs the exception with a stack trace, shows an error modal, and then quits with exit
		/// code 1.
		/// </summary>
		public static void Panic( string logMsg, Exception exception )
		{
			// we construct this exception and immediately catch it, so that
			// we are guaranteed to have a filled in StackTrack property in
			// the Exception, which we can use to log useful info.
			try { throw new PanicException( logMsg, exception ); }
			catch( Exception ex ) { Debug.LogException( ex ); }

			MessageBox.ErrorModal( "An unrecoverable error has been reported.\nThe Wild will now quit.", "Error" );
			Application.Quit( 1 );
		}

		/// <summary>
		/// Turns a failed native library load into a panic, with a diagnostic message for the named
		/// library.
		/// </summary>
		public static void OnLibraryLoadFailed( string libName, DllNotFoundException exception )
		{
			Panic( Diagnostics.DiagnoseLibraryLoadFailure( libName ), exception );
		}
	}
}
