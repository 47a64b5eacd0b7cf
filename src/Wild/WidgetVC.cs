/*
 * Base for these view controllers; turns Unity lifecycle callbacks into empty virtuals that
 * subclasses override.
 */
using UnityEngine;


namespace Wild
{
    abstract class WidgetVC : MonoBehaviour
    {
        protected virtual void OnEnable() {
        }

        protected virtual void OnDestroy() {
        }

        protected virtual void Awake() {
        }

        protected virtual void Start() {
        }
    }
}
