/*
 * Serializable data component pairing a Material with an id hidden from the inspector.
 */
using System;
using UnityEngine;

namespace Wild
{
    [Serializable]
    public class MaterialData : global::DataComponent
    {
        [HideInInspector]
        public string id = "";
        public Material material;
    }
}
