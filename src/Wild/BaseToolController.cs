/*
 * Base classes for a tool's controller and view. Each one sets rootTool to itself before handing
 * the attach to its parent class. The controller sends network updates each frame once it is
 * attached. Its input, action, ray and cursor hooks do nothing here, so a subclass overrides only
 * the ones it needs.
 */
using Port;
using Port.Msg;
using UnityEngine;
using WildMath;

namespace Wild
{
  public abstract class BaseToolController : ToolController
  {
    public GrabToolController grab { get; protected set; }
    public DragToolController drag { get; protected set; }
    public bool squeezingGrip { get; protected set; }
    public bool squeezingTrigger { get; protected set; }
    public float squeezingTriggerAxis { get; protected set; }
    public virtual bool uiMode { get; set; }

    public override void Attach(DeviceController device, CursorController rootCursor)
    {
      rootTool = this;
      base.Attach(device, rootCursor);
    }

    /// <summary>
    /// Network state is sent only once the tool is attached; before that, Update does nothing.
    /// </summary>
    protected virtual void Update()
    {
      if (attached)
      {
        UpdateNetwork();
      }
    }
    
    public virtual void OnModelInputEvent(InputArgs args)
    {
    }

    public virtual void AddAction<T>(long inputKey, IButtonAction<T> action)
    {
    }

    public virtual void RemoveAction<T>(long inputKey, IButtonAction<T> action)
    {
    }

    public virtual void SetRayDist(float dist)
    {
    }

    public virtual void SetCursorInfo(Vector3 posRoom, Vector3 normalRoom, float scaleRoom = 1f)
    {
    }

    /// <summary>
    /// Clearing passes a zero position, a zero normal and a scale of 0 to SetCursorInfo, so
    /// overrides should treat a scale of 0 as no cursor.
    /// </summary>
    public void ClearCursorInfo()
    {
      SetCursorInfo(Vector3.zero, Vector3.zero, 0f);
    }

    public virtual void ShowRay()
    {
    }

    public virtual void HideRay()
    {
    }

    public virtual void ShowRayCursor()
    {
    }

    public virtual void HideRayCursor()
    {
    }
  }

  public abstract class BaseToolVC : ToolVC
  {
    public override void Attach(DeviceVC device)
    {
      rootTool = this;
      base.Attach(device);
    }
  }
}
