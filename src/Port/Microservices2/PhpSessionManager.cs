/*
 * Abstract connection state whose Connect and Update return the state to continue with.
 */
namespace Port.Microservices2
{
	internal abstract class ConnectionState
	{
		public abstract ConnectionState 	Connect(Transport.ProtocolList list);
		public abstract void				PushMessage			(Message m);
		public abstract ConnectionState		Update();
		public abstract void				Stop();
	}
}
