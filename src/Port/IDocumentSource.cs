/*
 * Source contract that returns a Document array for any number of string elements passed as
 * params.
 */
namespace Port
{
    public interface IDocumentSource
    {
        Document[] GetDocuments(params string[] elements);
    }
}
