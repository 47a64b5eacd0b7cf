/*
 * MQTT quality-of-service levels whose numeric values 0, 1 and 2 match their names.
 */
namespace Port.Mqtt
{
    public enum Qos
    {
        Qos0, Qos1, Qos2,
    }
}
