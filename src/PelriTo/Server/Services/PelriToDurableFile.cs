/*
 * Replaces a text file in two steps. The text first goes to a uniquely named, dot-prefixed temp
 * file in the same directory, and that file then replaces the target or becomes it.
 */
namespace PelriTo.Server.Services;

internal static class PelriToDurableFile
{
    /// <summary>Writes a temp file beside <paramref name="path"/>, then replaces the file with it.</summary>
    internal static void ReplaceText(string path, string text)
    {
        string directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(directory);
        string temp = Path.Combine(directory, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllText(temp, text);
            if (File.Exists(path))
            {
                File.Replace(temp, path, null);
            }
            else
            {
                File.Move(temp, path);
            }
        }
        finally
        {
            // The temp file is only left here when writing or replacing failed, because a
            // successful Replace or Move has already consumed it.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }
}
