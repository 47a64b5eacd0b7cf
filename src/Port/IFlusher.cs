/*
 * Single-method contract that exposes a parameterless Flush call.
 */
namespace Port
{
	public interface IFlusher
	{
		void Flush();
	}
}
