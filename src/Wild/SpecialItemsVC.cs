/*
 * Shows one of a set of scene objects chosen by enum value, and passes the person's first name to
 * UpdateName on Init.
 */
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
//using Wild.UX;

namespace Wild
{
    [System.Obsolete("Do not use")]
    public class SpecialItemsVC : VCComponent
    {
        public enum Items
        {
            CAPE = 0,
        }

        [SerializeField] private GameObject[] specialItems;

        public override void Init(PersonVC person)
        {
            base.Init(person);
            UpdateName(person.data.Name.First);
        }

        public void UpdateName(string name)
        {

        }

        public void ShowSpecialItem(Items itemType)
        {
            // The enum value is used as the array index, so CAPE shows the first element; a
            // missing slot throws IndexOutOfRangeException.
            specialItems[(int)itemType].SetActive(true);
        }
        
    }
}
