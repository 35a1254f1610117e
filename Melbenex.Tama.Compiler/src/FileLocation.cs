/*
 * Location that holds only a file name, with no position inside the file.
 */
namespace Melbenex.Tama.Compiler {
    using System.Diagnostics.Contracts;

    internal sealed class FileLocation : ILocation
    {
        public FileLocation(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; }
    }
}
