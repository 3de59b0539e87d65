/*
 * Puts File.Exists and File.ReadAllText behind an interface, so callers check for and read a whole
 * text file through a replaceable implementation.
 */
using System.IO;

namespace GenericMessagingAddin.Shared
{
    public interface ITextFileReader
    {
        bool Exists(string path);

        string ReadAllText(string path);
    }

    public class TextFileReader : ITextFileReader
    {
        public bool Exists(string path) => File.Exists(path);

        public string ReadAllText(string path) => File.ReadAllText(path);
    }
}
