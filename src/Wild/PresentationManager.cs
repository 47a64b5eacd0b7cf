using System;
using Port;
using System.Collections.Generic;
using System.Threading;

namespace Wild
{
    /// <summary>
    /// Mirrors the space session document. People are stored under "wp_" plus their id, and
    /// "tourid" holds the active view. Local state changes only through SynchronizeState, which
    /// also raises OnTourChanged.
    /// </summary>
    public class PresentationManager {
        private readonly Port.Api port;
        private readonly HashSet<string> guides = new HashSet<string>();
        private readonly HashSet<string> cachedGuides = new HashSet<string>();
        private string cachedViewId;

        private CancellationTokenSource reconciliationCancel;

        /// <summary>
        /// A person counts as a guide only when their value is an integer with the presenterMask
        /// bit set.
        /// </summary>
        private const string sessionPersonKey = "wp_";  // participant information
        private const string sessionViewKey = "tourid"; // view information
        private const int presenterMask = 1;            // participant value

        public event Action<TourChanged> OnTourChanged;

        public PresentationManager(Port.Api port) {
            this.port = port;
        }

        /// <summary>
        /// Start watching the session doc for participants/guides and tour start/end/change
        /// </summary>
        public void Start() {
            port.OnSpaceSessionChange += OnSpaceSessionChanged;
            port.msg.Add<CrowdManaged>("_crowdman", OnCrowdManaged);
        }

        /// <summary>
        /// Stop watching the session doc for participants/guides and tour start/end/change
        /// </summary>
        public void Stop() {
            // The pending reconcile is cancelled first so it cannot resync after this manager
            // stops listening.
            CancelReconciliation();
            port.msg.Remove<CrowdManaged>("_crowdman", OnCrowdManaged);
            port.OnSpaceSessionChange -= OnSpaceSessionChanged;
        }

        private void CancelReconciliation() {
            if (reconciliationCancel == null)
                return;

            reconciliationCancel.Cancel();
            reconciliationCancel = null;
        }
        #region Read
        /// <summary>
        /// Whether the person is a guide, as far as we know
        /// </summary>
        public bool IsPresenter(string personid) {
            return guides.Contains(personid);
        }

        /// <summary>
        /// The active view, as far as we know
        /// </summary>
        public Presentation presentation { get; private set; }
        #endregion
        #region Write
        /// <summary>
        /// Start sharing, join someone else's sharing.
        /// </summary>
        /// <param name="isPresenter"></param>
        /// <param name="suggestedViewId"></param>
        public void SetPresenter(bool isPresenter, string suggestedViewId = null) {
            var selfid = port.people.Id;
            TypedDocument security = new TypedDocument();
            // Leaving deletes this person's key outright rather than clearing the presenter bit.
            if (!isPresenter) {
                // delete this person's participation
                security.Set(sessionPersonKey + selfid, TypedDocument.NewDelete());
            } else {
                // this person is contributing, and if the space isn't sharing, it can start
                security.Set(sessionPersonKey + selfid, TypedDocument.NewSet(presenterMask));

                // A view is proposed only when none is known locally; joining a running tour
                // leaves its view in place.
                if (!presentation.isPresenting && !string.IsNullOrEmpty(suggestedViewId)) {
                    security.Set(sessionViewKey, TypedDocument.NewSet(suggestedViewId));
                }
            }
            // All changes go in one write. Local state changes only when the session change comes
            // back from the server.
            port.WriteSpaceSessionSettings(security);
        }

        /// <summary>
        /// Change the seshion, if you are a presenter
        /// </summary>
        /// <param name="viewId"></param>
        public void SetPresentationView(string viewId) {
            // The active view is checked before presenter status, so when both fail,
            // NoPresentationException is the one thrown.
            if (!presentation.isPresenting) {
                throw new NoPresentationException();
            }
            // is it you?
            if (!IsPresenter(port.people.Id)) {
                throw new NotPresenterException();
            }
            // Asking for the current view again sends nothing.
            if (presentation.viewId == viewId)
                return;

            // session is in control
            TypedDocument security = new TypedDocument();
            security.Set(sessionViewKey, TypedDocument.NewSet(viewId));
            port.WriteSpaceSessionSettings(security);
        }

        /// <summary>
        /// Stop a tour
        /// </summary>
        public void StopPresentation() {
            // session is in control
            TypedDocument security = new TypedDocument();
            security.Set(sessionViewKey, TypedDocument.NewDelete());

            // Uses the last server state, including guides with no known person, so every flagged
            // guide key is cleared.
            foreach (var id in cachedGuides) {
                security.Set(sessionPersonKey + id, TypedDocument.NewDelete());
            }
            port.WriteSpaceSessionSettings(security);
        }
        #endregion

        #region Server change
        /// <summary>
        /// When the session doc changes on the server, resync the local state
        /// with what they server now says.
        /// </summary>
        /// <param name="spaceid"></param>
        /// <param name="session"></param>
        public void OnSpaceSessionChanged(string spaceid, IReadOnlyTypedDocument session) {
            // cache the state of the session
            cachedViewId = session.GetString(sessionViewKey);
            // Rebuilt from scratch on each change so that deleted keys drop out.
            cachedGuides.Clear();
            foreach (KeyValuePair<string, TypedDocument.Value> kvp in session) {
                if (!kvp.Key.StartsWith(sessionPersonKey))
                    continue;

                var value = kvp.Value;
                // Non-integer values and integers without the presenter bit are ignored; 3
                // qualifies, but 2 or a string does not.
                if (value.ValueType != TypedDocument.Value.ValueTypes.INTEGER || (value.AsInt() & presenterMask) == 0)
                    continue;

                // A key of "wp_abc" gives the person id "abc".
                string personid = kvp.Key.Substring(sessionPersonKey.Length);
                cachedGuides.Add(personid);
            }

            // go!
            SynchronizeState();
        }

        /// <summary>
        /// Apply this.cachedXXX changes to local state
        /// </summary>
        private void SynchronizeState() {
            // Always trust a change in view.
            string nextViewId = cachedViewId;

            // If no 'guide' is present, the tour is dead.
            var nextGuides = ValidGuides();
            // A view with no guide present locally is treated as ended.
            if (nextGuides.Count < 1) {
                nextViewId = null;
            }

            var presentation = NewTourChanged(this.presentation.viewId, nextViewId);

            // The diff must run against the applied guides before SetGuides replaces them.
            BuildGuideChanges(presentation, this.guides, nextGuides);

            // Nothing out of sync? No events!
            if (presentation.unchanged)
                return;

            // Otherwise, send the annouccement and carry on.
            SetGuides(nextGuides);
            // Guides and presentation are both updated before the event, so handlers see the new
            // state through IsPresenter and presentation.
            SetPresentation(presentation.presentation);
            OnTourChanged?.Invoke(presentation);
        }

        /// <summary>
        /// Collect all the guides with people
        /// </summary>
        private HashSet<string> ValidGuides() {
            HashSet<string> newGuides = new HashSet<string>();
            foreach (string personid in cachedGuides) {
                // Guides whose person is not found are left out until a later sync finds them.
                var person = port.GetPerson(personid);
                if (person == null)
                    continue;

                newGuides.Add(personid);
            }
            return newGuides;
        }

        /// <summary>
        /// Document what the new guides are, and any change in status
        /// </summary>
        private void BuildGuideChanges(TourChanged changed, HashSet<string> currentGuides, HashSet<string> nextGuides) {
            // Added to session?
            foreach (var nextGuide in nextGuides) {
                if (currentGuides.Contains(nextGuide))
                    continue;

                // Guides present now but not before are reported with Guide status.
                changed.guides.Add(new GuideChanged { status = GuideChanged.StatusTypes.Guide, personId = nextGuide });
            }
            // Removed from session?
            foreach (var currentGuide in currentGuides) {
                if (nextGuides.Contains(currentGuide))
                    continue;

                // Guides present before but not now are reported with Participant status.
                changed.guides.Add(new GuideChanged { status = GuideChanged.StatusTypes.Participant, personId = currentGuide });
            }
        }
        #endregion

        #region No Change
        /// <summary>
        /// If we get an event stating 'this user is crowd managed' then we may
        /// either immediately action the tour or set a timeout
        /// </summary>
        void OnCrowdManaged(CrowdManaged crowd) {
            // Is this change on a tour that cannot be present?
            if (WouldStartTour()) {
                // Make it so immediately. This person is a authority.
                CancelReconciliation();
                // A tour that would start is applied at once instead of waiting for the delayed
                // reconcile.
                SynchronizeState();
                return;
            }

            // If the tour is not being reconciled then let's trigger that soon.
            if (reconciliationCancel == null) {
                // At most one delayed reconcile is pending; further crowd events before it fires
                // do not schedule another.
                reconciliationCancel = port.RunDelayed(5000, ReconcileCrowdManaged);
            }
        }

        /// <summary>
        /// The delayed event when some people may permission re-write
        /// </summary>
        void ReconcileCrowdManaged(DelayParams dp) {
            // Cleared before syncing so the next crowd event can schedule a fresh reconcile.
            reconciliationCancel = null;
            SynchronizeState();
        }

        /// <summary>
        /// This check is to make sure we don't wait for confirmation from a server
        /// to start a tour.
        /// </summary>
        private bool WouldStartTour() {
            // Tour in progress? don't know how to start from here.
            if (!string.IsNullOrEmpty(presentation.viewId))
                return false;

            // No tour in progress? don't know how to start from here.
            if (string.IsNullOrEmpty(cachedViewId))
                return false;

            // If there is at least one available person, that's a tour waiting!
            return ValidGuides().Count > 0;
        }
        #endregion

        #region Local Change
        /// <summary>
        /// Internal change to view
        /// </summary>
        private void SetPresentation(Presentation newPresentation) {
            // An equal view id keeps the existing presentation value.
            if (presentation.viewId == newPresentation.viewId)
                return;

            presentation = newPresentation;
        }

        private void SetGuides(HashSet<string> nextGuides) {
            guides.Clear();
            foreach (var guide in nextGuides) {
                guides.Add(guide);
            }
        }
        #endregion

        #region Local calcs

        private static TourChanged NewTourChanged(string currentViewId, string nextViewId) {
            var presentation = new TourChanged {
                presentation = new Presentation {
                    viewId = nextViewId
                }
            };
            presentation.status = GetTourChangedStatus(currentViewId, nextViewId);
            presentation.guides = new List<GuideChanged>();
            return presentation;
        }

        private static TourChanged.StatusTypes GetTourChangedStatus(string currentViewId, string nextViewId) {
            // Ids are compared with ==, so null and empty differ; a change from null to empty
            // reports Starting.
            if (currentViewId == nextViewId)
                return TourChanged.StatusTypes.NoChange;

            // Starting is checked before Ending, so any change away from no view counts as
            // Starting.
            if (string.IsNullOrEmpty(currentViewId))
                return TourChanged.StatusTypes.Starting;

            if (string.IsNullOrEmpty(nextViewId))
                return TourChanged.StatusTypes.Ending;

            return TourChanged.StatusTypes.Continuing;
        }

        private static bool StringsContain(string needle, Port.Collections.Mm.Stack<string> haystack) {
            for (int j = 0; j < haystack.Length; j++) {
                if (haystack[j] == needle)
                    return true;
            }
            return false;
        }

        #endregion
    }
}
