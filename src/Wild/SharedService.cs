/*
 * Reference-counts active clients, so the components are switched on while at least one client is
 * active and off when none are. Clients report changes through OnActiveStateChanged, and
 * components added later take the current state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Wild
{
  class SharedService
  {
    List<IClient> clients = new List<IClient>();
    List<IServiceComponent> components = new List<IServiceComponent>();
    int activeClients = 0;

    public bool Active { get { return activeClients > 0; } }

    void ActivateComponents(bool active)
    {
      for(int i = 0; i < components.Count; i++)
        components[i].Active = active;
    }

    /// <summary>
    /// Only the transitions from zero to one and from one to zero touch components: with two active
    /// clients, one deactivating leaves them on. Going below zero throws.
    /// </summary>
    void OnClientActive(bool active)
    {
      if(active)
      {
        if(activeClients++ == 0)
          ActivateComponents(true);
      }
      else
      {
        if(activeClients == 0)
          throw new Exception("Active client count is already 0");
        else if(--activeClients == 0)
            ActivateComponents(false);
      }
    }

    /// <summary>
    /// Adding the same client twice counts it and subscribes to it twice.
    /// </summary>
    public void AddClient(IClient client)
    {
      if(client.Active)
        OnClientActive(true);
      client.OnActiveStateChanged += OnClientActive;
      clients.Add(client);
    }

    private void RemoveClientInternal(IClient client)
    {
      client.OnActiveStateChanged -= OnClientActive;
      if(client.Active)
        OnClientActive(false);
    }

    public void RemoveClient(IClient client)
    {
      RemoveClientInternal(client);
      clients.Remove(client);
    }

    public void ClearClients()
    {
      for(int i = 0; i < clients.Count; i++)
        RemoveClientInternal(clients[i]);
      clients.Clear();
    }

    public void AddComponent(IServiceComponent component)
    {
      component.Active = Active;
      components.Add(component);
    }

    /// <summary>
    /// Only a component that was registered is switched off.
    /// </summary>
    public void RemoveComponent(IServiceComponent component)
    {
      if(components.Remove(component))
        component.Active = false;
    }
  }
}
