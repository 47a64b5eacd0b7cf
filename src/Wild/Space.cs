/*
 * Gathers the constants and helpers shared across spaces: short field keys, well-known space ids,
 * a settings enum, builders for lock keys, and defaults for new spaces. GetDefaultSpace creates a
 * SpaceUpdate with the given name and passes it to SetDefaultSpace. SetDefaultSpace overwrites
 * only the sun transform, the workshop transform and the grid, and leaves every other field as the
 * caller set it.
 */
using Jalvofen;
using Port;
using Port.Msg;
using SimpleJSON;
using UnityEngine;

namespace Wild
{
    public static class Space
    {
        public const string UNITS       = "un";
        public const string VERSION     = "ve";
        public const string TRANSFORM   = "tr";
        public const string NAME        = "na";

        public const string GROUND_TAG  = "Ground";

        /// <summary>
        /// SpaceVC.isWelcomeSpace compares a space id against WELCOME.
        /// </summary>
        public const string WELCOME     = "WELCOME";
        public const string LOGIN       = "LOGIN";
        public const string NULL        = "";

		public const string LoggedInSpaceId = "";

        public enum Setting
        {
            SUN_TRANSFORM = 0,
            GRID_SIZE = 1,
            GRID_ANGLE = 2,
            SPACESIZE = 3,
            UNITS = 4
        }

        public static Vector3 defaultSunPos = new Vector3(0.5f,0.75f,0.5f);

        /// <summary>
        /// Appends a suffix to the id, so "abc" becomes "abc_ST". The different suffixes keep the
        /// sun lock and the space-size lock for the same id apart.
        /// </summary>
        public static string GetSunTransformLockKey(string id)
		{
			return id + "_ST";
		}

		public static string GetSpaceSizeLockKey(string id)
		{
			return id + "_SS";
		}

        public static SpaceUpdate GetDefaultSpace(string spaceName)
        {
            var newSpace = new SpaceUpdate { name = spaceName };
            SetDefaultSpace(newSpace);
            return newSpace;
        }

        public static void SetDefaultSpace(SpaceUpdate space)
        {
            // The workshop sits at the origin with identity rotation (quaternion w = 1) and a
            // uniform scale of 0.1.
            Port.Transform transform = new Port.Transform
            {
                position = new Vec3(0, 0, 0),
                rotation = new Vec4(0, 0, 0, 1),
                scale = new Vec3(0.1f, 0.1f, 0.1f)
            };

            // The sun is placed at defaultSunPos, converted to a Port vector, with identity
            // rotation and unit scale.
            Port.Transform sunTransform = new Port.Transform
            {
                position = PortSdk.PortVec(defaultSunPos),
                rotation = new Vec4(0, 0, 0, 1),
                scale = new Vec3(1, 1, 1)
            };

            // Create default grid
            Port.Grid grid = new Port.Grid
            {
                size = 0f,
                rotation = 0f
            };

            // Only these three fields are assigned, so the name given to GetDefaultSpace survives.
            space.sunTransform = sunTransform;
            space.workshopTransform = transform;
            space.grid = grid;
        }
    }
}
