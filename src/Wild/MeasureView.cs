/*
 * Mirrors another player's measure settings: OnMeasureView unpacks a MeasureSerializer into
 * observable mode and units values that are exposed read-only.
 */
using UnityEngine;

namespace Wild
{
    class MeasureView : IMeasureView
    {
        readonly SimpleValueVC<Wildspace.MeasureMode> _measureType;
        readonly SimpleValueVC<Wildspace.MeasureUnits> _units;

        public IValueView<Wildspace.MeasureMode> measureType
        {
            get { return _measureType; }
        }

        public IValueView<Wildspace.MeasureUnits> units
        {
            get { return _units; }
        }

        public MeasureView()
        {
            _measureType = new SimpleValueVC<Wildspace.MeasureMode>();
            _units = new SimpleValueVC<Wildspace.MeasureUnits>();
        }

        public void OnMeasureView(Port.ISerializer data)
        {
            MeasureSerializer nd;
            // Any other serializer type is ignored.
            if ((nd = data as MeasureSerializer) != null)
            {
                // The integers are cast back to enums unchecked; a number with no matching member
                // is kept as it is.
                _measureType.Value = (Wildspace.MeasureMode) nd.measureType;
                _units.Value = (Wildspace.MeasureUnits) nd.units;
            }
        }
    }
}
