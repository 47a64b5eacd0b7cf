/*
 * Record pairing a player id and a one-byte voice id with that voice's VoiceInfo and an opaque
 * local object; only internal code constructs it.
 */
namespace Wild.Voice
{
	public struct RemoteVoiceInfo
	{
		internal RemoteVoiceInfo(string playerId, byte voiceId, VoiceInfo info, object localUserObject)
		{
			PlayerId = playerId;
			VoiceId = voiceId;
			Info = info;
			LocalUserObject = localUserObject;
		}

		public VoiceInfo Info { get; private set; }
		public string PlayerId { get; private set; }
		public byte VoiceId { get; private set; }
		public object LocalUserObject { get; private set; }
	}
}
