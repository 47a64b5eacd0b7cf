/*
 * Carries one field of a Person or Device update together with what to do with it: ignore it, set
 * it to value, or remove it. Ignore and parameterless Remove reset value to default.
 */
namespace Port {
	// Hackish type for Person and Device updates
	public struct UpdateValue<T>
	{
		public UpdateAction action;
		public T value;

		public bool isSet { get { return action == UpdateAction.Set; } }
		public bool isRemove { get { return action == UpdateAction.Remove; } }
		public bool isNotIgnore { get { return action != UpdateAction.Ignore; } }
		public bool hasValue { get { return action != UpdateAction.Ignore; } }

		private UpdateValue(UpdateAction a, T v) { action = a; value = v; }

		public void Ignore() { action = UpdateAction.Ignore; value = default(T); }
		public void Set(T value) { action = UpdateAction.Set; this.value = value; }
		public void Remove() { action = UpdateAction.Remove; value = default(T); }
		public void Remove(T v) { action = UpdateAction.Remove; value = v; }

        /// <summary>
        /// Assigning a plain T yields a Set action, so callers can write the new value directly.
        /// </summary>
        public static implicit operator UpdateValue<T>(T newValue) { return new UpdateValue<T>(UpdateAction.Set, newValue); }
    }
}
