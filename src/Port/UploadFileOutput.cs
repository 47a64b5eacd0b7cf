/*
 * Pairs a content update with an upload error; From sets both at once.
 */
namespace Port
{
public class UploadFileOutput
{
	public Error error        { get; internal set; }
	public ContentUpdate update    { get; internal set; }

	internal static UploadFileOutput From(ContentUpdate update, Error error)
	{
		return new UploadFileOutput() {
			update = update,
			error = error };
	}
}
}
