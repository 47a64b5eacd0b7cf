/*
 * Language codes; Unknown, with value 0, is the only member.
 */
namespace Port
{
    public enum Language
    {
        Unknown = 0
    }
}
