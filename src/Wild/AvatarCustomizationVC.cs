/*
 * Shows an avatar customization panel placed relative to a person's head. When the serialized
 * state says open, it builds a UI parent on first use, with a scaled canvas and a preview area,
 * and binds a dynamic UI view to the canvas. It also spawns a clone of the person's avatar into
 * the preview area. Each frame the clone is moved so its head sits on the preview anchor and
 * turned so its flattened facing matches that anchor.
 */
using UnityEngine;
using Jalvofen;
using Port;
using Transform = UnityEngine.Transform;

namespace Wild
{
  public class AvatarCustomizationVC : MonoBehaviour
  {
    [System.NonSerialized] public PersonVC personVC;
    PersonVC personVCClone;
    Transform uIParent;
    Transform visualizationParent;
    Transform canvasParent;
    DynamicVC dynamicAvatarUIVC;

    public void UpdateData(ISerializer acData)
    {
      // Other serializer types are ignored. uIParent serves as the built flag, so Init runs only
      // while it is null.
      if (!(acData is AvatarCustomizationSerializer data)) { return;  }

      if (data.open)
      {
        if (uIParent == null)
        {
          Init();
        }
        dynamicAvatarUIVC.UpdateData(data.uiVC);
      }
      else
      {
        if (uIParent != null)
        {
          dynamicAvatarUIVC.Destroy();
          Destroy(uIParent.gameObject);
        }
      }
    }

    void Update()
    {
      if (personVCClone != null && visualizationParent != null)
      {
        // The whole clone is shifted by the head-to-anchor gap, so the head lands on the anchor
        // rather than the root.
        var translationOffset = visualizationParent.transform.position - personVCClone.head.transform.position;
        personVCClone.transform.position += translationOffset;

        // Head forward is projected onto the anchor's up plane so head tilt is ignored. The
        // resulting offset is multiplied onto the current rotation.
        var rotationOffset = Quaternion.FromToRotation(Vector3.ProjectOnPlane(personVCClone.head.transform.forward, visualizationParent.up), visualizationParent.forward);
        personVCClone.transform.rotation *= rotationOffset;
      }
    }

    void Init()
    {
      // Both offsets are local to the head-relative parent. The canvas is scaled to 0.0003 so UI
      // units become small world sizes, and the preview is turned 180 degrees about its up axis.
      Vector3 uiPosition = new Vector3(0.250f, -0.375f, 0.530f);
      Vector3 visPosition = new Vector3(0.100f, 0.350f, -0.100f);
      uIParent = personVC.GetRelativetoHeadTransform(transform, "Avatar UI Parent", uiPosition,Vector3.one, 10.0f);

      canvasParent = new GameObject("Canvas Parent").transform;
      canvasParent.parent = uIParent;
      canvasParent.localScale = new Vector3(0.0003f, 0.0003f, 0.0003f);
      canvasParent.localPosition = Vector3.zero;
      canvasParent.localRotation = Quaternion.identity;

      visualizationParent = new GameObject("Visualization Parent").transform;
      visualizationParent.parent = uIParent;
      visualizationParent.localScale = new Vector3(0.200f, 0.200f, 0.200f);
      visualizationParent.localPosition = visPosition;
      visualizationParent.localRotation = Quaternion.Euler(0.0f, 180.0f, 0.0f);

      // Dynamic view keyed by the person id plus a suffix. The canvas then takes the person's
      // layer recursively.
      dynamicAvatarUIVC = new DynamicVC(personVC.person.id + "_lui", personVC.person, personVC.person);
      dynamicAvatarUIVC.SetParent(canvasParent, false);
      JalvofenExtensions.SetLayerRecursively(canvasParent, personVC.layer);

      var globalAssets = Singleton<WildspaceController>.Instance.globalAssets;
      personVCClone = GameObject.Instantiate(globalAssets.PersonVCPrefab, visualizationParent).GetComponent<PersonVC>();
      personVCClone.Init(personVC.space, personVC.person.id);
    }
  }
}
