/*
 * Internal close contract, separate from the public Port.ICloser of the same shape.
 */
namespace Port.Lifecycle
{
    internal interface ICloser
    {
        void Close();
    }
}
