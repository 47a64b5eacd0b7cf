/*
 * Holds the message-name prefixes that dropdown parts combine with a dropdown id when they send
 * events.
 */
using TMPro;
using UnityEngine;

namespace Wild
{
    public class Dropdown : WildspaceComponent
    {
        public class Events
        {
            public const string ToggleActive = "ws_dp_active_";
            public const string SelectOption = "ws_dp_option_";
        }
    }
}
