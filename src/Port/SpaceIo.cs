/*
 * Reads the reply to entering a space. The "space" object becomes a SpaceUpdate, "parents" goes
 * through ContentIo.ReadArray and "session" through TypedDocumentIo.Read. Each key is optional,
 * and a missing one leaves its field unset.
 */
using Port.Rest;
using SimpleJSON;

namespace Port
{
    internal static class SpaceIo
    {
        public static EnterSpaceResponse ReadEnterSpace(JSONNode n)
        {
            if (n == null)
                return null;

            JSONNode value;
            EnterSpaceResponse response = new EnterSpaceResponse();

            if ((value = n["space"]) != null)
            {
                SpaceUpdate update = new SpaceUpdate();
                update.DeserializeFromJson(value);
                response.update = update;
            }

            if ((value = n["parents"]) != null)
                response.parentUpdates = ContentIo.ReadArray(value);

            if ((value = n["session"]) != null)
                response.session = TypedDocumentIo.Read(value);

            return response;
        }
    }
}
