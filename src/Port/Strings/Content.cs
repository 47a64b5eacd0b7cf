/*
 * Lowercase verb strings for create, delete, undelete and update.
 */
namespace Port.Strings
{
	public static class Content
	{
		public const string Create = "create";
		public const string Delete = "delete";
		public const string Undelete = "undelete";
		public const string Update = "update";
	}
}
