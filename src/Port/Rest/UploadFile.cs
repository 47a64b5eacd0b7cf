/*
 * Internal upload contract that takes worker run arguments and a Request and returns
 * UploadRawFileOutput.
 */
using Port.Worker;

namespace Port.Rest
{
    internal interface UploadFileI
    {
        UploadRawFileOutput Upload(Input.RunArgs args, Request request);
    }
}
