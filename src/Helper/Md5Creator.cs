/*
 * Computes one MD5 digest over a whole folder tree and returns it as lowercase hex. Files are
 * sorted by full path, and each one feeds its lowercased relative path and then its contents into
 * the same hash, so a renamed, moved or edited file changes the result.
 */
using System.Security.Cryptography;

namespace ForkLauncher.Logic.Helper;

public class Md5Creator
{
    public static string CreateMd5ForFolder(string path)
    {
        var files = Directory.GetFiles(path, "*.*", SearchOption.AllDirectories).OrderBy(p => p).ToList();
        var md5 = MD5.Create();

        for (var i = 0; i < files.Count; i++)
        {
            var file = files[i];
            var relativePath = file.Substring(path.Length + 1);
            var pathBytes = System.Text.Encoding.UTF8.GetBytes(relativePath.ToLower());
            md5.TransformBlock(pathBytes, 0, pathBytes.Length, pathBytes, 0);
            var contentBytes = File.ReadAllBytes(file);
            // TransformFinalBlock on the last file's contents finishes the hash so that md5.Hash
            // can be read below.
            if (i == files.Count - 1)
                md5.TransformFinalBlock(contentBytes, 0, contentBytes.Length);
            else
                md5.TransformBlock(contentBytes, 0, contentBytes.Length, contentBytes, 0);
        }

        return BitConverter.ToString(md5.Hash).Replace("-", "").ToLower();
    }
}
