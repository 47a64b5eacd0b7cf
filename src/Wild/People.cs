/*
 * Declares people-list contracts. They include a list view that finds one person by device id or
 * exposes the whole list, and per-person views with a name and an icon. A controller offers
 * Gather, GatherAll and GoTo calls by device id. The file also holds notification enums and
 * PeopleMover string constants.
 */
using System;


namespace Wild
{
    internal interface IPeopleListView : IView
    {
        bool TryGetPerson( string deviceId, out IPersonView person );
        IListView<IPersonView> peopleList { get; }
    }


    internal interface IPersonView : IView
    {
        string DeviceId { get; }
        string FullName { get; }
        ITextureView UserIcon { get; }
    }


    internal interface IPersonController : IController
    {
        void Gather( string deviceId );
        void GatherAll();
        void GoTo( string deviceId );
    }


    internal enum NotificationLevel
    {
        Critical = 0,
    }


    /// <summary>
    /// Flags enum whose only member, HMD, is bit 1; no zero member is declared.
    /// </summary>
    [Flags]
    internal enum NotificationTargets
    {
        HMD = 1,
    }


    internal enum PersonNotificationType
    {
        Generic = 0,
        PersonEnter = 1,
        PersonExit = 2,
    }


    public static class PeopleMover
    {
        /// <summary>
        /// Each command below starts with the same text as KEY, but they do not reference KEY, so
        /// changing KEY alone leaves them unchanged.
        /// </summary>
        public const string KEY = "Pmo_";

        public static class Commands
        {
            public const string MOVE = "Pmo_move";
            public const string MOVE_PREVIEW = "Pmo_moveP";
            public const string GATHER = "Pmo_gather";
        }
    }
}
