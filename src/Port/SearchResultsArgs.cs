/*
 * Struct that carries a content array; its default value holds a null array, not an empty one.
 */
namespace Port
{
	public struct SearchResultsArgs
    {
		public Content[] contents;
	}
}
