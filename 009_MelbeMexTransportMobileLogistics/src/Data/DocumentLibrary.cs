/*
 * Stores a document library for a profile. Its id, name and path are saved as columns, while
 * Documents keeps the library's ManifestFile list in memory only because it is marked Ignore.
 */
using System.Collections.Generic;
using Android.OS;
using Android.Text.Format;
using Java.Lang;
using SQLite;

namespace MelbeMex.Transport.Mobile.Logistics.Data
{
    public class DocumentLibrary
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        public int ProfileId { get; set; }

        public int LibraryId { get; set; }

        public string LibraryName { get; set; }

        public string LibraryPath { get; set; }

        [Ignore]
        public List<ManifestFile> Documents { get; set; }

    }
}
