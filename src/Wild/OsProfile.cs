using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Wild
{
    public class OsProfile
    {
        public enum OsType
        {
            Unknown=0,
            iOs,
            Mac,
            Windows
        }

        readonly List<WildspaceController.PlatformMode> _modes = new List<WildspaceController.PlatformMode>();

        /// <summary>
        /// Callers get a read-only wrapper, so the mode list can only be set through the
        /// constructor.
        /// </summary>
        public IList<WildspaceController.PlatformMode> modes { get { return _modes.AsReadOnly(); } }

        public OsType type { get; private set; }

        // These OsTypes have their display modes.

        public static OsProfile Make()
        {
            OsType testOsType = OsType.Windows;
            var wildOsModes = new WildspaceController.PlatformMode[1];
            return new OsProfile(testOsType, wildOsModes);
        }

        // list of modes for os

        public OsProfile( OsType t,  WildspaceController.PlatformMode[] modes )
        {
            type = t;
            // A null array leaves the list empty, and Filter and Next then return their input
            // unchanged.
            for (int i = 0; modes != null && i < modes.Length; ++i)
            {
                _modes.Add(modes[i]);
            }
        }

        // If mode doesn't support current OS return an OS supported mode.
        // Later this will also get other inputs, like calibration state.
        public WildspaceController.PlatformMode Filter( WildspaceController.PlatformMode mode )
        {
            if (_modes == null || _modes.Count < 1)
                return mode;
            for (int i = 0; i < _modes.Count; ++i)
            {
                if (_modes[i] == mode)
                    return mode;
            }
            // An unsupported mode falls back to the first listed mode.
            return _modes[0];
        }

        // Return the mode following the given one in the OS's modes, wrapping around.
        public WildspaceController.PlatformMode Next( WildspaceController.PlatformMode mode )
        {
            if (_modes == null || _modes.Count < 1)
                return mode;
            if (_modes.Count == 1)
                return _modes[0];

            for (int i = 0; i < _modes.Count; ++i)
            {
                if (_modes[i] == mode)
                {
                    if (i >= _modes.Count - 1)
                        return _modes[0];
                    else
                        return _modes[i + 1];
                }
            }
            // A mode not in the list restarts at the first one. With modes [A, B], Next(B) and
            // Next(C) both give A.
            return _modes[0];
        }
    }
}
