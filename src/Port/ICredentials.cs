/*
 * Public credential contract covering validation, request setup from LoginOpts, saving into
 * IStorage under a key, and comparison with another credential.
 */
using System;

using System.Net.Http;

namespace Port
{
	public interface ICredentials
	{
		Exception Validation(CredentialsValidationArgs args);
		void Configure(LoginOpts opts, HttpRequestMessage m);

		bool WriteTo(IStorage s, string key);

		bool Matches(ICredentials c);
	}
}
