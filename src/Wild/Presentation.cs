/*
 * Holds the shared view id; isPresenting is true exactly when that id is neither null nor empty.
 */
namespace Wild
{
    public struct Presentation
    {
        public string viewId { get; set; }
        public bool isPresenting { get { return !string.IsNullOrEmpty(viewId); } }
    }
}
