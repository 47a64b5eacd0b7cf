/*
 * Holds an identifier and a raw byte payload, both set only by the constructor.
 */
namespace Port
{
public class Voice
{
    public string Id { get; private set; }
    public byte[] Data { get; private set; }
    public Voice(string id, byte[] data)
    {
        this.Id = id;
        this.Data = data;
    }
}
}
