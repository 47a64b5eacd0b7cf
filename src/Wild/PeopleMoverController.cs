/*
 * Keeps the people the local player is positioning in one PeopleMoverSerializer and publishes that
 * list every frame. Preview creates or updates a person and drops its landing spot onto the first
 * standable surface below it. Move turns that spot into space-local coordinates, sends it to the
 * person as a direct message and drops the entry. Cancel only drops the entry.
 */
using System.Collections.Generic;
using UnityEngine;
using Port;
using Jalvofen;

namespace Wild {
    public class PeopleMoverController : ControllerComponent
    {
        readonly PeopleMoverSerializer data = new PeopleMoverSerializer();
        /// <summary>
        /// Alias for the list inside data, so adds and removes here change what UpdateNetwork
        /// sends.
        /// </summary>
        List<PersonMovingSerializer> people => data.people;

        private void Update()
        {
            UpdateNetwork();
        }

        public void Preview(string personId, Vector3 pos, Quaternion rot, Vector3 scale)
        {
            PersonMovingSerializer person = GetPerson(personId, true);
            WildspaceUtils.ApplyTransformToData(person.currentTransform, pos, rot, scale);
            // The landing rotation keeps only yaw, so the person lands upright.
            WildspaceUtils.ApplyTransformToData(person.landingTransform, pos, GetFlatRotation(rot), scale);
            FindLandingSpot(person);

            UpdateNetwork();
        }

        public void Move(string personId, string command)
        {
            PersonMovingSerializer person = GetPerson(personId);
            // A zero landing position is what FindLandingSpot leaves when nothing standable was
            // hit, so such a move is only cancelled.
            if (person == null || person.landingTransform.position == Vector3.zero)
            {
                Cancel(personId);
                return;
            }

            if (person != null)
            {
                FindLandingSpot(person);
                // The landing spot is found again, then expressed relative to the space transform.
                // The receiver maps it back to world space through its own space transform.
                person.landingTransform.position = player.room.space.spaceTransform.InverseTransformPoint(person.landingTransform.position);
                person.landingTransform.rotation = player.room.space.spaceTransform.InverseTransformRotation(person.landingTransform.rotation);
                Debug.Log("sending Move: " + person.targetId + ", " + person.landingTransform.position + ", " + person.landingTransform.rotation);
                port.DirectMessage(personId, command, person.SerializeToJson().ToJSON());

                Cancel(personId);
            }
        }

        public void Cancel(string personId)
        {
            PersonMovingSerializer person = GetPerson(personId);
            if (person != null)
            {
                people.Remove(person);
                UpdateNetwork();
            }
        }


        /// <summary>
        /// Linear search by id. With create set, a missing person is added to the list; otherwise
        /// the miss is logged and null is returned.
        /// </summary>
        PersonMovingSerializer GetPerson(string personId, bool create = false)
        {
            PersonMovingSerializer person = null;
            foreach(var p in people)
            {
                if(p.id == personId)
                {
                    person = p;
                    break;
                }
            }

            if (person == null)
            {
                if (create)
                {
                    person = new PersonMovingSerializer();
                    person.id = personId;
                    people.Add(person);
                }
                else
                {
                    Debug.LogError("Unable to find person: " + personId);
                }
            }

            return person;
        }

        protected Quaternion GetFlatRotation(Quaternion startingRot)
        {
            return Quaternion.Euler(0, startingRot.eulerAngles.y, 0);
        }

        protected void FindLandingSpot(PersonMovingSerializer person)
        {
            RaycastHit hit;
            Vector3 pos = Vector3.zero;
            Vector3 startingPos = person.currentTransform.position;
            // Makes up to four downward casts of 10 units against every layer, triggers included.
            // After a surface that fails CanStand, the next cast starts from that hit point raised
            // by 0.0001.
            for (int i = 0; i < 4; i++)
            {
                if (!Physics.Raycast(startingPos, Vector3.down, out hit, 10, ~0, QueryTriggerInteraction.Collide))
                    break;

                if (TeleportToolController.CanStand(hit, 1 << LayerManager.WALL))
                {
                    var info = TeleportToolController.GetSpaceTransformType(player,hit);
                    // Both transforms take the target space's uniform scale, with a floor of 0.1;
                    // e.g. a target scale x of 0.05 becomes 0.1 on all three axes.
                    person.landingTransform.scale = person.currentTransform.scale = Mathf.Max(info.targetScaleInSpace.x, .1f) * Vector3.one;
                    person.targetId = info.targetId;

                    pos = hit.point;
                    break;
                }

                startingPos = hit.point + new Vector3(0, .0001f, 0);
            }

            // Clamped so the landing spot is never below height zero.
            pos.y = Mathf.Max(pos.y, 0);
            person.landingTransform.position = pos;
        }

        void UpdateNetwork()
        {
            if (playerOutput == null)
                return;
            playerOutput.UpdateData( data.Type(), data );
        }
    }
}
