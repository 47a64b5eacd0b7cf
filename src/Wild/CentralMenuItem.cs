using System;
using UnityEngine;

namespace Wild
{
    /// <summary>
    /// Represents individual menu item, containing its unique identifier, display name, and associated icon sprite.
    /// </summary>
    [Serializable]
    public class CentralMenuItem
    {
        /// <summary>
        /// Used as the dictionary key when menu buttons are built, so each id must be unique within
        /// the list.
        /// </summary>
        [SerializeField]
        public string id;
        [SerializeField]
        public string name;
        [SerializeField]
        public Sprite icon;
    }
}
