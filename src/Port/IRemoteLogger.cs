namespace Port
{
    /// <summary>
    /// A remote logger is one that sends logs to a remote destination ...
    /// such as the cloud. As such, we sometimes ned to be able to enable and
    /// disable these services because we may now want logs to be transmitted
    /// over the network. For instance, if the computer is likely to be suspended
    /// or disconnected for an extended period, we don't want to run the logger. We
    /// leave the logger running only if we expect to be connected.   
    /// </summary>
    public interface IRemoteLogger : ILogger
    {
        /// <summary>
        /// Client system can call to notify its ready
        /// to transmit logs. May not actually be notified
        /// for a little bit while while this entity gets
        /// up and running.
        /// </summary>
        void OnEnabled();

        /// <summary>
        /// Client system can call to notify it NO LONGER
        /// wants to transmit logs. May not actually get notified
        /// for a bit.
        /// </summary>
        void OnDisabled();
    }
}
