/*
 * Callback signature that receives a SearchResultsArgs value.
 */
namespace Port
{
    public delegate void SearchResults(SearchResultsArgs args);
}
