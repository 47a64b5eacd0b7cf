/*
 * Declares RemoteContentCreated, a callback that receives one ContentUpdate.
 */
using Newtonsoft.Json.Linq;

namespace Port
{
    public delegate void RemoteContentCreated(ContentUpdate upd);
}
