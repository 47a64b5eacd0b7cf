/*
 * Keeps one spawned PersonMovingVC per person in each received PeopleMoverSerializer. New ids get
 * a copy of the template under this object, known ids are updated in place, and ids missing from
 * the latest data are destroyed.
 */
using UnityEngine;
using Port;
using Jalvofen;
using System.Collections.Generic;

namespace Wild {
    public class PeopleMoverVC : VCComponent
    {
        [SerializeField] PersonMovingVC personTemplate;

        Dictionary<string, PersonMovingVC> currentPeople = new Dictionary<string, PersonMovingVC>();
        Dictionary<string, PersonMovingVC> unusedPeople;

        public override void Init(PersonVC person)
        {
            base.Init(person);
        }

        public override void UpdateData(ISerializer newData)
        {
            PeopleMoverSerializer data = (PeopleMoverSerializer)newData;
            // Starts as a copy of all current ids. Each id seen in the data is struck off, so
            // whatever remains afterwards gets removed.
            unusedPeople = new Dictionary<string, PersonMovingVC>(currentPeople);

            foreach(var pData in data.people)
            {
                if (!currentPeople.ContainsKey(pData.id))
                    AddPerson(pData.id);
                else
                    unusedPeople.Remove(pData.id);

                // Runs after AddPerson, so a new entry is filled in with this same data.
                currentPeople[pData.id].UpdateData(pData);
            }

            foreach(var p in unusedPeople)
            {
                RemovePerson(p.Key);
            }
        }

        void AddPerson(string id)
        {
            if(currentPeople.ContainsKey(id))
            {
                Debug.LogWarning("PeopleMover already contains key: " + id);
                return;
            }

            // Spawned as a child of this object; passing false keeps the template's local
            // transform values.
            var newPerson = GameObject.Instantiate(personTemplate, transform, false);
            newPerson.Init(person);
            
            currentPeople.Add(id, newPerson);
        }

        void RemovePerson(string id)
        {
            if(!currentPeople.ContainsKey(id))
            {
                Debug.LogWarning("PeopleMover doesn't contain key: " + id);
                return;
            }

            UnityEngine.GameObject.Destroy(currentPeople[id].gameObject);
            currentPeople.Remove(id);
        }
    }
}
