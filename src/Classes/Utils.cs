/*
 * Decides whether a file holds BMP, JPEG or PNG data by reading up to its first eight bytes and
 * comparing them against known signatures; a missing file or any error while opening or reading
 * gives false.
 */
using System;
using System.IO;
using System.Linq;

namespace WatermarkRemover.Classes
{
    public static class Utils
    {
        // The signatures of the formats that AddImage's dialog offers: BMP, JPEG and PNG.
        private static readonly byte[][] imageHeaders =
        {
            new byte[] { 0x42, 0x4D },
            new byte[] { 0xFF, 0xD8, 0xFF },
            new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }
        };

        /// <summary>
        /// 判断文件内容是否为图片（bmp、jpg、png），与扩展名无关
        /// </summary>
        public static bool IsRealImage(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return false;
                }
                // Eight bytes covers the longest signature, and `read` records how many were
                // actually filled, because a shorter file leaves the rest of the buffer zero.
                byte[] head = new byte[8];
                int read;
                using (FileStream stream = File.OpenRead(path))
                {
                    read = stream.Read(head, 0, head.Length);
                }
                // The `read >= h.Length` check keeps zero padding from completing a match; for
                // example, a 2-byte file can match only a 2-byte signature.
                return imageHeaders.Any(h => read >= h.Length && head.Take(h.Length).SequenceEqual(h));
            }
            catch (Exception)
            {
                // Errors such as denied access are reported as not an image rather than thrown to
                // the caller.
                return false;
            }
        }
    }
}
