using System;
using System.IO;
using System.IO.Compression;

namespace LE.Model
{
    public static class ZipUtil
    {
        /// <summary>Extracts every file of a zip archive into a folder (overwriting), then deletes the archive if asked.</summary>
        public static void UnZipFiles(string zipPath, string outputFolder, string password = "", bool deleteZipFile = false)
        {
            // Any non-empty password is refused before the folder is created; only unencrypted
            // archives are extracted.
            if (!string.IsNullOrEmpty(password)) throw new NotSupportedException("Password-protected archives are not supported.");
            Directory.CreateDirectory(outputFolder);
            ZipFile.ExtractToDirectory(zipPath, outputFolder, true);
            if (deleteZipFile) File.Delete(zipPath);
        }
    }
}
