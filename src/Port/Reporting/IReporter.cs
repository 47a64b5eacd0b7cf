/*
 * Internal sink contract that accepts one Report per call.
 */
namespace Port.Reporting
{
    internal interface IReporter
    {
        void Report(Report r);
    }
}
