/*
 * Declares a callback pair that reports where a frame starts and ends, each as a stream position
 * plus a sample index.
 */
namespace FlacBox
{
    #region Interface
    interface IFrameSink
    {
        void StartFrame(long streamPosition, long startSample);
        void EndFrame(long streamPosition, long endSample);
    }
    #endregion Interface
}
