// Stand-in for Plugin.FilePicker, which is not served. The system picker asks for a path on
// standard output and reads it from standard input; an empty line or the end of input means the
// user dismissed it.
using System;
using System.IO;
using System.Threading.Tasks;
using Plugin.FilePicker.Abstractions;

namespace Plugin.FilePicker.Abstractions
{
    public interface IFilePicker
    {
        Task<FileData> PickFile();
    }

    public class FileData
    {
        public FileData(string filePath)
        {
            FilePath = filePath;
            FileName = Path.GetFileName(filePath);
        }

        public string FileName { get; }
        public string FilePath { get; }

        public Stream GetStream() => File.OpenRead(FilePath);
    }
}

namespace Plugin.FilePicker
{
    public static class CrossFilePicker
    {
        public static IFilePicker Current { get; } = new ConsoleFilePicker();
    }

    class ConsoleFilePicker : IFilePicker
    {
        public Task<FileData> PickFile()
        {
            Console.WriteLine("Open file (path, empty to cancel):");
            string path = Console.ReadLine()?.Trim();
            return Task.FromResult(string.IsNullOrEmpty(path) ? null : new FileData(path));
        }
    }
}
