/*
 * Holds the local paint colour selection and publishes it. Every change to the index, plus one
 * call made from Init, copies the value into a PaintSerializer and sends it under the "Ts" key
 * through the player's output.
 */
using UnityEngine;
using UnityEngine.UI;
using Port;

namespace Wild
{
    class PaintController : IPaintController, IPaintView
    {
        private readonly PaintSerializer data = new PaintSerializer();

        IUIntController IPaintController.colorIndex { get { return _colorIndex; } }
        
        public IUIntView colorIndex { get { return _colorIndex; } }

        UIntVC _colorIndex = new UIntVC();

        IPlayerOutput playerOutput;

        /// <summary>
        /// Must run before any selection change, because ColorIndexOnChanged sends through
        /// playerOutput, which is only set here.
        /// </summary>
        public void Init(PlayerController pc) {
            playerOutput = pc.GetOutput();
            colorIndex.OnChanged += ColorIndexOnChanged;
            ColorIndexOnChanged(colorIndex.Value);
        }

        /// <summary>
        /// All 32 bits set. When cast to int in ColorIndexOnChanged, this is stored as -1 in the
        /// serialized data.
        /// </summary>
        const uint kClearIndex = 0xffffffffu;

        // API Methods to clear or set selection in the panel
        public void ClearSelection()
        {
            _colorIndex.Value = kClearIndex;
        }
        public void SetSelection(uint value)
        {
            _colorIndex.Value = value;
        }

        // Update Data and view
        private void ColorIndexOnChanged(uint dataValue)
        {
            data.colorindex = (int)(dataValue);
            UpdateNetwork();
        }
        
        // Network Methods
        private void UpdateNetwork()
        {
            playerOutput.UpdateData("Ts", data);
        }
    }
}
