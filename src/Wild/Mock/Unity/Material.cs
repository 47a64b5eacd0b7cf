/*
 * Interns mock shaders by name, so every Find with the same name returns one shared instance.
 */
using System.Collections.Concurrent;

namespace Wild.Mock.Unity
{
	public class Shader : Object
	{
		public override string name { get; set; }
		internal Shader(string name)
		{
			this.name = name;
		}

		static ConcurrentDictionary<string, Shader> shaderDict = new ConcurrentDictionary<string, Shader>();
		public static Shader Find(string name)
		{
			// The update function returns the existing value, so the first instance stored for a
			// name is kept.
			return shaderDict.AddOrUpdate(name, (string n) => new Shader(n), (string n, Shader v) => v);
		}
	}
}
