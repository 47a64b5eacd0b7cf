/*
 * Groups keyboard constants: string event names, a Layout enum, and a KeyPress struct that maps a
 * command string to a key type.
 */
using UnityEngine;

namespace Wild {
	internal static class Keyboard {
		public static class Events {
			public const string Show = "ke_show";
			public const string Hide = "ke_hide";
			public const string Layout = "ke_layout";
			public const string Move = "ke_move";
			public const string KeyPress = "ke_key_";
		}

		public struct KeyPress {
			public enum KeyType { Key = 0, Backspace = 1, Clear = 2, Close = 3, Input = Key }
			public KeyType type;
			public string value;
			/// <summary>
			/// The raw command is always kept in value. Only the exact strings "_b", "_c" and "_e"
			/// map to Backspace, Clear and Close, so "x" becomes Key, which Input also names.
			/// </summary>
			public KeyPress(string command) {
				this.value = command;
				switch (command) {
					case "_b":
						this.type = KeyType.Backspace;
						break;
					case "_c":
						this.type = KeyType.Clear;
						break;
					case "_e":
						this.type = KeyType.Close;
						break;
					default:
						this.type = KeyType.Key;
						break;
				}
			}
		}

		public enum Layout {
			Default = 0,
			Login = 1,
		}
	}
}
