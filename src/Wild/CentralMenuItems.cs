using System.Collections.Generic;
using UnityEngine;

namespace Wild
{
    /// <summary>
    /// Represents a collection of items for the central menu in the application.
    /// This class is designed to hold data specific to menu items within the central menu UI, providing a structured way to manage these items.
    /// </summary>
    [CreateAssetMenu(fileName = "CentralMenuItems", menuName = "Wild/CentralMenuItems")]
    public class CentralMenuItems : ScriptableObject
    {
        /// <summary>
        /// Read in list order when buttons are built; each item's index becomes its sibling index
        /// and radio index.
        /// </summary>
        public List<CentralMenuItem> centralMenuItems = new List<CentralMenuItem>();
    }
}
