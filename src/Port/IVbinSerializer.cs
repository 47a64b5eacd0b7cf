/*
 * The same write and read hook pair as IBinarySerializer, but working over a VbinSerializer.
 */
namespace Port
{
	public interface IVbinSerializer
	{
		void SerializeToBytes(VbinSerializer bs);
		void DeserializeFromBytes(VbinSerializer bs);
	}
}
