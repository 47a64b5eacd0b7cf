/*
 * Internal event-name string constants written out in full, each starting with "[" rather than the
 * "_" prefix used by the public Events names.
 */
namespace Port
{
    internal static class InternalEvents
    {
        internal const string ContentTops = "[cnttop";
        internal const string LogoutRequestedByClient = "[logutreqbyclient";
        internal const string TeamContentTops = "[teamcnttop";
        internal const string StreamingContent = "[cntchil";
        internal const string MqttContentCreated = "[cntcr";
        internal const string MqttContentUpdated = "[cntupd";
        internal const string MqttContentDeleted = "[cntdel";
        internal const string MqttContentUndeleted = "[cntudel";
        /// <summary>
        /// This value and MqttContentRefreshed also end with "]", unlike the rest, so any
        /// comparison must use the exact text including the bracket.
        /// </summary>
        internal const string MqttContentAttributesDeleted = "[cntattdel]";
        internal const string MqttContentRefreshed = "[cntrfrs]";
        internal const string MqttLockReported = "[lckr";
        internal const string MqttUnlockReported = "[ulckr";
        internal const string MqttUserUpdated = "[userupd";
        internal const string MqttMetadataUpdated = "[cntmdupd";
        internal const string MqttLicenseAdded = "[licadd";
        internal const string MqttLicenseRemoved = "[licrem";
    }
}
