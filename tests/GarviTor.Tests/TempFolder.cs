/*
 * Gives each test its own folder under the temp path, named by a new GUID, with helpers that build
 * paths inside it and write text files, creating any subfolders they need. Disposing deletes the
 * whole tree; an IOException during the delete is swallowed, so cleanup cannot fail a test.
 */
using System;
using System.IO;

namespace GarviTor.Tests
{
    /// <summary>
    /// A fresh folder under the system temp folder, deleted with its contents on dispose.
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "GarviTorTests", Guid.NewGuid().ToString("N"));

        public TempFolder() => Directory.CreateDirectory(Path);

        public string File(string name) => System.IO.Path.Combine(Path, name);

        public string Write(string name, string text)
        {
            var path = File(name);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
