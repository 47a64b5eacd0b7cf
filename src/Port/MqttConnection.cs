namespace Port
{
	/// <summary>
	/// Server currently supports MQTT using either TCP or Websockets for a transport.
	///
	/// The API requires a secure connection, so only the secure transports are valid.
	/// </summary>
	internal struct MqttConnection
	{
		public string url;
		public string version;

		public string username;
		public string password;

		public string tcp;
		public string wss;
		
		/// <summary>
		/// Sets all six fields to null, including username and password, so a cleared value holds
		/// no connection data or credentials.
		/// </summary>
		public void Clear()
		{
			url = null;
			version = null;

			username = null;
			password = null;

			tcp = null;
			wss = null;
		}
	}
}
