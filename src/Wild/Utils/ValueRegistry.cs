/*
 * Resolves scheme:path URIs to values that expose a change event, by passing the path to the
 * provider registered for that scheme.
 */
namespace Wild.Utils
{
	using System.Collections.Generic;
	
	
	
	
	public interface IValue
	{
		event System.Action OnChanged;
		
		string ToString();
	}
	
	public interface IValueProvider
	{
		string Scheme
		{
			get;
		}
		
		IValue Resolve(string uri);
	}
	
	
	
	public class ValueRegistry
	{
		private Dictionary<string, IValueProvider> providerRegistry = new Dictionary<string, IValueProvider>();
		
		
		
		public void RegisterProvider(IValueProvider provider)
		{
			// A later provider with the same scheme replaces the earlier one.
			providerRegistry[provider.Scheme] = provider;
		}
		
		public void UnregisterProvider(IValueProvider provider)
		{
			providerRegistry.Remove(provider.Scheme);
		}
		
		public IValue Resolve(string uri)
		{
			// The URI is split at the first colon, so "a:b:c" gives scheme "a" and path "b:c". An
			// unknown scheme returns null rather than throwing.
			int schemeSplit = uri.IndexOf(':');
			
			if(schemeSplit < 0)
				throw new System.ArgumentException("Bad URI");
			
			string scheme = uri.Substring(0, schemeSplit);
			
			IValueProvider provider;
			
			if(!providerRegistry.TryGetValue(scheme, out provider))
				return null;
			
			string path = uri.Substring(schemeSplit + 1);
			
			return provider.Resolve(path);
		}
	}
}
