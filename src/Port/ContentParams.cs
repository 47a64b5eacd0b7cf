/*
 * Declares the two string accessors, Id and Name, that content parameter types provide.
 */
namespace Port
{
	public interface ContentParams
	{
		string Id();
		string Name();
	}
}
