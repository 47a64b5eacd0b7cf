/*
 * Bridges the walkie voice layer to the Port messaging API. It forwards raw voice packets from the
 * port as OnVoiceThreaded and tracks crowd membership through "_crowdman" messages. It also
 * listens on each person's route for PersonUpdated changes to the "Vi" data key, raising
 * OnVoiceInfo and OnVoiceRemoved. The local device's own route is followed separately and swapped
 * whenever the login state changes the device id. Outgoing voice info is written to player data,
 * voice packets are sent through the port, and Dispose removes every subscription.
 */
using System;
using System.Collections.Generic;
using Port;
using static Port.Msg.Router;
using UnityEngine;

namespace Wild
{
    public class WalkieNetwork : IDisposable
    {
        public event Action<string, byte[]> OnVoiceThreaded;

        public event Action<string> OnVoiceAdded;
        public event Action<string> OnVoiceRemoved;
        public event Action<string, Voice.VoiceInfo> OnVoiceInfo;

        private Api _port;
        private readonly IPlayerOutput _playerOutput;

        // Pointers to monitored people want to intercept updates and other msgs
        private readonly Dictionary<string, string> playerRoutes = new Dictionary<string, string>();

        /// <summary>
        /// The local device id and its route, tracked so that the old route can be unsubscribed
        /// when either changes.
        /// </summary>
        private string deviceId;
        private string deviceRoute;

        public WalkieNetwork()
        {
            _port = Wildspace.port;
            _port.msg.Add<CrowdManaged>("_crowdman", Port_OnCrowdManaged);

            _port.OnVoiceThreaded += Port_OnVoiceThreaded;

            _playerOutput = new PlayerOutputPort();

            // Subscribes at once for the current device id, before any login event arrives.
            SetDeviceId(_port.deviceid);
            _port.OnLoginStateChanged += Port_OnLoginStateChanged;
        }

        public void Dispose()
        {
            // Stop need for unnecessary work
            _port.OnLoginStateChanged -= Port_OnLoginStateChanged;
            // Clearing the id reports the old device removed and drops its route subscription.
            SetDeviceId(null);
            _port.msg.Remove<CrowdManaged>("_crowdman", Port_OnCrowdManaged);
            _port.OnVoiceThreaded -= Port_OnVoiceThreaded;
            foreach (KeyValuePair<string, string> kv in playerRoutes)
            {
                _port.msg.Remove<PersonUpdated>(kv.Value, Port_OnPersonUpdate);
            }
            playerRoutes.Clear();
        }

        private void Port_OnLoginStateChanged(LoginState state)
        {
            // Only Online and Transferred keep a device subscription; any other state clears it.
            if (state.state == LoginState.State.Online || state.state == LoginState.State.Transferred)
            {
                SetDeviceId(_port.deviceid);
            }
            else
            {
                SetDeviceId(null);
            }
        }

        private void SetDeviceId(string deviceId)
        {
            // Acts only on a change. A previous non-empty id is reported removed before switching,
            // and a null id clears the route.
            if (deviceId != this.deviceId)
            {
                if(!string.IsNullOrEmpty(this.deviceId))
                {
                    OnVoiceRemoved?.Invoke(this.deviceId);
                }

                this.deviceId = deviceId;
                SetDeviceRoute((deviceId != null) ? _port.GetDeviceRoute(deviceId) : null);
            }
        }

        private void SetDeviceRoute(string deviceRoute)
        {
            // Unsubscribes the old route before subscribing the new one, so at most one device
            // route handler is held.
            if (deviceRoute != this.deviceRoute)
            {
                if (!string.IsNullOrEmpty(this.deviceRoute))
                {
                    _port.msg.Remove<PersonUpdated>(this.deviceRoute, Port_OnPersonUpdate);
                }

                this.deviceRoute = deviceRoute;

                if (!string.IsNullOrEmpty(deviceRoute))
                {
                    _port.msg.Add<PersonUpdated>(deviceRoute, Port_OnPersonUpdate);
                }
            }
        }

        private void Port_OnCrowdManaged(CrowdManaged crowd)
        {
            switch (crowd.Mode)
            {
                case CrowdManaged.Modes.Added:
                    // A repeated Added message does not subscribe twice, but it still re-raises
                    // the info and added events.
                    if (!playerRoutes.ContainsKey(crowd.Person.Id))
                    {
                        playerRoutes.Add(crowd.Person.Id, crowd.Route);
                        _port.msg.Add<PersonUpdated>(crowd.Route, Port_OnPersonUpdate);
                    }
                    // The person may not have published "Vi" yet; then only OnVoiceAdded fires,
                    // and the info arrives later through PersonUpdated.
                    Voice.VoiceInfo voiceInfo = (Voice.VoiceInfo)crowd.Person.GetData("Vi");
                    if (voiceInfo != null)
                    {
                        OnVoiceInfo?.Invoke(crowd.Person.Id, voiceInfo);
                    }
                    OnVoiceAdded?.Invoke(crowd.Person.Id);
                    break;
                case CrowdManaged.Modes.Removed:
                    // Unsubscribes first, then reports removal.
                    RemoveRoute(crowd.Person.Id);
                    OnVoiceRemoved?.Invoke(crowd.Person.Id);
                    break;
            }
        }

        private void RemoveRoute(string personId)
        {
            if(playerRoutes.ContainsKey(personId))
            {
                _port.msg.Remove<PersonUpdated>(playerRoutes[personId], Port_OnPersonUpdate);
                playerRoutes.Remove(personId);
            }
        }
        private void Port_OnPersonUpdate(PersonUpdated update)
        {
            foreach (var kv in update.Changes)
            {
                if (kv.Key == "Vi")
                {
                    Voice.VoiceInfo newVInfo = (Voice.VoiceInfo)kv.Value;
                    // A sampling rate above zero is treated as valid info; after raising it, the
                    // person's route subscription is dropped.
                    if (newVInfo.samplingRate > 0)
                    {
                        OnVoiceInfo?.Invoke(update.Changes.Id, newVInfo);
                        RemoveRoute(update.Full.Id);
                    }
                    else if (WalkieSettings.Instance.DebugInfo)
                    {
                        Debug.Log("Received invalid VoiceInfo");
                    }
                }
            }
        }
        private void Port_OnVoiceThreaded(Port.Voice voice)
        {
            OnVoiceThreaded?.Invoke(voice.Id, voice.Data);
        }

        public void SendVoiceInfo(Voice.VoiceInfo vi)
        {
            // Written under "Vi", the same key this class reads from other people's data.
            _playerOutput.UpdateData("Vi", vi);
        }

        public void SendVoice(string id, byte[] data) =>
            _port.SendVoice(new Port.Voice(id, data));
    }
}
