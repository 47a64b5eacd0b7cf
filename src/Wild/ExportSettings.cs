/*
 * Empty MonoBehaviour with no fields or methods of its own.
 */
using UnityEngine;

namespace Wild {
public class ExportSettings : MonoBehaviour {

}

}
