// Stands in for the shell library's file operation, which moves a file to the recycle bin on
// Windows: here the file is deleted when it is there.
using System.IO;

namespace ShellLib
{
    public class ShellFileOperation
    {
        public static void DeleteFile(string fileName)
        {
            if (File.Exists(fileName)) File.Delete(fileName);
        }
    }
}
