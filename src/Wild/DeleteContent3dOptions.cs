/*
 * Names the content to delete, with the transform and callback kept for undoing it.
 */
using System;
using Port;

namespace Wild
{
    public class DeleteContent3dOptions
    {
        public string id;
        public TRS undoTransform;
        public Action undoCallback;
    }
}
