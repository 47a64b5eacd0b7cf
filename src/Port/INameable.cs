/*
 * Declared without an access modifier, so the interface is internal to the assembly; it exposes
 * one name getter.
 */
namespace Port
{
    interface INameable
    {
        string GetName();
    }
}
