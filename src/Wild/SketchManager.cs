/*
 * Holds the sketch color index and sketch mode for the local player and for other players. The
 * controller writes both values as ints into one reused serializer. It sends that serializer to
 * the player output once at Init and again on every change. The view copies a received serializer
 * back into its own values and casts the mode to the enum.
 */
using Port;
using UnityEngine;
using Wild;

namespace Wild {

    // Controller

    class SketchController : ISketchController, ISketchView {
        /// <summary>
        /// Each value object is reachable four ways: through the view interface, through the
        /// controller interface, and through public view and controller accessors for callers that
        /// hold the concrete class.
        /// </summary>
        IUIntView ISketchView.colorIndex => _colorIndex;
        public IUIntView colorIndexView => _colorIndex;
        public IUIntController colorIndexController => _colorIndex;
        IUIntController ISketchController.colorIndex => _colorIndex;

        IValueView<Wildspace.SketchMode> ISketchView.mode => _mode;
        public IValueView<Wildspace.SketchMode> modeView => _mode;
        public IValueController<Wildspace.SketchMode> modeController => _mode;
        IValueController<Wildspace.SketchMode> ISketchController.mode => _mode;

        readonly SketchSerializer data = new SketchSerializer();
        UIntVC _colorIndex = new UIntVC();
        SimpleValueVC<Wildspace.SketchMode> _mode = new SimpleValueVC<Wildspace.SketchMode>();

        IPlayerOutput playerOutput;

        /// <summary>
        /// playerOutput must be set before the handlers are called, because each one sends. Unlike
        /// grab settings, these values are never loaded from user settings.
        /// </summary>
        public void Init(PlayerController pc) {
            playerOutput = pc.GetOutput();

            _colorIndex.OnChanged += ColorIndexOnChanged;
            ColorIndexOnChanged(_colorIndex.Value);

            _mode.OnChanged += ModeOnChanged;
            ModeOnChanged(_mode.Value);
        }

        void ColorIndexOnChanged(uint dataValue) {
            data.colorindex = (int)dataValue;
            UpdateNetwork();
        }

        /// <summary>
        /// The mode is sent as its int value, and SketchView casts it back. Both ends therefore
        /// rely on the same enum numbering.
        /// </summary>
        void ModeOnChanged(Wildspace.SketchMode dataValue) {
            data.mode = (int)dataValue;
            UpdateNetwork();
        }

        void UpdateNetwork() {
            playerOutput.UpdateData("Ts", data);
        }
    }

    // View
    
    class SketchView : ISketchView {
        public IUIntView colorIndex => _colorIndex;
        public IValueView<Wildspace.SketchMode> mode => _mode;

        readonly UIntVC _colorIndex;
        readonly SimpleValueVC<Wildspace.SketchMode> _mode;

        public SketchView() {
            _colorIndex = new UIntVC();
            _mode = new SimpleValueVC<Wildspace.SketchMode>();
        }

        public void OnSketchView(ISerializer data) {
            var sketchSerializer = data as SketchSerializer;
            if (sketchSerializer != null) {
                _colorIndex.Value = (uint) sketchSerializer.colorindex;
                _mode.Value = (Wildspace.SketchMode) sketchSerializer.mode;
            }
        }
    }
}
