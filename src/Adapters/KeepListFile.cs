/*
 * Stores the keep list as one text file behind IKeepListStore and turns every file error into a
 * result value rather than an exception. Read returns Found, Missing or Failed, and the Try
 * methods return false with the message in why.
 */
using StorageHub.Core;

namespace StorageHub.Adapters;

// One file, replaced by moving a finished copy over it, so the file always holds the old text or the new one, never half of either.
internal sealed class KeepListFile(string path) : IKeepListStore
{
    private readonly string _path = path;

    public string Name => _path;

    public StoredText Read()
    {
        try
        {
            return new StoredText.Found(File.ReadAllText(_path));
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing file or folder is kept apart from other failures, so a first run simply
            // has nothing to read.
            return new StoredText.Missing();
        }
        catch (Exception ex)
        {
            return new StoredText.Failed(ex.Message);
        }
    }

    public bool TryCopyAside(string suffix, out string why)
    {
        try
        {
            // File.Copy without overwrite fails when the copy already exists, so an earlier copy
            // with the same suffix is never replaced.
            File.Copy(_path, _path + suffix);
            why = "";
            return true;
        }
        catch (Exception ex)
        {
            why = ex.Message;
            return false;
        }
    }

    public bool TryWrite(string text, out string why)
    {
        var temporary = _path + ".tmp";
        try
        {
            // The .tmp file is written in full first, so a failed write leaves the real file
            // untouched.
            File.WriteAllText(temporary, text);
            File.Move(temporary, _path, overwrite: true);
            why = "";
            return true;
        }
        catch (Exception ex)
        {
            why = ex.Message;
            return false;
        }
    }
}
