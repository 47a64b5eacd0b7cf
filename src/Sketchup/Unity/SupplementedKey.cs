/*
 * Key paired with extra data. Hashing and equality use only the key, so entries that differ only
 * in supplement collide.
 */
namespace Sketchup.Unity
{
	internal struct SupplementedKey<K, S>
	{
		public readonly K key;
		public readonly S supplement;

		public SupplementedKey(K k, S s)
		{
			this.key = k;
			this.supplement = s;
		}

		public override int GetHashCode()
		{
			return key.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			if (obj is SupplementedKey<K, S> other)
			{
				return this.key.Equals(other.key);
			}

			return false;
		}

	}
}
