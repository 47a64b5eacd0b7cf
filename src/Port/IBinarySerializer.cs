/*
 * Paired write and read hooks that move an object's state through a ByteSerializer.
 */
namespace Port
{
	public interface IBinarySerializer
	{
		void SerializeToBytes(ByteSerializer bs);
		void DeserializeFromBytes(ByteSerializer bs);
	}
}
