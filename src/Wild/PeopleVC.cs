/*
 * Tracks the people shown in one space as a map from person id to an instantiated PersonVC. Init
 * parents a new People object under the given view, registers message handlers and creates the
 * local player's entry, and OnDestroy unregisters the same handlers. Crowd and portal messages add
 * or remove entries through AddPerson and RemovePerson, which keep the map and the scene objects
 * in step.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Wild {

    public class PeopleVC : VCComponent {
        
        [Header("Templates")]
        public PersonVC playerTemplate;

        public Transform spaceViewPeopleT;

        public Dictionary<string, PersonVC> players { get; private set; }

        /// <summary>
        /// Init's CreatePlayerPerson writes to this map, so Awake must have run before Init is
        /// called.
        /// </summary>
        private void Awake() {
            players = new Dictionary<string, PersonVC>();
        }

        public void Init(SpaceVC space, Transform viewT) {
            base.Init(space);
            name = "People";
            var peopleGo = new GameObject("People");
            peopleGo.transform.SetParent(viewT, false);
            spaceViewPeopleT = peopleGo.transform;
            
            // Register Port event handlers.
            port.OnSerializationFormatError += OnSerializationError;

            port.msg.Add<Port.CrowdManaged>("_crowdman", Port_OnCrowdManaged);
            port.msg.Add<Port.Content>("ws_EntrSp", Port_OnEnterSpace);
            // The key includes the space id, so only this space's portal requests arrive here.
            // OnDestroy rebuilds the same key, which depends on space.id staying unchanged.
            port.msg.Add<PortalVC>("ws_PoR_" + space.id, Port_OnPortalRequest);

            CreatePlayerPerson();
        }

        private void OnDestroy() {
            if (port == null)
                return;

            port.msg.Remove<Port.CrowdManaged>("_crowdman", Port_OnCrowdManaged);
            port.msg.Remove<Port.Content>("ws_EntrSp", Port_OnEnterSpace);
            port.msg.Remove<PortalVC>("ws_PoR_" + space.id, Port_OnPortalRequest);
            port.OnSerializationFormatError -= OnSerializationError;
        }

        // When entering a new space, remove presences that no longer apply.
        // (Players that aren't in the people database won't be sending
        // crowd-management messages. The application needs to detect this.)
        private void Port_OnEnterSpace(Port.Content content) {
            // Only Space content triggers the cleanup; any other content leaves the map untouched.
            if (content is not Port.Space)
            {
                return;
            }

            // Ids are collected first and removed in a second loop, because removing from a
            // Dictionary while enumerating it throws InvalidOperationException. The local player's
            // entry is never removed here.
            var playersToRemove = new List<string>();
            foreach (var kv in players) {
                if (kv.Value != space.playerVC && !kv.Value.head.activeInSpace) {
                    playersToRemove.Add(kv.Key);
                }
            }
            foreach (var id in playersToRemove) {
                RemovePerson(id);
            }
        }

        private void CreatePlayerPerson() {
            AddPerson(port.deviceid);
        }

        private void Port_OnCrowdManaged(Port.CrowdManaged crowdmanaged) {
            // Messages for any space other than this component's own are ignored.
            if (port.spaceid != space.id) return;

            switch (crowdmanaged.Mode) {
                case Port.CrowdManaged.Modes.Added:
                    // AddPerson returns false for an id that is already present, so a repeated
                    // Added message is not announced again. Removed behaves the same way for an
                    // unknown id.
                    if (AddPerson(crowdmanaged.Person.Id)) {
                        Port.Person p = crowdmanaged.Person;
                        port.msg.Send("ws_PEnter", p.Name.First + " " + p.Name.Last);
                    }
                    break;
                case Port.CrowdManaged.Modes.Removed:
                    if (RemovePerson(crowdmanaged.Person.Id)) {
                        Port.Person p = crowdmanaged.Person;
                        port.msg.Send("ws_PExit", p.Name.First + " " + p.Name.Last);
                    }
                    break;
            }
        }

        private void Port_OnPortalRequest(PortalVC portal) {
            AddPerson(portal.person.id);
        }

        // Invoked when other player data cannot be deserialized. Either the
        // client or the other player is running the wrong version of the app.
        private void OnSerializationError(string personid) {
            // Two red colors are pushed as the person's C data. Their N data becomes "Wrong
            // Version", with the first name added in parentheses when one is known.
            var error = new ColorSerializer();
            error.value = new Color(1, 0, 0);

            var bodyColors = new AvatarColorSerializer();
            bodyColors.colors.Add(error);
            bodyColors.colors.Add(error);
            port.UpdateOtherPersonData(personid, "C", bodyColors);
            
            var name = new StringSerializer();
            name.value = "Wrong Version";
            var p = port.people.GetPerson(personid);
            if (p != null && !string.IsNullOrEmpty(p.Name.First)) {
                name.value += " (" + p.Name.First + ")";
            }
            port.UpdateOtherPersonData(personid, "N", name);
        }

        private bool AddPerson(string id) {
            PersonVC personVC;

            // Person already exists.
            if (players.TryGetValue(id, out personVC)) 
                return false;
            
            // The new PersonVC is added to the map before its Init runs. The local device's id
            // also becomes space.playerVC.
            personVC = Instantiate(playerTemplate);
            personVC.name = "Person - " + id;
            players.Add(id, personVC);
            personVC.Init(space, id, false, transform, spaceViewPeopleT);
            if (id == port.deviceid)
                space.playerVC = personVC;
            return true;
        }

        private bool RemovePerson(string id) {
            PersonVC personVC;
            if (players.TryGetValue(id, out personVC)) {
                players.Remove(id);
                // A missing id logs a warning and returns false instead of throwing.
                Destroy(personVC.gameObject);
                return true;
            }

            Debug.LogWarning("Unable to remove Person: " + id + " (does not exist in space " + space.id + ")");
            return false;
        }

        /// <summary>
        /// Sends the same announcement as a real arrival through the PortSdk singleton, without
        /// touching any space's map.
        /// </summary>
        public static void AnnouncePersonEnteredTest(string name) {
            PortSdk.Instance.port.msg.Send("ws_PEnter", name);
        }

        public static void AnnouncePersonExitedTest(string name) {
            PortSdk.Instance.port.msg.Send("ws_PExit", name);
        }
    }
}
