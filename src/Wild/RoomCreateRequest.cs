/*
 * Carries the player and space id for a room creation, plus a settable slot for the resulting
 * room.
 */
using Port;

namespace Wild
{

	public class RoomCreateRequest
	{
		public PlayerController player {get; private set;}
		public string spaceId {get; private set;}
		public RoomController room {get; set;}

		public RoomCreateRequest(PlayerController player, string spaceId)
		{
			this.player = player;
			this.spaceId = spaceId;
		}
	}

}
