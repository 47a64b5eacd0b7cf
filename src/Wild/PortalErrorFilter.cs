/*
 * Forwards errors reported on the exit space's error channel to the owning portal view's OnError.
 * This class is not a MonoBehaviour, so the owner must call OnDestroy to remove the subscription.
 */
using System.Collections.Generic;
using UnityEngine;


namespace Wild
{
  public class PortalErrorFilter
  {
    private Port.Api port;
    private string exitSpaceId;
    private PortalVC ownerVC;
    private string channel = "";

    public PortalErrorFilter(PortalVC ownerVC, Port.Api port, string exitSpaceId)
    {
      this.ownerVC = ownerVC;
      this.exitSpaceId = exitSpaceId;
      this.port = port;

      this.channel = VCComponent.ErrorPath(exitSpaceId);
      this.port.msg.Add<VCError>(this.channel, OnSpaceError);
    }

    void OnSpaceError(VCError error)
    {
      this.ownerVC.OnError(error);
    }

    public void OnDestroy()
    {
      this.port.msg.Remove<VCError>(this.channel, OnSpaceError);
    }

  }
}
