/*
 * Pairs a delegate with a method name and a display label, and stores these pairs in a collection
 * keyed by method name.
 */
namespace Wild.Utils
{
	using System.Collections.ObjectModel;
	
	
	
	public class NamedMethod
	{
		public readonly string methodName;
		public readonly string displayName;
		public readonly System.Delegate action;
		
		
		
		private NamedMethod(string methodName, System.Delegate action, string displayName = null)
		{
			this.methodName = methodName;
			this.action = action;
			// A null or empty display name falls back to the method name.
			this.displayName = (string.IsNullOrEmpty(displayName)) ? (methodName) : (displayName);
		}
		
		public static NamedMethod Create<T>(string methodName, T action, string displayName = null)
			where T : System.Delegate
		{
			return new NamedMethod(methodName, action, displayName);
		}
	}
	
	public class NamedMethodRegistry : KeyedCollection<string, NamedMethod>
	{
		protected override string GetKeyForItem(NamedMethod item)
		{
			return item.methodName;
		}
		
		public bool TryGetValue(string key, out NamedMethod method)
		{
			// The lookup dictionary stays null until an item is added, so an empty registry
			// reports "not found" instead of throwing.
			if(Dictionary == null)
			{
				method = null;
				return false;
			}
			
			return Dictionary.TryGetValue(key, out method);
		}
	}
}
