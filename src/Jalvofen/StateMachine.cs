using System;
using System.Collections.Generic;

namespace Jalvofen
{
	// A state of TState held for an owner; ChangeState moves it on and tells the listeners (previous, next).
	public class StateMachine<TState, TOwner>
	{
		public readonly TOwner owner;
		public TState State { get; private set; }
		public TState PreviousState { get; private set; }
		public event Action<TState, TState> OnStateChanged;

		public StateMachine(TOwner owner, TState initial = default)
		{
			this.owner = owner;
			State = initial;
		}

		public bool ChangeState(TState next)
		{
			// Setting the current state again does nothing: no event, PreviousState kept, returns
			// false.
			if (EqualityComparer<TState>.Default.Equals(State, next))
				return false;
			PreviousState = State;
			State = next;
			// Both properties are updated before the listeners run, so they see the new values.
			OnStateChanged?.Invoke(PreviousState, next);
			return true;
		}
	}
}
