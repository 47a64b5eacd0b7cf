/*
 * Holds OPEN_KEY, a shared string constant for other code.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Wild
{
    public class QuickAccess
    {
        public const string OPEN_KEY = "_o_";
    }
}
