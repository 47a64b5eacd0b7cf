/*
 * Toggles a camera's settings menu through content updates, optionally recording an undo step.
 * When opening, it broadcasts "ws_camOpen" so that any other listening instance whose camera menu
 * is open closes its own menu.
 */
using Port;

namespace Wild
{
  public class CameraOpenSettingsSwitchable : CameraSwitchable
  {
    public override void Init(string spaceId, Content content, SwitchVC.SwitchType type, string switchId)
    {
      base.Init(spaceId, content, type, switchId);
      port.msg.Add<string>("ws_camOpen", OnCameraOpen);
    }
    
    protected override void OnDestroy()
    {
      port.msg.Remove<string>("ws_camOpen", OnCameraOpen);
      base.OnDestroy();
    }

    public void OnCameraOpen(string contentId)
    {
      var cam = content as Camera;
      // Ignores its own broadcast, so opening this menu never closes it again.
      if (cam.menuOpen && contentId != content.id)
      {
        SetOpen(false, true);
      }
    }

    protected override void CallToAction()
    {
      SetOpen(!camContent.menuOpen);
    }

    public void SetOpen(bool isOpen, bool addUndoStep = true)
    {
      // reverse holds the state before the change (!isOpen) and oldState holds the requested one.
      // The undo action receives both, but only oldState is applied.
      CameraUpdate reverse = new CameraUpdate(content.id);
      reverse.menuOpen = !isOpen;

      CameraUpdate oldState = new CameraUpdate(content.id);
      oldState.menuOpen = isOpen;

      if (addUndoStep)
      {
        var undoAction = new ContentChangeAction(reverse, oldState, Wildspace.Actions.SETTING);
        Wildspace.Events.SendUndoRedoAction(port.msg, undoAction);
      }
      
      port.UpdateAtomicContent(oldState, null);

      if (isOpen)
      {
        port.msg.Send<string>("ws_camOpen", content.id);
      }
    }
  }
}
