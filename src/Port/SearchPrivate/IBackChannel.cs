/*
 * Internal callback pair: one call per content item with its team id, plus a finish call.
 */
namespace Port.SearchPrivate
{
    internal interface IBackChannel
    {
        void ContentAdded(string teamid, Content c);        
        void Finished();
    }
}
