using UnityEngine;

namespace Wild {
    /// <summary>
    /// Outcome of a paint, with updates for undoing or reapplying it.
    /// </summary>
    public class PaintResults {

        /// <summary>
        /// Sucesfull or not
        /// </summary>
        public bool succesfull;
        /// <summary>
        /// Content update to send what was there
        /// </summary>
        public Port.ContentUpdate paintUpdateBefore;
        /// <summary>
        /// Content Update to send what we replaced
        /// </summary>
        public Port.ContentUpdate paintUpdateAfter;
    }
}
