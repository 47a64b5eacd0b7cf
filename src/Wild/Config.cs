/*
 * Settings register by key into one static, locked dictionary, and ConfigValueProvider lets the
 * value registry look them up by that key. Config<T> holds the typed value. Its setter clamps
 * through the subclass's Clamp, ignores a value equal to the current one, and otherwise stores it
 * and calls Changed. Numeric settings clamp only when min is not greater than max.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Wild
{
	// A named setting, registered once under its key (e.g. "Config.Audio.VoiceFalloffMode"); setting Value
	// clamps it, marks it modified and fires OnChanged.
	public abstract class Config : Utils.IValue
	{
		static readonly Dictionary<string, Config> variables = new Dictionary<string, Config>();

		public readonly string key;
		public readonly string description;
		/// <summary>
		/// Set to true on each real change; nothing in this file resets it.
		/// </summary>
		public bool modified;
		public event Action OnChanged;

		protected Config(string key, string description)
		{
			this.key = key;
			this.description = description;
		}

		protected void Changed()
		{
			modified = true;
			OnChanged?.Invoke();
		}

		public static Config GetVariable(string key)
		{
			// An unknown key gives null.
			lock (variables)
				return variables.TryGetValue(key, out var variable) ? variable : null;
		}

		// a key registered again hands back the first registration
		static T Register<T>(T variable) where T : Config
		{
			lock (variables)
			{
				// When the key is already held by a setting of the same type, that setting is
				// returned and the new one is dropped. A setting of a different type under the key
				// is replaced.
				if (variables.TryGetValue(variable.key, out var existing) && existing is T same)
					return same;
				variables[variable.key] = variable;
				return variable;
			}
		}

		public static ConfigFloat RegisterFloat(string key, float value, float min, float max, string description) => Register(new ConfigFloat(key, value, min, max, description));
		public static ConfigInt RegisterInt(string key, int value, int min, int max, string description) => Register(new ConfigInt(key, value, min, max, description));
		public static ConfigBool RegisterBool(string key, bool value, string description) => Register(new ConfigBool(key, value, description));
		public static ConfigString RegisterString(string key, string value, string description) => Register(new ConfigString(key, value, description));
		public static ConfigIntEnum<T> RegisterIntEnum<T>(string key, T value, string description) where T : struct, Enum => Register(new ConfigIntEnum<T>(key, value, description));
	}

	public abstract class Config<T> : Config
	{
		T value;

		protected Config(string key, T value, string description) : base(key, description)
		{
			this.value = value;
		}

		public T Value
		{
			get => value;
			set
			{
				value = Clamp(value);
				// The comparison happens after clamping, so with max 10 and a current value of 10,
				// setting 15 changes nothing and fires no event.
				if (EqualityComparer<T>.Default.Equals(this.value, value))
					return;
				this.value = value;
				Changed();
			}
		}

		protected virtual T Clamp(T v) => v;

		/// <summary>
		/// Uses the invariant culture, so 0.5f prints as "0.5" in every locale.
		/// </summary>
		public override string ToString() => Convert.ToString(value, CultureInfo.InvariantCulture);
	}

	public class ConfigFloat : Config<float>
	{
		public readonly float min, max;
		/// <summary>
		/// Unlike Clamp, the starting value is clamped whatever the bounds are. With min above max
		/// it becomes max: min 5 and max 1 give 1. ConfigInt below does the same.
		/// </summary>
		public ConfigFloat(string key, float value, float min, float max, string description) : base(key, Math.Min(Math.Max(value, min), max), description) { this.min = min; this.max = max; }
		protected override float Clamp(float v) => min <= max ? Math.Min(Math.Max(v, min), max) : v;
	}

	public class ConfigInt : Config<int>
	{
		public readonly int min, max;
		public ConfigInt(string key, int value, int min, int max, string description) : base(key, Math.Min(Math.Max(value, min), max), description) { this.min = min; this.max = max; }
		protected override int Clamp(int v) => min <= max ? Math.Min(Math.Max(v, min), max) : v;
	}

	public class ConfigBool : Config<bool>
	{
		public ConfigBool(string key, bool value, string description) : base(key, value, description) { }
	}

	public class ConfigString : Config<string>
	{
		public ConfigString(string key, string value, string description) : base(key, value, description) { }
	}

	// an enum setting kept as its int
	public class ConfigIntEnum<T> : ConfigInt where T : struct, Enum
	{
		/// <summary>
		/// The bounds span the full int range, so every enum value passes the clamp unchanged.
		/// </summary>
		public ConfigIntEnum(string key, T value, string description) : base(key, Convert.ToInt32(value), int.MinValue, int.MaxValue, description) { }
		/// <summary>
		/// An int with no named member still converts, giving an unnamed enum value.
		/// </summary>
		public T EnumValue => (T)Enum.ToObject(typeof(T), Value);
	}

	// "config:<key>" in the ValueRegistry resolves to the registered setting
	public class ConfigValueProvider : Utils.IValueProvider
	{
		public string Scheme => "config";
		/// <summary>
		/// The given string is looked up as the key, and an unregistered key resolves to null.
		/// </summary>
		public Utils.IValue Resolve(string uri) => Config.GetVariable(uri);
	}
}
