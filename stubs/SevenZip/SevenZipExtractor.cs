// Stand-in for SevenZip.SevenZipExtractor, the managed wrapper over the native 7-Zip library
// (7z.dll) that the larger system ships beside this library and that cannot be had here. It holds
// only the members this library calls and hands the work to SharpCompress (zip, 7z, tar, rar...).
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace SevenZip
{
    public struct ArchiveFileInfo
    {
        /// <summary>Entry path inside the archive.</summary>
        public string FileName { get; internal set; }
    }

    public sealed class SevenZipExtractor : IDisposable
    {
        private readonly IArchive _archive;
        private readonly IArchiveEntry[] _entries;

        public SevenZipExtractor(string archiveFullName)
        {
            _archive = ArchiveFactory.OpenArchive(archiveFullName);
            _entries = _archive.Entries.ToArray();
            ArchiveFileData = new ReadOnlyCollection<ArchiveFileInfo>(
                _entries.Select(e => new ArchiveFileInfo { FileName = e.Key }).ToList());
        }

        public ReadOnlyCollection<ArchiveFileInfo> ArchiveFileData { get; }

        public void ExtractFile(int index, Stream stream)
        {
            _entries[index].WriteTo(stream);
        }

        /// <summary>Extracts every entry under directory (empty: the working directory), creating sub-folders.</summary>
        public void ExtractArchive(string directory)
        {
            directory = string.IsNullOrEmpty(directory) ? "." : directory;
            Directory.CreateDirectory(directory);
            _archive.WriteToDirectory(directory, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
        }

        public void Dispose()
        {
            _archive.Dispose();
        }
    }
}
