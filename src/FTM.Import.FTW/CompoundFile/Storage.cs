using System;
using System.IO;
using OpenMcdf;

namespace FTM.Import.FTW.CompoundFile.Storage
{
    /// <summary>An OLE compound file, whose streams are read through FileObjects.</summary>
    public interface IBaseStorageWrapper
    {
        /// <summary>The file's root storage; null when the file is no compound file.</summary>
        RootStorage Storage { get; }
        /// <summary>Opens the stream of that name into the file object; false when the file has no such stream.</summary>
        bool FindFileObject(string name, FileObject fileObject);
        void Close();
    }

    public class IStorageWrapper : IBaseStorageWrapper
    {
        public IStorageWrapper(string fileName)
            : this(fileName, false)
        {
        }

        public IStorageWrapper(string fileName, bool writable)
        {
            try
            {
                Storage = writable
                    ? RootStorage.Open(fileName, FileMode.Open)
                    : RootStorage.OpenRead(fileName);
            }
            catch (Exception e) when (e is FileFormatException || e is IOException || e is UnauthorizedAccessException)
            {
                Storage = null;
            }
        }

        public RootStorage Storage { get; private set; }

        public bool FindFileObject(string name, FileObject fileObject)
        {
            if (Storage == null || !Storage.TryOpenStream(name, out CfbStream stream))
                return false;
            fileObject.Attach(stream);
            return true;
        }

        public void Close()
        {
            Storage?.Dispose();
            Storage = null;
        }
    }

    /// <summary>One stream of a compound file, read from a position.</summary>
    public class FileObject
    {
        private Stream _stream;

        internal void Attach(Stream stream) => _stream = stream;

        public long Length => _stream.Length;

        public int Read(byte[] buffer, int offset, int count)
        {
            int total = 0;
            while (total < count)
            {
                int read = _stream.Read(buffer, offset + total, count - total);
                if (read == 0)
                    throw new EndOfStreamException();
                total += read;
            }
            return total;
        }

        public long Seek(long offset, SeekOrigin origin) => _stream.Seek(offset, origin);

        public void Close()
        {
            _stream?.Dispose();
            _stream = null;
        }
    }
}
