/*
 * Sorts files into import categories by extension, lists the extensions each category bitmask
 * allows, guesses a model's units from its size and turns asset names into readable text.
 * GetFileType lowercases a path's extension and looks it up in availableExtensions.
 * FilterExtensions picks every extension whose category bit is set in the mask, then keeps that
 * sorted array in a per-thread cache. Cached arrays are not rebuilt if availableExtensions changes
 * later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Wild
{
	static public class Importer
	{
        private class ExtensionCache
        {
            private readonly Dictionary<FileTypeMask, string[]> filtered = new Dictionary<FileTypeMask, string[]>();

            /// <summary>
            /// Builds the list once per mask, then reuses it; for IMPORT_3D the result is 3ds, dae,
            /// fbx, glb, gltf, ifc, obj, skp, stl, xml.
            /// </summary>
            public string[] Get(FileTypeMask mask)
            {
                string[] filtered_list;
                if (filtered.TryGetValue(mask, out filtered_list)) return filtered_list;

                // Each extension's FileType ordinal is shifted into a single bit and tested
                // against the mask, so MODEL (ordinal 3) is tested as 8.
                filtered_list = availableExtensions.Where(kvp => mask.HasFlag((FileTypeMask)(1 << (int)kvp.Value))).Select(kvp => kvp.Key).ToArray();
                Array.Sort(filtered_list);
                filtered[mask] = filtered_list;
                return filtered_list;
            }
        }
        /// <summary>
        /// A ThreadStatic field initializer runs only for the first thread to touch the class;
        /// other threads start with null here.
        /// </summary>
        [ThreadStatic]
        static private ExtensionCache Cache = new ExtensionCache();

        static public string[] FilterExtensions(FileTypeMask mask)
        {
            // Creates this thread's cache on first use, since it is null on any thread other than
            // the first.
            if (Cache == null) Cache = new ExtensionCache();
            return Cache.Get(mask);
        }
        /// <summary>
        /// Turns "Scene.GLB" into "glb"; a path with no extension gives an empty string, which then
        /// maps to UNKNOWN.
        /// </summary>
        static string GetExtension(string path) { return Path.GetExtension(path).ToLower().Replace(".", string.Empty); }
        static public FileType GetFileType(string filePath)
        {
            FileType fileType;
            if (availableExtensions.TryGetValue(GetExtension(filePath), out fileType)) return fileType;
            Debug.LogWarning("Trying to upload unkown filetype: " + filePath);
            return FileType.UNKNOWN;
        }

        public enum FileType { IMAGE, GLTF, SKP, MODEL, VIDEO, EXTENDED_IMAGE, EXTENDED_VIDEO, UNKNOWN, ZIP };
        /// <summary>
        /// ALL leaves out the EXTENDED_ kinds, UNKNOWN and ZIP, so those extensions never appear in
        /// FilterExtensions(ALL).
        /// </summary>
        public enum FileTypeMask { IMAGE = 1 << (int)FileType.IMAGE, EXTENDED_IMAGE = 1 << (int)FileType.EXTENDED_IMAGE, GLTF = 1 << (int)FileType.GLTF, SKP = 1 << (int)FileType.SKP, MODEL = 1 << (int)FileType.MODEL, VIDEO = 1 << (int)FileType.VIDEO, EXTENDED_VIDEO = 1 << (int)FileType.EXTENDED_VIDEO, ALL = IMAGE | GLTF | SKP | MODEL | VIDEO, IMPORT_3D = GLTF | SKP | MODEL, IMPORT_MULTIPLE = ALL }
        static public Dictionary<string, FileType> availableExtensions = new Dictionary<string, FileType>
        {
            {     "skp", FileType.SKP     },
            {     "fbx", FileType.MODEL   },
            {     "obj", FileType.MODEL   },
            {     "3ds", FileType.MODEL   },
            {     "dae", FileType.MODEL   },
            {     "stl", FileType.MODEL   },
            {     "xml", FileType.MODEL   },
            {     "ifc", FileType.MODEL   },

            {     "glb", FileType.GLTF    },
            {    "gltf", FileType.GLTF    },

            {     "jpg", FileType.IMAGE   },
            {    "jpeg", FileType.IMAGE   },
            {     "png", FileType.IMAGE   },

            {     "mp4", FileType.VIDEO   },
            {     "m4v", FileType.VIDEO   },
            {     "vp8", FileType.VIDEO   },
            {    "webm", FileType.VIDEO   },

            {     "avi", FileType.EXTENDED_VIDEO   },
            {     "wmv", FileType.EXTENDED_VIDEO   },
            {     "mov", FileType.EXTENDED_VIDEO   },

            {      "ai", FileType.EXTENDED_IMAGE   },
            {     "bmp", FileType.EXTENDED_IMAGE   },
            {     "gif", FileType.EXTENDED_IMAGE   },
            {     "ico", FileType.EXTENDED_IMAGE   },
            {    "icns", FileType.EXTENDED_IMAGE   },
            {     "jp2", FileType.EXTENDED_IMAGE   },
            {     "pct", FileType.EXTENDED_IMAGE   },
            {   "pjpeg", FileType.EXTENDED_IMAGE   },
            {     "psd", FileType.EXTENDED_IMAGE   },
            {     "tga", FileType.EXTENDED_IMAGE   },
            {    "tiff", FileType.EXTENDED_IMAGE   },
        };

        static public ConfigBool configSkpBakeAllComponents = Wild.Config.RegisterBool("Experiments.Sketchup.BakeComplexComponents", false, "Bake component entirely, even if they have subcomponents");
        static public ConfigFloat configCoroutineTimeLimit = Wild.Config.RegisterFloat("Experiments.Importer.CoroutineTimeLimit", 10f, 0, float.PositiveInfinity, "Maximum amount of time that coroutined portions of the import run before yielding");

        /// <summary>
        /// Only builds the path string; nothing here creates the folder.
        /// </summary>
        static public string tempPath { get { return Path.Combine(Application.temporaryCachePath, "TemporaryExport"); } }


        /// <summary>
        /// Uses the largest side of the bounds: 1200 gives MM, 120 gives CM, and exactly 500 gives
        /// CM because both tests are strict.
        /// </summary>
        static public Units.UnitTypes GuessUnits(Bounds bounds)
        {
            float maxDim = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
            if (maxDim > 500.0f) return Units.UnitTypes.MM;
            if (maxDim > 50.0f) return Units.UnitTypes.CM;
            return Units.UnitTypes.M;

        }

        /// <summary>
        /// "chair_v2-final+1" becomes "chair v2 final 1".
        /// </summary>
        static public string StripAssetName(string assetName)
        {
            return assetName.Replace('_', ' ').Replace('-', ' ').Replace('+', ' ');
        }

        static public void Config() { }
    }
}
