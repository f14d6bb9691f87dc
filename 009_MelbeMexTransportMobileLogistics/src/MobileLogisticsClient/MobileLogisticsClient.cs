#pragma warning disable 1591

namespace MelbeMex.Transport.Mobile.Logistics.MobileLogisticsClient {
    using System.Web.Services;
    using System.Web.Services.Protocols;
    
    /// <summary>
    /// SOAP client of the config web service: lists the profiles the credentials give access to and
    /// registers this device against one of them.
    /// </summary>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="MobileLogisticsClientSoap", Namespace="http://tempuri.org/")]
    public partial class MobileLogisticsClient : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        public MobileLogisticsClient() {
            this.Url = "http://localhost/Admin.ConfigWebService/MobileLogisticsClient.asmx";
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/GetProfileList", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public MobileLogisticsProfileListItem[] GetProfileList(MobileLogisticsProfileListCredential[] credentials) {
            object[] results = this.Invoke("GetProfileList", new object[] {
                        credentials});
            return ((MobileLogisticsProfileListItem[])(results[0]));
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://tempuri.org/RegisterDevice", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public RegisterDeviceResponse RegisterDevice(MobileLogisticsProfileListCredential[] credentials, int registrationType, string profileName, int driverId, int driverPIN, string IMEI, string ESN, string phoneNumber, string simCardNumber) {
            object[] results = this.Invoke("RegisterDevice", new object[] {
                        credentials,
                        registrationType,
                        profileName,
                        driverId,
                        driverPIN,
                        IMEI,
                        ESN,
                        phoneNumber,
                        simCardNumber});
            return ((RegisterDeviceResponse)(results[0]));
        }
    }
}
#pragma warning restore 1591
