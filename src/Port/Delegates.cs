/*
 * Declares callback signatures for operation begin and end, finished command batches, connection
 * quality changes from a previous to a current value, content actions by id, and responses to
 * content, content-children and document queries.
 */
namespace Port
{
	public delegate void BeginOperation( BeginOperationArgs args );

	public delegate void EndOperation( EndOperationArgs args );

	public delegate void CommandsFinished( Error err );

	public delegate void ConnectionQualityChanged( ConnectionQuality previous, ConnectionQuality current );

	public delegate void ContentAction( string contentid );

	internal delegate void ContentChildrenHandler( Rest.GetContentChildrenOut resp );

	public delegate void ContentChildrenQueryFinished( QueryContentChildrenResponse resp );

	public delegate void ContentQueryFinished( QueryContentResponse resp );

	public delegate void DocumentResponseHandler( DocumentResponse resp );
}
