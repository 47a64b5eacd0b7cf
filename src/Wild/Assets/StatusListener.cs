/*
 * Wraps texture and game-object listener handles in IDisposable objects, so unsubscribing from a
 * FileRegistry can be tied to Dispose or a using block. Each Dispose removes the handle at most
 * once and then resets it to the invalid handle. IsValid and the implicit conversions expose the
 * wrapped handle.
 */
namespace Wild.Assets
{
	public abstract class StatusListener : System.IDisposable
	{
		public StatusListener(FileRegistry registry)
		{
			this.registry = registry;
		}


		public abstract void Dispose();

		public abstract bool IsValid { get; }
		public FileRegistry registry { get; private set; }
	}

	public class TextureStatusListener : StatusListener
	{
		private TextureStatus.ListenerHandle handle;

		public TextureStatusListener(FileRegistry registry, TextureStatus.ListenerHandle handle)
			: base(registry)
		{
			this.handle = handle;
		}

		public static implicit operator TextureStatus.ListenerHandle(TextureStatusListener r)
		{
			return r.handle;
		}

		public override void Dispose()
		{
			// The handle's bool conversion is false once reset, so a repeated Dispose does
			// nothing.
			if (this.handle)
			{
				this.registry.RemoveTextureListener(this.handle);
				this.handle = TextureStatus.InvalidListener;
			}
		}

		public override bool IsValid
		{
			get
			{
				return (bool)this.handle;
			}
		}
	}

	public class GameObjectStatusListener : StatusListener
	{
		private GameObjectStatus.ListenerHandle handle;

		public GameObjectStatusListener(FileRegistry registry, GameObjectStatus.ListenerHandle handle)
			: base(registry)
		{
			this.handle = handle;
		}

		public static implicit operator GameObjectStatus.ListenerHandle(GameObjectStatusListener r)
		{
			return r.handle;
		}

		public override void Dispose()
		{
			// Like the texture case, the handle is removed once and then replaced with the invalid
			// handle.
			if (this.handle)
			{
				this.registry.RemoveGameObjectListener(this.handle);
				this.handle = GameObjectStatus.InvalidListener;
			}
		}

		public override bool IsValid
		{
			get
			{
				return (bool)this.handle;
			}
		}
	}
}
