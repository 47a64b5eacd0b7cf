/*
 * Implements IStorage on top of the iOS keychain. Delete and set always return true, and the
 * access argument is ignored. Transaction just calls fn with this storage and skips a null fn.
 */
using System;
using Port;
using FSG.iOSKeychain;

namespace Wild
{
    public class WildKeychain : IStorage
    {
        public bool DeleteValue( string key )
        {
            Keychain.DeleteValue( key );
            return true;
        }

        public string GetString( string key, StorageAccess access = StorageAccess.Committed )
        {
            return Keychain.GetValue( key );
        }

        public bool SetString( string key, string value )
        {
            Keychain.SetValue( key, value );
            return true;
        }

        public void Transaction( Action<IStorage> fn ) { if ( fn != null ) { fn( this ); } }
    }
}
