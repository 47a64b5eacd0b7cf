/*
 * Holds a GameObject that becomes available later and hands it to callers. PassOnGameObject runs a
 * callback at once when loaded, or queues it otherwise. Finish stores the object and flushes the
 * queue, and Release drops the object so later callbacks wait for the next Finish.
 */
using UnityEngine;
using Object = UnityEngine.Object;

namespace Wild
{
    public class PropGraphic
    {
        private bool _loaded;
        private GameObject gameObject;

        public bool loaded
        {
            get { return _loaded; }
            set
            {
                _loaded = value;

                if (value)
                {
                    if (OnLoaded != null)
                    {
                        OnLoaded(gameObject);
                        // Cleared after firing, so each queued callback runs only once.
                        OnLoaded = null;
                    }
                }
            }
        }

        private event System.Action<GameObject> OnLoaded = null;

        public void PassOnGameObject(System.Action<GameObject> callback)
        {
            if (loaded)
            {
                callback(gameObject);
            }
            else
            {
                OnLoaded += callback;
            }
        }

        public PropGraphic()
        {
            this.loaded = false;
        }

        public void Finish(GameObject newGameObject)
        {
            this.gameObject = newGameObject;
            loaded = true;
        }

        public void Release()
        {
            gameObject = null;
            loaded = false;
        }
    }
}
