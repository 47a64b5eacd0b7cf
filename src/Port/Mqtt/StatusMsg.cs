namespace Port.Mqtt 
{
	public struct StatusMsg
	{
		public enum StatusCodes
		{
			/// <summary>
			/// Disconnected is 0, so a default StatusMsg reports Disconnected.
			/// </summary>
			Disconnected = 0,
			Connecting,
			Connected,
		}

		public readonly StatusCodes Code;

		public StatusMsg(StatusCodes code)
		{
			Code = code;
		}
	}
}
