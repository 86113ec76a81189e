using System.IO;
using System.Text;

namespace FTM.Shared
{
    /// <summary>A text log written line by line.</summary>
    public class LogFile
    {
        private readonly StreamWriter _writer;

        public LogFile(string fileName)
        {
            FileName = fileName;
            _writer = new StreamWriter(fileName, false, Encoding.UTF8);
        }

        public string FileName { get; }

        /// <summary>Writes one entry as a line.</summary>
        public void Write(string text) => _writer.WriteLine(text);

        public void WriteLine() => _writer.WriteLine();

        public void Flush() => _writer.Flush();

        public void Close() => _writer.Close();
    }
}
