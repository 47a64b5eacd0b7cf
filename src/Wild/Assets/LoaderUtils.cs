using System;
using UnityEngine;

namespace Wild.Assets
{
    /// <summary>
    /// Asset loader utilities
    /// </summary>
    public static class LoaderUtils
    {
        // Z fighting config variables
        private static ConfigFloat configDepthBiasFactorRange =
            Config.RegisterFloat("Config.ZFighting.DeptBiasFactorRange", 0.2f, 0.0f, float.PositiveInfinity, "Assign random depth bias factors in the range [-DepthFactorRange, DepthFactorRange] to materials to reduce Z-Fighting");
        /// <summary>
        /// Defaults to 0, so offsets stay zero unless configured, while factors default to a 0.2
        /// range.
        /// </summary>
        private static ConfigFloat configDepthBiasOffsetRange =
            Config.RegisterFloat("Config.ZFighting.DeptBiasOffsetRange", 0.0f, 0.0f, float.PositiveInfinity, "Assign random depth bias offsets in the range [-DepthOffsetRange, DepthOffsetRange] to materials to reduce Z-Fighting");

        /// <summary>
        /// Return a random value in the range [-range, range]
        /// </summary>
        /// <param name="range">Range</param>
        /// <returns>Returns 0 if range is 0</returns>
        static float RandomIn(float range)
        {
            // A non-positive range returns 0 without calling Random.Range. With range 0.2 the
            // result lies in [-0.2, 0.2].
            return range > 0f ? UnityEngine.Random.Range(-range, range) : 0f;
        }

        /// <summary>
        /// Returns a depth bias factor in the range [-DepthBiasFactorRange, DepthBiasFactorRange]
        /// </summary>
        /// <returns>Depth bias factor</returns>
        public static float RandomDepthBiasFactor()
        {
            return RandomIn(configDepthBiasFactorRange.Value);
        }

        /// <summary>
        /// Returns a depth bias offset in the range [-DepthBiasOffsetRange, DepthBiasOffsetRange]
        /// </summary>
        public static float RandomDepthOffsetFactor()
        {
            return RandomIn(configDepthBiasOffsetRange.Value);
        }

        /// <summary>
        /// Encapsulates a RNG for DepthBiasFactor and DepthBiasOffset
        /// </summary>
        public class DepthBiasRandomizer
        {
            /// <summary>
            /// Uses its own System.Random, independent of UnityEngine.Random's shared state.
            /// System.Random is not thread-safe, so one instance should not be used from several
            /// threads at once.
            /// </summary>
            System.Random random = new System.Random();
            /// <summary>
            /// Ranges are read once at construction, so later config changes do not affect an
            /// existing randomizer.
            /// </summary>
            float factorRange = configDepthBiasFactorRange.Value;
            float offsetRange = configDepthBiasOffsetRange.Value;

            /// <summary>
            /// Return a random value between -range and range
            /// </summary>
            /// <param name="range">Range</param>
            float RandomIn(float range)
            {
                // NextDouble is in [0, 1), so the result is in [-range, range). For example, range
                // 0.2 and NextDouble 0.75 give 0.3 - 0.2 = 0.1.
                return range > 0f ? 2f * range * (float)random.NextDouble() - range : 0f;
            }

            /// <summary>
            /// Returns a depth bias factor in the range [-DepthBiasFactorRange, DepthBiasFactorRange]
            /// </summary>
            /// <returns>Depth bias factor</returns>
            public float DepthBiasFactor()
            {
                return RandomIn(factorRange);
            }

            /// <summary>
            /// Returns a depth bias offset in the range [-DepthBiasOffsetRange, DepthBiasOffsetRange]
            /// </summary>
            public float DepthBiasOffset()
            {
                return RandomIn(offsetRange);
            }
        }
    }
}
