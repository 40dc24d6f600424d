// Stand-in for the SystemWrapper package (not served here): the SystemWrapper.IO wrappers the
// agent calls, each passing straight through to System.IO.
namespace SystemWrapper.IO;

public interface IFileWrap
{
    bool Exists(string path);
    string ReadAllText(string path);
    void WriteAllText(string path, string contents);
    void Delete(string path);
}

public class FileWrap : IFileWrap
{
    public bool Exists(string path) => File.Exists(path);
    public string ReadAllText(string path) => File.ReadAllText(path);
    public void WriteAllText(string path, string contents) => File.WriteAllText(path, contents);
    public void Delete(string path) => File.Delete(path);
}

public interface IDirectoryWrap
{
    bool Exists(string path);
    void CreateDirectory(string path);
    string[] GetFiles(string path, string searchPattern, SearchOption searchOption);
}

public class DirectoryWrap : IDirectoryWrap
{
    public bool Exists(string path) => Directory.Exists(path);
    public void CreateDirectory(string path) => Directory.CreateDirectory(path);
    public string[] GetFiles(string path, string searchPattern, SearchOption searchOption) =>
        Directory.GetFiles(path, searchPattern, searchOption);
}

public interface IFileInfoWrap
{
    string Name { get; }
    void Delete();
}

public class FileInfoWrap(FileInfo fileInfo) : IFileInfoWrap
{
    public string Name => fileInfo.Name;
    public void Delete() => fileInfo.Delete();
}

public interface IDirectoryInfoWrap
{
    IFileInfoWrap[] GetFiles();
}

public class DirectoryInfoWrap(string path) : IDirectoryInfoWrap
{
    public IFileInfoWrap[] GetFiles() =>
        new DirectoryInfo(path).GetFiles().Select(f => (IFileInfoWrap)new FileInfoWrap(f)).ToArray();
}
