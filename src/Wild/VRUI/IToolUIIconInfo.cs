/*
 * Exposes a Unity Component and a Vector2 size for a tool UI icon.
 */
using UnityEngine;

namespace Wild.VRUI {
    public interface IToolUIIconInfo {
        Component component { get; }
        Vector2 size { get; }
    }
}
