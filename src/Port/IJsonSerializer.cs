/*
 * Round-trips an object's state to and from a SimpleJSON JSONNode.
 */
namespace Port
{
	public interface IJsonSerializer
	{
		SimpleJSON.JSONNode SerializeToJson();
		void DeserializeFromJson(SimpleJSON.JSONNode n);
	}
}
