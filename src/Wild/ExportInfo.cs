/*
 * Component that holds a single paint color and has no methods.
 */
using UnityEngine;

namespace Wild {
public class ExportInfo : MonoBehaviour {

    public Color paintColor;
}

}
