/*
 * Keeps the serialised state of the audio input and output dropdowns in data and reacts to port
 * messages from the UI. DisplayDevices rebuilds both option lists from device names, plus a name
 * mapping for inputs. The "ws_dp_active_*" messages toggle a dropdown open and the
 * "ws_dp_option_*" messages select an index. Choosing an input also closes its dropdown and asks
 * the port to switch the microphone by device name, while choosing an output only records the
 * index.
 */
using System;
using System.Collections.Generic;
using Port;

namespace Wild
{
    public class PortfolioAudioController : ControllerComponent, IAudioManagerReciever
    {
        // To get dropdown values we must track a mapping of port index to name for the input driver
        AudioManagerController.NameMapping inputMapping;

        // dataComponent
        public AudioManagerSerializer _data = new AudioManagerSerializer();
        public AudioManagerSerializer data { get { return _data; } }


        public System.Action<int> OnInputSelected { private get; set; }
        public System.Action<int> OnOutputSelected { private get; set; }

        public override void Init(PlayerController pc)
        {
            base.Init(pc);
            port.msg.Add("ws_dp_active_Input", OnInputAction);
            port.msg.Add<int>("ws_dp_option_Input", FocusInput);
            port.msg.Add("ws_dp_active_Output", OnOutputAction);
            port.msg.Add<int>("ws_dp_option_Output", FocusOutput);
        }

        void OnInputAction()
        {
            data.inputs.active = !data.inputs.active;
        }

        void OnOutputAction()
        {
            data.outputs.active = !data.outputs.active;
        }

        public void DisplayDevices(List<AudioDeviceInfo> inputDevices, List<AudioDeviceInfo> outputDevices)
        {
            // Save the inputs and outputs
            data.inputs = new DropdownSwitchSerializer();
            // Both dropdowns are replaced with fresh objects, so any earlier index or active state
            // is lost; options are numbered from 0 in device order, e.g. inputs "Mic A", "Mic B"
            // get indexes 0 and 1.
            data.inputs.options = new List<DropdownOptionSerializer>();
            int i = 0;
            var values = new List<string>();

            foreach (var device in inputDevices)
            {
                var option = new DropdownOptionSerializer();
                option.index = i;
                option.value = device.deviceName;
                data.inputs.options.Add(option);
                values.Add(device.deviceName);
                ++i;
            }

            data.outputs = new DropdownSwitchSerializer();
            data.outputs.options = new List<DropdownOptionSerializer>();
            i = 0;
            foreach (var device in outputDevices)
            {
                var option = new DropdownOptionSerializer();
                option.index = i;
                option.value = device.deviceName;
                data.outputs.options.Add(option);
                ++i;
            }

            // Only input names are mapped, since only input selection is forwarded to the port.
            inputMapping = new AudioManagerController.NameMapping(values.ToArray());
        }

        public void FocusInput(int i)
        {
            data.inputs.index = i;
            data.inputs.active = false;

            // Before the first DisplayDevices there is no mapping, so the selection is stored but
            // no microphone request is sent.
            if (inputMapping == null)
            {
                return;
            }
            var option = inputMapping.Find(i); 
            if (!string.IsNullOrEmpty(option))
            {
                port.msg.Send("ws_reqsetmic", option);
            }
        }

        public void FocusOutput(int i)
        {
            data.outputs.index = i;
            data.outputs.active = false;
        }

        public void ShowInputLevels(float delta)
        {
            // just update
            data.audioLevel = delta;
        }

        public void ToggleView(bool show)
        {
            data.open = show;
        }
    }
}
