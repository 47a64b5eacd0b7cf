/*
 * Pairs a person with the local player to choose the avatar's IK level of detail by distance. For
 * the local person nothing is compared and SetIKLOD returns at once. For a remote person, the
 * constructor finds the local person in the player dictionary and SetIKLOD sets level 0 within 10
 * units of head distance, 1 above 10 and below 30, and 2 above 30.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Wild
{
    public class PersonRelator
    {
        private Dictionary<string, PersonVC> players;

        PersonVC remotePersonVC;
        PersonVC localPersonVC;

        public PersonRelator(Dictionary<string, PersonVC> players, PersonVC personVC)
        {
            this.players = players;

            if (personVC.isSelf)
            {
                localPersonVC = personVC;
                remotePersonVC = null;
            }
            else
            {
                foreach(KeyValuePair<string, PersonVC> kvp in players)
                {
                    // If several entries are self, the last one iterated is kept.
                    if(kvp.Value.isSelf)
                    {
                        this.localPersonVC = kvp.Value;
                    }
                }

                remotePersonVC = personVC;
            }
        }

        public void SetIKLOD()
        {
            if (remotePersonVC == null)
                return;

            // Measured between head world positions, e.g. heads 12 units apart give level 1.
            var distance = Vector3.Magnitude(localPersonVC.head.transform.position - remotePersonVC.head.transform.position);

            if (distance <= 10f)
            {
                remotePersonVC.avatar.SetIKLOD(0);
            } else if (distance > 10f && distance < 30f) 
            {
                remotePersonVC.avatar.SetIKLOD(1);
            } else if (distance > 30f)
            {
                remotePersonVC.avatar.SetIKLOD(2);
            }
        }
    }
}
