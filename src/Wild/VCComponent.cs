/*
 * Base component for view objects that belong to a space and optionally to a person. It resolves
 * its space through the person once one is set, keeps its GameObject tree on the inherited layer,
 * and sends errors to both port and the Unity log.
 */
using System;
using UnityEngine;
using Transform = UnityEngine.Transform;
using Port;

namespace Wild
{
  public class VCComponent : WildspaceComponent
  {
    protected SpaceVC _space;

    public const int DEFAULT_LAYER = 0;

    /// <summary>
    /// Builds the error key: "load" gives "ws_vcer_load".
    /// </summary>
    public static string ErrorPath(string key)
    {
      return "ws_vcer_" + key;
    }

#pragma warning disable 0108
    public virtual PersonVC person { get; protected set; }
#pragma warning restore 0108

    /// <summary>
    /// Once a person is set, the person's space takes precedence over the stored _space.
    /// </summary>
    public virtual SpaceVC space { get { return person == null ? _space : person.space; } }
    public virtual WorkspaceVC workspace { get { return person == null ? (WorkspaceVC)space : (WorkspaceVC)person.space; } }

    public int layer { get { return gameObject.layer; } }
    public bool isMine { get { return person == space.playerVC; } }
    protected virtual int inheritedLayer { get { return space.layer; } }

    public virtual void UpdateData(ISerializer newData) { }

    /// <summary>
    /// Init(PersonVC) calls this before it sets person, so unless a person was already set, the
    /// default inheritedLayer reads the _space stored here.
    /// </summary>
    public virtual void Init(SpaceVC space)
    {
      _space = space;
      if(gameObject.layer != this.inheritedLayer) SetLayerRecursive(this.inheritedLayer);
    }
    public virtual void Init(PersonVC person)
    {
      Init(person.space);
      this.person = person;
    }

    public void SetLayerRecursive(int layerId)
    {
      SetLayerRecursive(gameObject, layerId);
    }

    /// <summary>
    /// GetComponentsInChildren includes inactive objects and the root itself; because the root is
    /// assigned first, it changes even when it was on IGNORE_RAYCAST.
    /// </summary>
    protected void SetLayerRecursive(GameObject go, int layerId)
    {
      go.gameObject.layer = layerId;

      var children = go.GetComponentsInChildren<Transform>(true);
      if(children != null && children.Length > 0)
      {
        foreach(var ch in children)
        {
          // Some descendants have ignore raycast and keep that layer.

          if(ch.gameObject.layer != (int)LayerManager.IGNORE_RAYCAST)
          {
            ch.gameObject.layer = layerId;
          }
        }
      }
    }

    /// <summary>
    /// When an exception is present, it is reported and logged in place of the message.
    /// </summary>
    public virtual void OnError(VCError error)
    {
      if(error.exception != null)
      {
        port.Report(new Report(error.exception, Report.Level.Error));
        Debug.LogException(error.exception, this);
      }
      else
      {
        port.Report(new Report(error.errorMessage, Report.Level.Error));
        Debug.LogError(error.errorMessage, this);
      }
    }
  }

  public class VCError
  {
    public readonly Exception exception;
    public readonly string errorMessage = "Unknown Error";

    public VCError(string errorMessage) { this.errorMessage = errorMessage; }
    public VCError(Exception exception) { this.exception = exception; }
  }
}
