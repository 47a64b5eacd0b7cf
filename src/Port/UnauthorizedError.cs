/*
 * Parameterless callback delegate, so handlers receive no details.
 */
namespace Port
{
    public delegate void UnauthorizedError();
}
