/*
 * Loads the Igloo prefab from the platform bundle once and shares it across all instances, and
 * sends enable changes to the port as a ToggleIgloo message.
 */
using UnityEngine;


namespace Wild
{
    public class WildIglooController
    {
        public WildspaceController wildspace;
        public static string IglooPrefabAsset = "Assets/Packages/External/IglooTools/Prefabs/Igloo.prefab";
        bool _enabled = false;

        public static GameObject iglooPrefab { get; protected set; }

        public void Init( WildspaceController wildspace )
        {
            this.wildspace = wildspace;

            if ( !iglooPrefab )
            {
                iglooPrefab = WildspaceController.platformBundle.LoadAsset<GameObject>( IglooPrefabAsset );
            }
        }

        /// <summary>
        /// Sends only on a real change, and because _enabled starts false, setting false first
        /// sends nothing. Init must run first because the setter uses wildspace.
        /// </summary>
        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if( _enabled != value )
                {
                    wildspace.port.msg.Send( "ToggleIgloo", value );
                    _enabled = value;
                }
            }
        }
    }
}
