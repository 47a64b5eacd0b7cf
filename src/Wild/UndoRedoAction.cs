/*
 * Base class for undoable steps. Each records keys made from a content id and an action name, so
 * "c1" and CREATION give "c1CREATION"; the manager uses these to find steps that touch that
 * content.
 */
using System.Collections.Generic;
using UnityEngine;
using Port;

namespace Wild
{
  public abstract class UndoRedoAction
  {
    protected Port.Api port { get { return PortSdk.Instance.port; } }

    public UndoRedoManager manager;
    public float timeStamp;

    public List<string> actionType = new List<string>();
    public void AddActionType(string contentId, Wildspace.Actions actionType)
    {
      this.actionType.Add(contentId + actionType);
    }

    public abstract string friendlyName { get; }
    public abstract void Undo();
    public abstract void Redo();
  }
}
