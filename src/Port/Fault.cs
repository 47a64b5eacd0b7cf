/*
 * Status enum with five names over four values, because Loading shares Faulting's value of 1.
 */
namespace Port
{
	public enum Fault
	{
		None, Faulting, Ok, Error, Loading = Faulting
	}
}
