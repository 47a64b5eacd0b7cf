/*
 * Holds the outcome of one image compression: each constructor sets either the compressed stream
 * or the exception that stopped it, and leaves the other null.
 */
using System;
using System.IO;
using UnityEngine;

namespace Wild
{
    internal struct CompressImageResult
    {
        public readonly MemoryStream compressedImage;
        public readonly Exception exception;

        public CompressImageResult(MemoryStream stream)
        {
            compressedImage = stream;
            exception = null;
        }

        public CompressImageResult(Exception exception)
        {
            this.exception = exception;
            compressedImage = null;
        }
    }
}
