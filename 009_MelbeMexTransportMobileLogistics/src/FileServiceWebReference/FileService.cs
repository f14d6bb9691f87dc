#pragma warning disable 1591

namespace MelbeMex.Transport.Mobile.Logistics.FileServiceWebReference {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    
    /// <summary>
    /// SOAP client of the file web service. Url is set to the selected profile's file service
    /// before each call.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="FileServiceSoap", Namespace="http://tempuri.org/")]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(ServerFile))]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(DocumentLibraryFile))]
    public partial class FileService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        public FileService() {
            this.Url = "http://localhost/FileService/FileService.asmx";
        }
        
        /// <summary>
        /// The file's content, base64-encoded.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/DownloadDocumentLibraryFileForVehicle", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string DownloadDocumentLibraryFileForVehicle(int libraryId, int fileId, int fleetId, int vehicleId, int driverId, string token) {
            object[] results = this.Invoke("DownloadDocumentLibraryFileForVehicle", new object[] {
                        libraryId,
                        fileId,
                        fleetId,
                        vehicleId,
                        driverId,
                        token});
            return ((string)(results[0]));
        }
    }
    
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class DocumentLibrary {
        
        public int Id { get; set; }
        
        public string Name { get; set; }
        
        public DocumentLibraryFile[] Files { get; set; }
        
        public DocumentLibraryAssignment[] Assignments { get; set; }
    }
    
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class DocumentLibraryFileRequest : DocumentLibraryFile {
        
        [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
        public byte[] FileByteStream { get; set; }
    }
}
#pragma warning restore 1591
