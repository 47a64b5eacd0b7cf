/*
 * Defines the enumerations shared by the FLAC code: metadata block kinds, record kinds, speaker
 * roles, channel layouts, stereo encoding policies, subframe kinds, and the decode or encode
 * direction for the Ogg and wave stream wrappers.
 */
using System;
using System.IO;

namespace FlacBox
{
    #region Enum
    /// <summary>
    /// Values 0 through 6 follow the FLAC metadata block type codes, and 127 is the code the format
    /// reserves as invalid.
    /// </summary>
    public enum FlacMetadataBlockType
    {
        Streaminfo     = 0,
        Padding        = 1,
        Application    = 2,
        Seektable      = 3,
        VorbisComment  = 4,
        Cuesheet       = 5,
        Picture        = 6,
        Invalid        = 127,
    }

    public enum FlacOverOggStreamMode
    {
        Decode = 0,
        Encode = 1,
    }

    public enum FlacRecordType
    {
        None = 0,
        Eof = 1,
        Stream = 2,
        MetadataBlock = 3,
        Frame = 4,
        FrameFooter = 5,
        Subframe = 6,
        Sync = 7,
        Error = 8,
    }

    public enum SoundChannelAssignment
    {
        Left = 0,
        Right = 1,
        Center = 2,
        LFE = 3,
        BackLeft = 4,
        BackRight = 5,
        Average = 6,
        Difference = 7,
        Unknown = 8,
    }

    public enum SoundChannelAssignmentType
    {
        /// <summary>
        /// Auto and None share -1, so they compare equal, ToString may give either name, and a
        /// switch cannot hold a case for each.
        /// </summary>
        Auto = -1,
        None = -1,
        Mono = 0,
        LeftRight = 1,
        LeftRightCenter = 2,
        LeftRightBackLeftBackRight = 3,
        LeftRightCenterBackLeftBackRight = 4,
        LeftRightCenterLFEBackLeftBackRight = 5,
        /// <summary>
        /// As in the FLAC frame header, 0 to 5 give the channel count minus one (LeftRight is 1 for
        /// two channels), and 8, 9 and 10 are the left/side, right/side and mid/side stereo codes.
        /// </summary>
        LeftSide = 8,
        RightSide = 9,
        MidSide = 10,
    }

    public enum StereoEncodingPolicy
    {
        AsIs,
        TrySides,
        TrySidesAndAverage,
    }

    public enum SubframeType
    {
        Reserved = 0,
        SubframeConstant = 1,
        SubframeVerbatim = 2,
        SubframeFixed = 3,
        SubframeLpc = 4,
    }

    public enum WaveOverFlacStreamMode
    {
        Decode = 0,
        Encode = 1,
    }
    #endregion Enum
}
