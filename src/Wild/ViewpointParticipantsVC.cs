/*
 * Keeps a row of person icons for the participants of a viewpoint, keyed and ordered by
 * participant Id. RegisterParticipant spawns an icon, hooks its icon-texture and voice-level
 * events, lays out the row and raises OnParticipantAdded. UnregisterParticipant, ClearParticipants
 * and OnDestroy undo this and raise OnParticipantRemoved. When manager is set, audio
 * spatialization is off for every participant while the local one is present, and participants are
 * ejected on clear or destroy. Listener exceptions are logged and reported instead of propagated.
 */
using Port;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Wild
{
    public class ViewpointParticipantsVC : MonoBehaviour, IReadOnlyCollection<IViewpointParticipant>
    {
        /// <summary>
        /// Local scale given to every spawned icon.
        /// </summary>
        private const float IconScale = 0.8f;

        [SerializeField] PersonIconVCBase personIconPrefab;
        [SerializeField] bool useUnityAutoLayout = false;
        [SerializeField, Tooltip("Enable Management Responsibilities for this ViewpointParticipatsVC")] bool manager = false;

        public event Action<IViewpointParticipant> OnParticipantAdded;
        public event Action<IViewpointParticipant> OnParticipantRemoved;

        /// <summary>
        /// Created on first registration and treated as empty by the readers below while null;
        /// sorting by Id fixes the left-to-right order of the row.
        /// </summary>
        private SortedDictionary<string, ParticipantEntry> participantList;

        /// <summary>
        /// Set while the local participant is registered on a manager; each new non-local
        /// participant gets the opposite as its spatialization.
        /// </summary>
        private bool disableAudioSpatialization = false;

        public void RegisterParticipant(IViewpointParticipant participant)
        {
            if (participantList == null)
            {
                participantList = new SortedDictionary<string, ParticipantEntry>();
            }
            // A second registration with the same Id is ignored, and the first participant object
            // stays in place.
            if (participantList.ContainsKey(participant.Id))
            {
                return;
            }

            PersonIconVCBase newPersonIconVC = Instantiate(personIconPrefab, transform, false);
            newPersonIconVC.name = participant.Id;
            // The icon joins this object's layer so it renders with the rest of the panel.
            newPersonIconVC.gameObject.SetLayerRecursively(gameObject.layer);
            newPersonIconVC.LocalScale = IconScale;

            ParticipantEntry entry = new ParticipantEntry()
            {
                iconVC = newPersonIconVC,
                participant = participant
            };

            entry.Enable();

            participantList[participant.Id] = entry;

            UpdateLayout();

            if (manager)
            {
                if (participant.IsSelf)
                {
                    // The local participant joining turns spatialization off for every entry,
                    // itself included, since it was added to the list above.
                    disableAudioSpatialization = true;
                    foreach (var kvp in participantList)
                    {
                        kvp.Value.participant.AudioSpatialization = false;
                    }
                }
                else {
                    participant.AudioSpatialization = !disableAudioSpatialization;
                }
            }

            // Wrapped so a throwing subscriber cannot stop the registration; the exception is
            // logged and reported at Info level.
            try
            {
                OnParticipantAdded?.Invoke(participant);
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
                PortSdk.Instance.port.Report(new Report(e, Report.Level.Info));
            }
        }

        private void CleanupParticipantEntry(ParticipantEntry entry)
        {
            IViewpointParticipant participant = entry.participant;
            entry.Disable();
            // The icon is destroyed here, but removing the entry from participantList is left to
            // the caller.
            Destroy(entry.iconVC.gameObject);
            if (manager)
            {
                if (participant.IsSelf)
                {
                    // When the local participant leaves, every entry still in participantList gets
                    // spatialization back; UnregisterParticipant removes the leaving entry first,
                    // ClearParticipants does not.
                    disableAudioSpatialization = false;
                    foreach (var kvp in participantList)
                    {
                        kvp.Value.participant.AudioSpatialization = true;
                    }
                }
                else
                {
                    participant.AudioSpatialization = true;
                }
            }
            try
            {
                OnParticipantRemoved?.Invoke(participant);
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
                PortSdk.Instance.port.Report(new Report(e, Report.Level.Info));
            }
        }

        public void UnregisterParticipant(IViewpointParticipant participant)
        {
            if (participantList == null)
            {
                return;
            }
            if (participantList.TryGetValue(participant.Id, out ParticipantEntry entry))
            {
                // Removing and laying out before cleanup lets the remaining icons close the gap
                // and keeps this entry out of the loop in CleanupParticipantEntry.
                participantList.Remove(participant.Id);
                UpdateLayout();

                CleanupParticipantEntry(entry);
            }
        }

        public void ClearParticipants()
        {
            if (participantList != null)
            {
                foreach (var kvp in participantList)
                {
                    CleanupParticipantEntry(kvp.Value);
                    if (manager)
                    {
                        // For managers, Eject runs after the entry's cleanup.
                        kvp.Value.participant.Eject();
                    }
                }
                // Cleared only after the loop, since removing entries during foreach would
                // invalidate the enumerator.
                participantList.Clear();
            }
        }

        private void UpdateLayout()
        {
            if (!useUnityAutoLayout)
            {
                int count = participantList.Count;
                if (count > 0)
                {
                    float index = 0;
                    // Centres the row on x = 0 with one unit between icons: three icons get -1, 0,
                    // 1 and two get -0.5, 0.5.
                    float offset = 0.5f * (count - 1);
                    foreach (var kvp in participantList) // We directly index our element prefab in this version
                    {
                        float spotVal = index - offset;
                        kvp.Value.iconVC.LocalPosition = new Vector3(spotVal, 0.0f, 0.0f);
                        ++index;
                    }
                }
            }
        }

        /// <summary>
        /// Pairs an icon with its participant; Enable and Disable subscribe and unsubscribe the
        /// same two icon methods, so each Enable needs a matching Disable before the icon goes
        /// away.
        /// </summary>
        private struct ParticipantEntry
        {
            public PersonIconVCBase iconVC;
            public IViewpointParticipant participant;

            public void Enable()
            {
                participant.OnUserIconChanged += iconVC.SetUserIconTexture;
                participant.OnVoiceLevels += iconVC.SetWalkieLevels;
            }

            public void Disable()
            {
                participant.OnUserIconChanged -= iconVC.SetUserIconTexture;
                participant.OnVoiceLevels -= iconVC.SetWalkieLevels;
            }
        }

        private void OnDestroy()
        {
            // Icons are children of this object and go with it, so only event hooks, audio and
            // ejection are handled here before OnParticipantRemoved is raised for each.
            if (participantList != null)
            {
                foreach (var kvp in participantList)
                {
                    kvp.Value.Disable();
                    var participant = kvp.Value.participant;
                    if (manager)
                    {
                        participant.AudioSpatialization = true;
                        participant.Eject();
                    }
                    try
                    {
                        OnParticipantRemoved?.Invoke(participant);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                        PortSdk.Instance.port.Report(new Report(e, Report.Level.Info));
                    }
                }
                participantList.Clear();
            }
        }

        /// <summary>
        /// Zero before the first registration.
        /// </summary>
        int IReadOnlyCollection<IViewpointParticipant>.Count =>
            (participantList == null) ? 0 : participantList.Count;

        IEnumerator<IViewpointParticipant> IEnumerable<IViewpointParticipant>.GetEnumerator()
        {
            if (participantList != null)
            {
                foreach (var kvp in participantList)
                {
                    yield return kvp.Value.participant;
                }

            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            if (participantList != null)
            {
                foreach (var kvp in participantList)
                {
                    yield return kvp.Value.participant;
                }

            }
        }

        // to avoid allocations
        static readonly IViewpointParticipant[] emptyList = new IViewpointParticipant[] { };

    }

}
