/*
 * Callback signature that receives an upload result together with an error value.
 */
namespace Port
{
    public delegate void FileUploaded(UploadFileOutput r, Error err);
}
