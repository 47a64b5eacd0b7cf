/*
 * Holds the local player's measure mode and units, loads them from cloud user settings, and sends
 * both over the network under "Ts". Init gets the player output, asks for the stored settings,
 * then subscribes to changes and sends the current values at once. Both handlers write into one
 * shared serializer, so every update carries the current mode and units together.
 */
using UnityEngine;

namespace Wild
{
    class MeasureController : IMeasureController
    {
        readonly MeasureSerializer data = new MeasureSerializer();

        readonly string ms_measuretype = "ms_measuretype";
        readonly string ms_units = "ms_units";

        SimpleValueVC<Wildspace.MeasureMode> _measureType = new SimpleValueVC<Wildspace.MeasureMode>();
        SimpleValueVC<Wildspace.MeasureUnits> _units = new SimpleValueVC<Wildspace.MeasureUnits>();

        IPlayerOutput playerOutput;

        /// <summary>
        /// The explicit interface hands out the writable controller; the public property exposes
        /// the same object as a read-only view.
        /// </summary>
        IValueController<Wildspace.MeasureMode> IMeasureController.measureType
        {
            get { return _measureType; }
        }

        public IValueView<Wildspace.MeasureMode> measureType
        {
            get { return _measureType; }
        }

        IValueController<Wildspace.MeasureUnits> IMeasureController.units
        {
            get { return _units; }
        }

        public IValueView<Wildspace.MeasureUnits> units
        {
            get { return _units; }
        }

        public void Init(PlayerController pc)
        {
            playerOutput = pc.GetOutput();

            CloudMeasureSettings();

            measureType.OnChanged += MeasureTypeOnChanged;
            // Sends the current value straight away; together with the units call below, Init
            // sends two updates.
            MeasureTypeOnChanged(measureType.Value);

            units.OnChanged += UnitsOnChanged;
            UnitsOnChanged(units.Value);
        }

        void CloudMeasureSettings()
        {
            string[] keys = new string[] { ms_measuretype, ms_units };
            // Both keys are requested in one read; the callback hands each value to
            // CloudKeyManagement for its own field.
            Wildspace.port.ReadUserSettings(keys, (Port.UserSettingsResponse response) =>
            {
                CloudKeyManagement.SetupCloudKeyInt<Wildspace.MeasureMode>(response, _measureType, measureType, ms_measuretype);
                CloudKeyManagement.SetupCloudKeyInt<Wildspace.MeasureUnits>(response, _units, units, ms_units);

            });
        }

        void MeasureTypeOnChanged(Wildspace.MeasureMode dataValue)
        {
            // The enum travels as its integer value.
            data.measureType = (int) dataValue;
            UpdateNetwork();
        }

        void UnitsOnChanged(Wildspace.MeasureUnits dataValue)
        {
            data.units = (int) dataValue;
            UpdateNetwork();
        }

        void UpdateNetwork()
        {
            // Needs playerOutput, so a value change before Init would fail here.
            playerOutput.UpdateData("Ts", data);
        }
    }
}
