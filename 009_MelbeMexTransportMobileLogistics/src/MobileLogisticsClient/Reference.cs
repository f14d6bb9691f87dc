#pragma warning disable 1591

namespace MelbeMex.Transport.Mobile.Logistics.MobileLogisticsClient {
    using System.Xml.Serialization;
    
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class MobileLogisticsProfileListCredential {
        
        public string Username { get; set; }
        
        public string Password { get; set; }
    }
    
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class MobileLogisticsProfileListItem {
        
        public string Name { get; set; }
        
        public string MCCAddress { get; set; }
        
        public string MCCPort { get; set; }
    }
    
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class RegisterDeviceResponse {
        
        public string Error { get; set; }
        
        public MobileLogisticsIdentity MobileLogisticsIdentity { get; set; }
    }
    
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public partial class MobileLogisticsIdentity {
        
        public long SerialNumber { get; set; }
        
        public int MobileId { get; set; }
        
        public int VehicleId { get; set; }
        
        public int FleetId { get; set; }
    }
    
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/")]
    public enum MobileLogisticsRegistrationType {
        
        LogisticsProfile,
    }
}
#pragma warning restore 1591
