/*
 * Decides per key whether something should be received. KeyFilter accepts only the keys it holds,
 * so an empty one accepts nothing. RejectKeyFilter accepts every key except its own, so an empty
 * one accepts all.
 */
using System.Collections.Generic;

namespace Port
{
	// Filtering system for what to receive
	public interface IKeyFilter
	{
		bool Accept(string key);
	}

	public class KeyFilter : IKeyFilter
	{
        private HashSet<string> _keys = new HashSet<string>();

        public KeyFilter() { }
        public KeyFilter(string key) { _keys.Add(key); }
        public KeyFilter(string key1, string key2) { _keys.Add(key1); _keys.Add(key2); }
        public bool Accept(string key) { return _keys.Contains(key); }
        
        /// <summary>
        /// Builds a new filter holding the union of both key sets; duplicates collapse, and neither
        /// operand is changed.
        /// </summary>
        public static KeyFilter operator +(KeyFilter a, KeyFilter b)
        {
            KeyFilter c = new KeyFilter();
            foreach (var key in a._keys) c._keys.Add(key);
            foreach (var key in b._keys) c._keys.Add(key);
            return c;
        }
    }

    public class RejectKeyFilter : IKeyFilter
    {
        private HashSet<string> _keys = new HashSet<string>();

        public RejectKeyFilter() { }
        public RejectKeyFilter(string key) { _keys.Add(key); }
        public bool Accept(string key) { return !_keys.Contains(key); }

        /// <summary>
        /// Here the union widens rejection: the result refuses any key that either operand refuses.
        /// </summary>
        public static RejectKeyFilter operator +(RejectKeyFilter a, RejectKeyFilter b)
        {
            RejectKeyFilter c = new RejectKeyFilter();
            foreach (var key in a._keys) c._keys.Add(key);
            foreach (var key in b._keys) c._keys.Add(key);
            return c;
        }

    }
}
