/*
 * Holds the remembered login credentials in the api's secure storage. It reads them once at
 * construction and keeps rememberedLogin in step with every write or delete. Storage failures are
 * logged and swallowed rather than thrown.
 */
using System;

namespace Port.LoginPrivate {
  class RememberMe {
    readonly Api api;
    readonly IStorage storage;

    internal const string CredentialStorageKey = "The Wild/MemCredentialsDeprecated";
    internal const string LoginCredential = "The Wild/Login";
    internal const string LoginCredentialJwt = "The Wild/LoginDeprecated";

    public ICredentials rememberedLogin { get; private set; }

    public RememberMe(Api api) {
      this.api = api;
      this.storage = api.secureStorage;
      rememberedLogin = ReadCredentials();
    }

    ICredentials ReadCredentials() {
      try {
        return CredentialFactory.Read(storage, CredentialStorageKey);
      } catch (Exception e) {
        Api.Logger.LogError("ReadCredentials() failed: " + e.Message);
      }
      return null;
    }

    public void WriteCredentials(ICredentials credentials) {
      try {
        // The in-memory value is set before the storage write, so it stays set even if that write
        // throws.
        rememberedLogin = credentials;
        credentials.WriteTo(storage, CredentialStorageKey);
      } catch (Exception e) {
        Api.Logger.LogError("WriteLogin() failed: " + e.Message);
      }
    }

    public void DeleteCredentials() {
      try {
        rememberedLogin = null;
        storage.DeleteValue(CredentialStorageKey);

        // Also removes the two other credential keys this class names, so a delete clears all
        // three.
        storage.DeleteValue(LoginCredential);
        storage.DeleteValue(LoginCredentialJwt);
      } catch (Exception e) {
        Api.Logger.LogError("DeleteCredentials() failed: " + e.Message);
      }
    }
  }
}
