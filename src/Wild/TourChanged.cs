/*
 * Describes a tour change: a status from comparing the old and new view ids, the resulting
 * presentation, and per-person guide changes. GuideChanged marks a person as becoming a Guide or
 * returning to Participant.
 */
using System.Collections.Generic;
using System.Linq;

namespace Wild
{
    public struct TourChanged
    {
        public enum StatusTypes
        {
            Starting, Continuing, Ending, NoChange
        }
        StatusTypes mr;
        Presentation mt;
        public StatusTypes status { get => mr; internal set => mr = value; }
        public Presentation presentation { get => mt; internal set => mt = value; }
        public List<GuideChanged> guides;

        /// <summary>
        /// True only for NoChange with no guide entries, so a change to guides alone still counts
        /// as a change.
        /// </summary>
        internal bool unchanged { get => (status == StatusTypes.NoChange && (guides == null || guides.Count < 1)); }
    }

    public struct GuideChanged
    {
        public enum StatusTypes {
            Guide, Participant
        }

        public StatusTypes status { get; internal set; }
        public string personId { get; internal set; }
    }
}
