/*
 * Renders a person's central menu from CentralMenuSerializer updates. Two dynamic views host the
 * menu contents and the selected panel under the _cmc and _cmp ids. An animator flag hides the
 * menu, and a target transform switches between open and closed poses. The content transform is
 * moved under this component's original parent and chased toward the target each frame: along a
 * curve when open, by exponential smoothing when closed. While closed, the component itself also
 * follows the sent head position and yaw.
 */
using Port;
using UnityEngine;
using Transform = UnityEngine.Transform;

namespace Wild
{
  public class CentralMenuVC : VCComponent
  {
    DynamicVC dynamicMenuContents;
    DynamicVC dynamicPanelContents;

    [SerializeField, Header("References")] Transform centralMenuContentTarget;
    [SerializeField] Transform centralMenuContent;
    [SerializeField] Transform centralMenuSpawnPoint;

    [SerializeField, Header("Open Properties")] Vector3 openPosition;
    [SerializeField] Vector3 openRotation;
    [SerializeField] public AnimationCurve openMoveCurve;
    [SerializeField] float openedMoveSpeed;

    [SerializeField, Header("Close Properties")] Vector3 closePosition;
    [SerializeField] Vector3 closeRotation;
    [SerializeField] float closedMoveSpeed;

    [SerializeField, Header("Misc Properties")] float rotationSpeed;

    Transform rootParent;
    bool openStatus;
    float openTimePosition;
    Vector3 openLastCentralMenuPosition;

    CentralMenuUIBinding centralMenuUIBinding;

    public override void Init(PersonVC person)
    {
      base.Init(person);

      dynamicMenuContents = new DynamicVC(person.id + "_cmc", person, person);
      dynamicMenuContents.SetParent(centralMenuContent, false);

      dynamicPanelContents = new DynamicVC(person.id + "_cmp", person, person);
      dynamicPanelContents.SetParent(centralMenuSpawnPoint, false);

      centralMenuContentTarget.localPosition = openPosition;
      centralMenuContentTarget.localRotation = Quaternion.Euler(openRotation);
      centralMenuContent.localPosition = openPosition;
      centralMenuContent.localRotation = Quaternion.Euler(openRotation);
      // The content gets the open local pose, is moved under the root parent keeping those local
      // values, then snaps to the target's world pose so it starts where the target is.
      centralMenuContent.SetParent(rootParent, false);
      centralMenuContent.position = centralMenuContentTarget.position;
      centralMenuContent.rotation = centralMenuContentTarget.rotation;
    }

    public override void UpdateData(ISerializer newData)
    {
      base.UpdateData(newData);
      
      if (!(newData is CentralMenuSerializer data))
      {
        return;
      }

      // openStatus chooses which motion Update applies.
      openStatus = data.open;

      if (centralMenuUIBinding == null)
      {
        // Looked up on each update until found. While it is null, the animator and spawn point are
        // left unchanged.
        centralMenuUIBinding = centralMenuContent.GetComponentInChildren<CentralMenuUIBinding>();
      }

      if (centralMenuUIBinding != null)
      {
        var animationHiddenVariable = IsMenuVisibility(data) == false;
        centralMenuUIBinding.centralMenuAnimator.SetBool("Hidden", animationHiddenVariable);
        centralMenuUIBinding.SyncCentralMenu(data, animationHiddenVariable);
        centralMenuSpawnPoint.gameObject.SetActive(!animationHiddenVariable);
      }

      if (data.open)
      {
        centralMenuContentTarget.localPosition = openPosition;
        centralMenuContentTarget.localRotation = Quaternion.Euler(openRotation);
      }
      else
      {
        // Only while closed does this component follow the sent position and yaw, with pitch and
        // roll dropped, so an open menu stays where it was.
        transform.localPosition = data.pos;
        transform.localRotation = Quaternion.Euler(0.0f, data.rot.eulerAngles.y, 0.0f);
        centralMenuContentTarget.localPosition = closePosition;
        centralMenuContentTarget.localRotation = Quaternion.Euler(closeRotation);
      }

      dynamicMenuContents.UpdateData(data.menuContents);
      dynamicPanelContents.UpdateData(data.selectionContents);
    }

    /// <summary>
    /// Hidden when vis is off, when closed for anyone but the local person, or for other people's
    /// menus when the room's viewpoint-participant flag is set.
    /// </summary>
    bool IsMenuVisibility(CentralMenuSerializer data)
    {
      var result = true;

      if (!data.vis)
      {
        result = false;
      }
      else if (!data.open && !this.person.isSelf)
      {
        result = false;
      }
      else if (this.person.roomVC.IsViewpointParticipant && this.person.isSelf == false)
      {
        result = false;
      }
      return result;
    }

    void Awake()
    {
      // Captured before Init moves the content under this parent.
      rootParent = transform.parent;
    }

    void OnDestroy()
    {
      // The content was moved under rootParent in Init, so it is put back under the target before
      // the dynamic views are destroyed.
      centralMenuContent.SetParent(centralMenuContentTarget, false);
      dynamicMenuContents.Destroy();
      dynamicPanelContents.Destroy();
    }

    void Update()
    {
      if (openStatus)
      {
        // While open, time grows at openedMoveSpeed and the curve maps it to the lerp fraction
        // from the last closed position. For example, speed 2 with 0.25 s elapsed evaluates the
        // curve at 0.5. The timer resets once positions match exactly.
        if (centralMenuContentTarget.position != centralMenuContent.position)
        {
          openTimePosition = openTimePosition + Time.deltaTime * openedMoveSpeed;
          centralMenuContent.position = Vector3.Lerp(openLastCentralMenuPosition, centralMenuContentTarget.position, openMoveCurve.Evaluate(openTimePosition));
        }
        else
        {
          openTimePosition = 0.0f;
        }
      }
      else
      {
        // While closed, each frame covers the fraction deltaTime times closedMoveSpeed of the
        // remaining gap, and the position is recorded as the start point for the next opening.
        centralMenuContent.position = Vector3.Lerp(centralMenuContent.position, centralMenuContentTarget.position, Time.deltaTime * closedMoveSpeed);
        openLastCentralMenuPosition = centralMenuContent.position;
      }

      // Rotation is smoothed toward the target in both states.
      centralMenuContent.rotation = Quaternion.Lerp(centralMenuContent.rotation, centralMenuContentTarget.rotation, Time.deltaTime * rotationSpeed);
    }
  }
}
