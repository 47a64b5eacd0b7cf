/*
 * Empty PropertyAttribute subclass that marks fields and carries no data.
 */
using UnityEngine;

namespace Wild.Unity {
    public class EnumFlagsAttribute : PropertyAttribute {
    }
}
