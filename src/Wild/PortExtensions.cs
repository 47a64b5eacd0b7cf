/*
 * Classifies Port content by comparing its id type with the constants of Port.Strings.Id, and
 * derives a person's user folder id from their user id.
 */
using Id = Port.Strings.Id;

namespace Wild
{
	// What kind of content an item is (by its id type), and a person's user folder.
	public static class PortExtensions
	{
		/// <summary>
		/// Returns the type part that Port.Exp.Id.ExtractType takes from the id.
		/// </summary>
		public static string GetContentType(this Port.Content c) => Port.Exp.Id.ExtractType(c.id);
		/// <summary>
		/// Each check below compares IdType() with one type constant.
		/// </summary>
		public static bool IsFolder(this Port.Content c) => c.IdType() == Id.Folder;
		public static bool IsProjectFolder(this Port.Content c) => c.IdType() == Id.ProjectFolder;
		public static bool IsSpace(this Port.Content c) => c.IdType() == Id.Space;
		public static bool IsProp(this Port.Content c) => c.IdType() == Id.Prop;
		public static bool IsCube(this Port.Content c) => c.IdType() == Id.Cube;
		public static bool IsGroup(this Port.Content c) => c.IdType() == Id.Group;
		/// <summary>
		/// Material alone is compared against Port.Strings.IdOld rather than Id.
		/// </summary>
		public static bool IsMaterial(this Port.Content c) => c.IdType() == Port.Strings.IdOld.Material;
		public static bool IsBrowser(this Port.Content c) => c.IdType() == Id.Browser;
		public static bool IsSketch(this Port.Content c) => c.IdType() == Id.Sketch;
		public static bool IsViewpoint(this Port.Content c) => c.IdType() == Id.Viewpoint;
		public static bool IsViewpointGroup(this Port.Content c) => c.IdType() == Id.ViewpointGroup;

		// "u.<x>" -> "uf.<x>"; null while the person's user is unknown.
		public static string GetUserFolderId(this Port.Person p) => string.IsNullOrEmpty(p.UserId) ? null : Port.Exp.Id.ReplaceType(p.UserId, Id.UserFolder);
	}
}
