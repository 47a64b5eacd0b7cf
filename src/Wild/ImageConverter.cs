/*
 * Converts a Color32 pixel array into vertically flipped RGBA bytes, with alpha forced to 255, and
 * returns them gzip-compressed. The raw buffer stays in image and is reused whenever the size
 * matches.
 */
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace Wild
{
  public class ImageConverter
  {
    public byte[] image { get; private set; }
    private bool flip_y = true;
    public ImageConverter()
    {
    }

    public byte[] Run(int width, int height, Color32[] src)
    {
      return Compress(AsRGBA32(width, height, src));
    }

    private byte[] AsRGBA32(int width, int height, Color32[] src)
    {
      var len = width * height * 4;
      if (image == null || image.Length != len)
      {
        image = new byte[len];
      }
      int start = 0;
      int end = height;
      int step = 1;
      if (flip_y)
      {
        // Rows are read bottom to top; with height 720, the first output row is source row 719.
        start = height - 1;
        end = -1;
        step = -1;
      }
      int idx = 0;
      for (int y = start; y != end; y += step)
        for (int x = 0; x < width; x++)
        {
          Color32 c = src[y * width + x];
          image[idx++] = c.r;
          image[idx++] = c.g;
          image[idx++] = c.b;
          image[idx++] = 255;
        }

      return image;
    }

    static byte[] Compress(byte[] data)
    {
      MemoryStream output = new MemoryStream();
      // The stream is left open so output can still be read after disposing the gzip stream
      // flushes it. BinaryWriter writes the bytes with no length prefix.
      using (GZipStream dstream = new GZipStream(output, CompressionMode.Compress, true))
      {
        using (BinaryWriter objWriter = new BinaryWriter(dstream))
          objWriter.Write(data);
      }
      return output.ToArray();
    }

    static byte AsColorByte(float v)
    {
      return (byte)(Mathf.Clamp01(v) * 255f + 0.5f);
    }
  }
}
