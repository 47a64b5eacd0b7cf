/*
 * Callback signature that receives one person id string.
 */
namespace Port
{
    public delegate void SerializationFormatError(string personid);
}
