/*
 * Reports app usage to Mixpanel by subscribing to login-state changes and to named messages on the
 * Port API. Start has to come before Stop, because Stop unsubscribes through the port that Start
 * stored and then clears it. Every handler wraps its Mixpanel calls in a try/catch that only logs,
 * so a tracking failure never reaches whoever sent the message.
 */
using System;
using mixpanel;
using UnityEngine;

namespace Wild.Metrics
{
    public class MixpanelTracker
    {
        private Port.Api port;

        /// <summary>
        /// Gives "None" when no XR headset is present, otherwise the model string from the XR
        /// layer. It is attached to every later event.
        /// </summary>
        private string XRDeviceName
        {
            get
            {
                if (!UnityEngine.XR.XRDevice.isPresent)
                    return "None";

                return UnityEngine.XR.XRDevice.model;
            }
        }

        public void Start(Port.Api api)
        {
            Debug.Log("START MIXPANEL");

            port = api;
            port.OnLoginStateChanged += OnLoginState;
            port.msg.Add<Port.Content>("_enterspace", OnEnterSpace);
            port.msg.Add<Port.Content>("_leavespace", OnLeaveSpace);
            port.msg.Add<Port.Team>("_teamselected", OnTeamSelected);
            port.msg.Add<Tool.Type>("ws_ToolSelected", OnPlayerToolSelected);
            port.msg.Add<ExportRequestParams>("ws_SpReqE", OnSpaceRequestExport);
        }

        public void Stop()
        {

            // Removes the same handlers that Start added, with the same message names and payload
            // types. The two lists must be kept in step, or a handler stays subscribed.
            port.OnLoginStateChanged -= OnLoginState;
            port.msg.Remove<Port.Content>("_enterspace", OnEnterSpace);
            port.msg.Remove<Port.Content>("_leavespace", OnLeaveSpace);
            port.msg.Remove<Port.Team>("_teamselected", OnTeamSelected);
            port.msg.Remove<Tool.Type>("ws_ToolSelected", OnPlayerToolSelected);
            port.msg.Remove<ExportRequestParams>("ws_SpReqE", OnSpaceRequestExport);

            port = null;
        }

        // Login/Logout reporting
        private void OnLoginState(Port.LoginState state)
        {
            try
            {
                if (state.state == Port.LoginState.State.LoginSuccess)
                {
                    Debug.Log("Setup mixpanel: " + state.Connection.mixpanel);

                    // The token is replaced only when the connection supplies one, so an empty
                    // value keeps whatever token was set before.
                    if (!string.IsNullOrEmpty(state.Connection.mixpanel))
                    {
                        Mixpanel.SetToken(state.Connection.mixpanel);
                    }

                    // Pending timed events are dropped, then later events are attributed to this
                    // user id.
                    Mixpanel.ClearTimedEvents();
                    Mixpanel.Identify(state.Connection.userid);

                    Mixpanel.People.Email = state.Connection.user.username;

                    // The profile name is set only when both first and last names are non-empty;
                    // otherwise the earlier values are left as they were.
                    if (!string.IsNullOrEmpty(state.Connection.user.name.First) && !string.IsNullOrEmpty(state.Connection.user.name.Last))
                    {
                        Mixpanel.People.FirstName = state.Connection.user.name.First;
                        Mixpanel.People.LastName = state.Connection.user.name.Last;
                    }

                    // Registered super properties ride along on every later event, including the
                    // Log In event tracked just after them.
                    Mixpanel.Register("AppVersion", Application.version);
                    Mixpanel.Register("XRDevice", XRDeviceName);
                    Mixpanel.Register("XRMode", "Workshop");

                    Mixpanel.Track("Log In");
                }

                if (state.state == Port.LoginState.State.LoggedOut)
                {
                    // Log Out is tracked before Reset, so it goes out while this user's identity
                    // and properties are still set.
                    Mixpanel.Track("Log Out");
                    Mixpanel.Reset();
                }
            }
            catch (Exception e)
            {
                Debug.Log("MixpanelTracker.OnLoginState: " + e.Message);
            }
        }

        // Enter/Leave Space
        private void OnEnterSpace(Port.Content content)
        {
            try
            {
                Mixpanel.Track("Enter Space");
            }
            catch (Exception e)
            {
                Debug.Log("MixpanelTracker.OnEnterSpace: " + e.Message);
            }
        }

        private void OnLeaveSpace(Port.Content content)
        {
            try
            { 
                Mixpanel.Track("Leave Space");
            }
            catch (Exception e)
            {
                Debug.Log("MixpanelTracker.OnLeaveSpace: " + e.Message);
            }
        }

        // Team
        private void OnTeamSelected(Port.Team team)
        {
            try
            {
                // The team name becomes a super property carried by all later events. The status
                // mode is sent only with this one event.
                Mixpanel.Register("Team", team.name);

                Value teamProperty = new Value();
                teamProperty["TeamStatus"] = team.status.mode.ToString();

                Mixpanel.Track("Change Team", teamProperty);
            }
            catch (Exception e)
            {
                Debug.Log("MixpanelTracker.OnTeamSelected: " + e.Message);
            }
        }

        // Player
        private void OnPlayerScale(float scale, float localScale)
        {

        }

        private void OnTeleport(bool inWorkshop, float size)
        { 

        }

        private void OnPlayerToolSelected(Tool.Type tool)
        {
            try
            {
                Value toolProperty = new Value();
                toolProperty["Tool"] = tool.ToString();
                Mixpanel.Track("Tool Select", toolProperty);
            }
            catch (Exception e)
            {
                Debug.Log("MixpanelTracker.OnPlayerToolSelected: " + e.Message);
            }
        }

        // Export
        private void OnSpaceRequestExport(ExportRequestParams erp)
        {
            try
            {
                // Only the Space and Comments modes are tracked; any other mode sends nothing.
                switch (erp.mode)
                {
                    case ExportRequestMode.Space:
                        Mixpanel.Track("Export Space");
                        break;

                    case ExportRequestMode.Comments:
                        Mixpanel.Track("Export Comments");
                        break;
                }
            }
            catch (Exception e)
            {
                Debug.Log("MixpanelTracker.OnSpaceRequestExport: " + e.Message);
            }
        }
    }
}
