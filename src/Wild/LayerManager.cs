/*
 * Assigns Unity layer indices to string keys from a table of 32 slots. The scan starts at the
 * first layer from 8 upward whose name begins with "x". A taken slot holds its own index, a free
 * slot holds AVAILABLE, and lookup maps each key to its layer. Releasing by key frees the slot and
 * sends the key on the "ws_Ld" channel, and GetLayerMask turns a key into a single-bit mask.
 */
using UnityEngine;
using System.Collections.Generic;
using static Port.Msg.Router;

namespace Wild
{
    public static class LayerManager
    {
        /// <summary>
        /// Value returned or passed for "no layer".
        /// </summary>
        public const int INVALID = -1;

        private const int BASE_USER_LAYER = 8;
        private const int MAX_LAYERS = 32;
        /// <summary>
        /// Marks a free slot in layers.
        /// </summary>
        private const int AVAILABLE = -1;

        private static Channel<string> _destroyCh;

        static int firstAvailableUserLayer
        {
            get
            {
                // The scan result is cached once a match is found; while there is no match it
                // rescans on every access and returns INVALID.
                if (_firstAvailableUserLayer == INVALID)
                {
                    for (int i = BASE_USER_LAYER; i <= MAX_LAYERS; ++i)
                    {
                        if (LayerMask.LayerToName(i).StartsWith("x"))
                        {
                            _firstAvailableUserLayer = i;
                            break;
                        }
                    }
                }

                return _firstAvailableUserLayer;
            }
        }

        static Channel<string> destroyCh
        {
            get
            {
                if (_destroyCh == null)
                {
                    // Fetched on the first key release, so Wildspace.port must be ready by then.
                    _destroyCh = Wildspace.port.msg.GetChannel<string>("ws_Ld");
                }

                return _destroyCh;
            }
        }

        /// <summary>
        /// Looked up by name once, when the class is initialised; Unity gives -1 for a layer name
        /// that does not exist.
        /// </summary>
        public static readonly LayerMask DEFAULT = LayerMask.NameToLayer("Default");
        public static readonly LayerMask BASE_SPACE = LayerMask.NameToLayer("BaseSpace");
        public static readonly LayerMask WALL = LayerMask.NameToLayer("Wall");
        public static readonly LayerMask IGNORE_RAYCAST = LayerMask.NameToLayer("Ignore Raycast");

        /// <summary>
        /// Slots start at 0, not AVAILABLE, so Allocate finds nothing free until Reset has marked
        /// the user slots free.
        /// </summary>
        static int[] layers = new int[MAX_LAYERS];

        static Dictionary<string, int> lookup = new Dictionary<string, int>();

        static int _firstAvailableUserLayer = INVALID;

        /// <summary>
        /// Claims one specific layer; on success it maps the key and overwrites any earlier mapping
        /// for that key without freeing the earlier layer.
        /// </summary>
        public static bool AllocateRequest(string key, int layer)
        {
            if (AllocateRequest(layer))
            {
                lookup[key] = layer;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Takes the lowest free slot from the first user layer up to 31; if the first user layer
        /// is 10 and 10 is taken, this returns 11.
        /// </summary>
        public static int Allocate(string key)
        {
            var layer = Allocate();

            if (layer != INVALID)
            {
                lookup[key] = layer;
            }

            return layer;
        }

        public static bool Find(string key, out int layer)
        {
            if (!lookup.TryGetValue(key, out layer))
            {
                // A miss always sets the out value to INVALID.
                layer = INVALID;

                return false;
            }

            return true;
        }

        public static void Release(string key)
        {
            // An unknown key does nothing and sends no message.
            if (lookup.TryGetValue(key, out var layer))
            {
                lookup.Remove(key);

                Release(layer);
                destroyCh.Send(key);
            }
        }

        /// <summary>
        /// Frees every user slot and forgets all keys, sending no destroy messages.
        /// </summary>
        public static void Reset()
        {
            for (var i = firstAvailableUserLayer; i < MAX_LAYERS; ++i)
            {
                Release(i);
            }

            lookup.Clear();
        }

        static bool AllocateRequest(int layer)
        {
            // The layer must be in 0..31; only a free slot can be claimed.
            if (layer != INVALID && layers[layer] == AVAILABLE)
            {
                layers[layer] = layer;

                return true;
            }

            return false;
        }

        static int Allocate()
        {
            for (var i = firstAvailableUserLayer; i < MAX_LAYERS; ++i)
            {
                if (layers[i] == AVAILABLE)
                {
                    layers[i] = i;

                    return i;
                }
            }

            return INVALID;
        }

        static void Release(int layer)
        {
            if (layer == INVALID)
            {
                return;
            }

            layers[layer] = AVAILABLE;
        }

        public static LayerMask GetLayerMask(string id)
        {
            if (!Find(id, out var layer))
            {
                // A missing key gives an empty mask that matches no layer.
                return 0;
            }

            // Layer 11 gives 1 << 11 = 2048.
            return 1 << layer;
        }
    }
}
