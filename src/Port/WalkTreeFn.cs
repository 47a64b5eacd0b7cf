/*
 * Internal callback signature that takes one Content per call.
 */
namespace Port
{
    internal delegate void WalkTreeFn(Content c);
}
