/*
 * Hashes a file's full contents with MD5 and returns the digest as text, rewinding seekable
 * streams so that hashing starts at the first byte.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Welletec.Pilot.Converter.FilesCopy
{
    static class FileHelper
    {
        public static string ComputeMd5(string filename)
        {
            using (var fs = File.OpenRead(filename))
            {
                return ComputeMd5(fs);
            }
        }

        private static string ComputeMd5(Stream stream)
        {
            if (stream.CanSeek)
                // note, it doesn't work if stream is a http response
                stream.Position = 0;

            using (var md5 = new MD5CryptoServiceProvider())
            {
                // BitConverter gives dash-separated uppercase pairs such as "0A-1F", so removing
                // the dashes and lowercasing gives 32 hex characters like "0a1f".
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty).ToLower();
            }
        }

    }
}
