/*
 * Serializable struct of three float body-shape values.
 */
using System;


namespace Wild.Avatars
{
    [Serializable]
    public struct Shape
    {
        public float slenderness;
        public float chest;
        public float shoulder;
    }
}
