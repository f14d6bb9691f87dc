#pragma warning disable 1591

namespace MelbeMex.Transport.Mobile.Logistics.FileServiceWebReference {
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.6.81.0")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum ServerFileType {
        
        /// <remarks/>
        Video,
    }
}
#pragma warning restore 1591
