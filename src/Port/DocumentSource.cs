/*
 * Creates a file-backed document source, with optional constraints.
 */
namespace Port {
public static class DocumentSource {
    public static IDocumentSource FromFile(string filename, DocumentConstraints constraints = null) {
        return new FileDocumentSource(filename, constraints);
    }
}
}
