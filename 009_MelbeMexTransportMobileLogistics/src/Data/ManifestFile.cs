/*
 * Stores one downloadable file entry as a SQLite row, with its local path and a download flag, and
 * sorts entries by display name.
 */
using System;
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    public class ManifestFile : IComparable<ManifestFile>
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int FileId { get; set; }

        public int LibraryId { get; set; }

        public string DisplayName { get; set; }

        public string FileExtension { get; set; }

        public string FilePath { get; set; }

        public bool Downloaded { get; set; }

        /// <summary>
        /// No separator is added, so FileId 42 with FileExtension ".pdf" gives "42.pdf".
        /// </summary>
        public string FileName { get { return string.Format("{0}{1}", FileId, FileExtension); } }

        public int CompareTo(ManifestFile other)
        {
            return this.DisplayName.CompareTo(other.DisplayName);
        }
	}
}
