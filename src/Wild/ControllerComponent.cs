using UnityEngine;

namespace Wild
{
	public class ControllerComponent : WildspaceComponent
	{
		/// <summary>
		/// The output devices being used by this controller (Hololens, camera, etc)
		/// </summary>
		protected IPlayerOutput playerOutput { get; private set; }

		/// <summary>
		/// This controller component operates on player pc
		/// </summary>
		public PlayerController player { get; private set; }

		/// <summary>
		/// Bind the player controller for altering player state during update
		/// </summary>
		public virtual void Init(PlayerController pc)
		{
			player = pc;
			playerOutput = pc.GetOutput();
			// A missing output is only logged, not thrown, so subclasses must cope with a null
			// playerOutput after Init.
			if(playerOutput == null)
			{
				Debug.LogError("NO PLAYER OUPUT SET");
			}
		}
	}
}
