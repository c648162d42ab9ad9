namespace Galvorix.Core.Documents;

/// <summary>The file-system calls a rename makes, behind a handle so they can be replaced in tests.</summary>
public interface IRenameFileSystem
{
    /// <summary>True when anything already holds the path, file or folder.</summary>
    bool Exists(string path);

    /// <summary>True when the file system treats two names that differ only in case as one.</summary>
    bool CaseInsensitive { get; }

    /// <summary>Moves a file from one path to the other.</summary>
    void Move(string source, string destination);
}
