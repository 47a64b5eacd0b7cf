/*
 * Callback signature that receives a raw upload result together with an error value.
 */
namespace Port
{
    public delegate void RawFileUploaded(UploadRawFileOutput r, Error err);
}
