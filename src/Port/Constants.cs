using System;

namespace Port
{
	public static class Constants
	{
		// Known content ids
		public const string LockidUseContent = "[zclz]";
		public const string LockidNoLock = "[nein]";
		public const string ParentidRoot = "[zprid]";

		public const string DeviceApp = "vr"; // no hyphen

		// Content ids
		public const string AnnotationId = "b.";
		public const string AssetId = "a.";
		public const string BrowserId = "wb.";
		public const string FrameId = "z.";
		public const string DistanceId = "dm.";
		public const string FolderId = "f.";
		public const string GroupId = "m.";
		public const string CubeId = "c.";
		public const string LinkId = "l.";
		public const string PropId = "p.";
		public const string ProjectFolderId = "pf.";
		public const string SketchMeshId = "sm.";
		public const string SpaceId = "s.";
		public const string TeamId = "t.";
		public const string TeamFolderId = "tf.";
		public const string UserId = "u.";
		public const string UserFolderId = "uf.";
		public const string ValueId = "val."; // Value/token id object prefix
		public const string ViewpointGroupId = "vpg.";
		internal const int IdSize = 18;

		// Used for locking
		internal const double LockStaleTime = 5.0; // When should we start another try to set the lock, in seconds

		// Used for metadata update frequency
		internal const double UpdateStaleTime = 3600.0; // When should we start another try to set metadata, in seconds

		// Used in Tries
		internal const long KeepTryingDurationMs = 10000;

		// Person update rate
		internal const long PersonUpdate = 33;
		internal const long PersonHeartbeat = 5000;
		internal const long PinLoginPause = 1000;
		internal const long HealthCheckUpdate = 5000;

		/// <summary>
		/// 4*1000 gives 4000, in the same units as the Ms values above.
		/// </summary>
		public const long RequestTeamChangeTimeout = 4*1000;

		// Stale messages
		internal const long StalePerson = 5000;
		internal const long StalePeopleCheck = 1000;

		/// <summary>
		/// Each prefix ends with a dot, so "pf." ids never match "p." and the checks may run in any
		/// order. Null or empty ids, and ids with any other prefix such as "a.", all fall back to
		/// "content".
		/// </summary>
		public static string ContentTypeName(string id)
		{
			if (string.IsNullOrEmpty(id)) {
				return "content";
			}
			if (id.StartsWith(SpaceId)) {
				return "space";
			}
			if (id.StartsWith(ProjectFolderId)) {
				return "project";
			}
			if (id.StartsWith(PropId)) {
				return "asset";
			}
			return "content";
		}
	}
}
