/*
 * REST verbs POST, GET, PUT and DELETE, numbered 0 to 3 in that order.
 */
namespace Port.Rest
{
    public enum Method
    {
        POST, GET, PUT, DELETE
    }
}
