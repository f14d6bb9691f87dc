/*
 * Describes document libraries and their files for transport. DocumentManifestSegment carries a
 * service address, a token and a list of DocumentManifest entries, and each manifest lists
 * DocumentManifestFile entries. Manifests and files use the same framed layout: a version number,
 * the body length, then the body, so Decode can skip trailing bytes written by a newer writer. The
 * segment's GetBytes fills Data before calling the base, while Decode and the segment constructor
 * rebuild the list from Data. They start a cursor at zero and pass that same cursor down to each
 * nested Decode.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace MelbeMex.Transport.GenericProtocol.Logistics.Documents {
    public class DocumentManifest : IPacketEncode
    {
        private int _libraryId;
        private string _libraryName;
        private List<DocumentManifestFile> _files;
        private bool _privateLibrary;

        /// <summary>
        /// Written as 2. Version 2 adds the private library flag at the end of the body.
        /// </summary>
        private int _versionNumber = 2;

        public DocumentManifest()
        {
            _files = new List<DocumentManifestFile>();
        }

        public DocumentManifest(int libraryId, string libraryName, List<DocumentManifestFile> files, bool privateLibrary)
        {
            _libraryId = libraryId;
            _libraryName = libraryName;
            // The given list is stored by reference, not copied, so later changes to it show
            // through. It must not be null, because Encode reads Count and Decode calls Clear on
            // it.
            _files = files;
            _privateLibrary = privateLibrary;
        }

        public DocumentManifest(DocumentManifest documentManifest)
        {
            _libraryId = documentManifest._libraryId;
            _libraryName = documentManifest._libraryName;
            // The copy shares the same file list instance with the source, so a later Decode on
            // either one, which clears and refills the list, changes both.
            _files = documentManifest._files;
            _privateLibrary = documentManifest._privateLibrary;
        }

        public int LibraryId
        {
            get { return _libraryId; }
            set { _libraryId = value; }
        }

        public string LibraryName
        {
            get { return _libraryName; }
            set { _libraryName = value; }
        }

        public List<DocumentManifestFile> Files
        {
            get { return _files; }
            set { _files = value; }
        }

        public bool PrivateLibrary
        {
            get { return _privateLibrary; }
            set { _privateLibrary = value; }
        }

        /// <summary>
        /// Reads the library id, name, a two-byte file count and that many file blocks, then the
        /// private flag if the sender's version allows it. Finally the cursor is moved past any
        /// unread body bytes.
        /// </summary>
        public void Decode(byte[] data, ref int index)
        {
            #region read the versions and length

            // The leading version value tells which optional fields the body carries.
            int version = BaseLayer.ReadMoreFlag(data, ref index);
            int totalLength = BaseLayer.ReadMoreFlag(data, ref index);
            int start = index;

            #endregion

            _libraryId = BaseLayer.Read4ByteInteger(data, ref index);
            _libraryName = BaseLayer.ReadString(data, ref index, BaseLayer.MessageForwardStringOptions);

            // The existing list is cleared and refilled in place rather than replaced, so every
            // holder of this list instance sees the decoded files.
            _files.Clear();
            // The count is two bytes, matching Encode, which writes Files.Count with
            // Write2ByteInteger.
            int numberFiles = BaseLayer.Read2ByteInteger(data, ref index);
            for (int i = 0; i < numberFiles; i++)
            {
                DocumentManifestFile file = new DocumentManifestFile();
                file.Decode(data, ref index);
                _files.Add(file);
            }
            // Version 1 bodies end before this flag, and in that case _privateLibrary keeps its
            // current value.
            if (version > 1)
            {
                _privateLibrary = BaseLayer.ReadBool(data, ref index);
            }

            #region test if we've read any extra, this allows the version of

            int end = index;
            int length = end - start;

            if (totalLength > length)
            {
                // For example, if totalLength is 30 and 28 bytes were read, the cursor skips the
                // remaining 2 bytes.
                index = index + (totalLength - length);
            }

            #endregion

        }

        /// <summary>
        /// The body is built in a separate stream and then framed. The private flag is always
        /// written, matching the version 2 number in the header.
        /// </summary>
        public void Encode(MemoryStream stream)
        {
            using (MemoryStream payload = new MemoryStream())
            {
                // Payload
                BaseLayer.Write4ByteInteger(payload, _libraryId);

                BaseLayer.WriteString(payload, _libraryName, BaseLayer.MessageForwardStringOptions);
                BaseLayer.Write2ByteInteger(payload, _files.Count);
                foreach (DocumentManifestFile manifestFile in _files)
                {
                    manifestFile.Encode(payload);
                }
                BaseLayer.WriteBool(payload, _privateLibrary);


                // The header and body go to the outer stream only after the body, including all
                // nested file blocks, is complete.
                BaseLayer.WriteMoreFlag(stream, _versionNumber);
                BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
                BaseLayer.CopyStream(payload, stream);

            }
        }

    }

    /// <summary>
    /// One file entry in a library, framed with version 1.
    /// </summary>
    public class DocumentManifestFile : IPacketEncode
    {
        private int _fileId;
        private string _displayName;
        private string _fileExtension;

        private int _versionNumber = 1;

        public DocumentManifestFile()
        {

        }

        public DocumentManifestFile(int fileId, string displayName, string fileExtension)
        {
            _fileId = fileId;
            _displayName = displayName;
            _fileExtension = fileExtension;
        }

        public DocumentManifestFile(DocumentManifestFile file)
        {
            _fileId = file._fileId;
            _displayName = file._displayName;
            _fileExtension = file._fileExtension;
        }

        public int FileId
        {
            get { return _fileId; }
            set { _fileId = value; }
        }

        public string DisplayName
        {
            get { return _displayName; }
            set { _displayName = value; }
        }

        public string FileExtension
        {
            get { return _fileExtension; }
            set { _fileExtension = value; }
        }

        public string FileName
        {
            get
            {
                // Joins the id and the extension exactly as stored, with no separator added. For
                // example, id 42 and extension ".pdf" give "42.pdf".
                return string.Format("{0}{1}", _fileId, _fileExtension);
            }
        }

        public void Decode(byte[] data, ref int index)
        {
            #region read the versions and length

            // The version is read only to advance the cursor.
            BaseLayer.ReadMoreFlag(data, ref index);
            int totalLength = BaseLayer.ReadMoreFlag(data, ref index);
            int start = index;

            #endregion

            _fileId = BaseLayer.Read4ByteInteger(data, ref index);
            _displayName = BaseLayer.ReadString(data, ref index, BaseLayer.MessageForwardStringOptions);
            _fileExtension = BaseLayer.ReadString(data, ref index, BaseLayer.MessageForwardStringOptions);

            #region test if we've read any extra, this allows the version of

            int end = index;
            int length = end - start;
            if (totalLength > length)
            {
                // Skips body bytes this reader does not handle, so the next file or the manifest's
                // private flag is read from the right place.
                index = index + (totalLength - length);
            }

            #endregion
        }

        /// <summary>
        /// The body is written to a buffer first so its length can be written ahead of it in the
        /// outer stream.
        /// </summary>
        public void Encode(MemoryStream stream)
        {
            using (MemoryStream payload = new MemoryStream())
            {
                // Payload

                BaseLayer.Write4ByteInteger(payload, _fileId);
                BaseLayer.WriteString(payload, _displayName, BaseLayer.MessageForwardStringOptions);
                BaseLayer.WriteString(payload, _fileExtension, BaseLayer.MessageForwardStringOptions);
                BaseLayer.WriteMoreFlag(stream, _versionNumber);
                BaseLayer.WriteMoreFlag(stream, (int)payload.Length);
                BaseLayer.CopyStream(payload, stream);

            }

        }
    }

    /// <summary>
    /// The segment body is not framed with a version and length. It is the service address, the
    /// token, a two-byte manifest count and then each manifest's own framed block.
    /// </summary>
    public class DocumentManifestSegment : SegmentLayer
    {
        private List<DocumentManifest> _manifests;
        private string _serviceUrl;
        private string _token;

        public DocumentManifestSegment()
        {
            Version = 1;
            Type = (short)LogisticsSegmentTypes.SendDocumentManifest;
            _manifests = new List<DocumentManifest>();
        }

        public DocumentManifestSegment(SegmentLayer segment)
            : base(segment)
        {
            if (segment.Type != (short)LogisticsSegmentTypes.SendDocumentManifest)
                throw new Exception(string.Format("Can only create a segment of type {0}, not {1}", LogisticsSegmentTypes.SendDocumentManifest, segment.Type));

            Version = segment.Version;
            Type = (short)LogisticsSegmentTypes.SendDocumentManifest;
            Data = segment.Data;
            // The list is created before DecodeData, which calls Clear on it.
            _manifests = new List<DocumentManifest>();
            DecodeData();
        }

        public List<DocumentManifest> Manifests
        {
            get { return _manifests; }
            set { _manifests = value; }
        }

        public string ServiceUrl
        {
            get { return _serviceUrl; }
            set { _serviceUrl = value; }
        }

        public string Token
        {
            get { return _token; }
            set { _token = value; }
        }

        public override byte[] GetBytes()
        {
            using (MemoryStream dataStream = new MemoryStream())
            {
                WriteString(dataStream, _serviceUrl, MessageForwardStringOptions);
                WriteString(dataStream, _token, MessageForwardStringOptions);

                // The count is two bytes, so DecodeData reads it back with Read2ByteInteger.
                Write2ByteInteger(dataStream, _manifests.Count);
                foreach (var manifest in _manifests)
                {
                    manifest.Encode(dataStream);
                }

                // Data is assigned before the base GetBytes is called, the same order the other
                // segments use.
                Data = dataStream.ToArray();
                dataStream.Close();

                return base.GetBytes();
            }
        }

        public override int Decode(byte[] payload)
        {
            // The base call processes the incoming bytes and supplies the consumed length. The
            // manifests are then parsed from Data.
            int returnValue = base.Decode(payload);
            DecodeData();

            return returnValue;
        }

        private void DecodeData()
        {
            // The cursor starts at the beginning of Data, and the reads mirror GetBytes in the
            // same order.
            int index = 0;
            _serviceUrl = ReadString(Data, ref index, MessageForwardStringOptions);
            _token = ReadString(Data, ref index, MessageForwardStringOptions);

            int count = Read2ByteInteger(Data, ref index);
            // Clearing first keeps a repeated decode from appending to manifests left over from
            // earlier.
            _manifests.Clear();

            for (int i = 0; i < count; i++)
            {
                var manifest = new DocumentManifest();
                manifest.Decode(Data, ref index);
                _manifests.Add(manifest);
            }

        }
    }

}
