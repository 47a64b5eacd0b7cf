/*
 * Describes where documents come from and, optionally, which elements to take. Each factory and
 * WithElements builds a new value rather than changing the current one. Validate returns a missing
 * source as an exception instead of throwing. GetDocuments returns null in that case and otherwise
 * hands the element list to the source.
 */
using System;

namespace Port
{
public struct SetDocumentsInput
{
	internal IDocumentSource    source     { get; private set; }
	internal string[]           elements   { get; private set; }

	public static SetDocumentsInput FromSource(IDocumentSource source)
	{
		return new SetDocumentsInput() { source = source, };
	}

	public static SetDocumentsInput FromFile(string filename, DocumentConstraints constraints = null)
	{
		return new SetDocumentsInput() {
			source = DocumentSource.FromFile(filename, constraints),
		};
	}

	public SetDocumentsInput WithElements(params string[] elements)
	{
		return new SetDocumentsInput() {
			source = source, elements = elements
		};
	}

	internal Exception Validate()
	{
		if (source == null)
			return new Exception("Bad request");
		return null;
	}

	public Document[] GetDocuments()
	{
		if (source == null)
			return null;
		return source.GetDocuments(elements);
	}
}
}
