/*
 * Calls a remote SOAP operation that registers a device. The caller fills a
 * MessageRegistrationRequest with the device's details, the client sends it as a document-literal
 * message body, and the reply's DeviceName comes back in a MessageRegistrationResponse. The client
 * class handles transport through SoapHttpClientProtocol, either synchronously or as a Begin/End
 * pair. The remaining classes only define the XML shapes that XmlSerializer maps the message to
 * and from.
 */
namespace Novell.Talsario.Taldeto {
    using System.Diagnostics;
    using System.Web.Services;
    using System.Xml.Serialization;
    using System;
    using System.Web.Services.Protocols;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="RegistrationPort", Namespace="http://www.novell.com/talsario/webservice/registration")]
    public class RegistrationService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        public RegistrationService() {
            // This is a local default endpoint; callers reach another server by setting Url after
            // construction.
            this.Url = "http://localhost:8080/talsario-registration/registration";
        }
        
        /// <summary>
        /// Bare parameter style puts the request object itself directly in the SOAP body as a
        /// RegistrationRequest element, rather than inside a wrapper element named after the
        /// operation.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.novell.com/talsario/webservice/registration/registerDevice", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("RegistrationResponse", Namespace="http://www.novell.com/talsario/webservice/registration")]
        public MessageRegistrationResponse registerDevice([System.Xml.Serialization.XmlElementAttribute(Namespace="http://www.novell.com/talsario/webservice/registration")] MessageRegistrationRequest RegistrationRequest) {
            object[] results = this.Invoke("registerDevice", new object[] {
                        RegistrationRequest});
            // Invoke returns the decoded response parts in order, and the single part here is the
            // RegistrationResponse element.
            return ((MessageRegistrationResponse)(results[0]));
        }
        
        public System.IAsyncResult BeginregisterDevice(MessageRegistrationRequest RegistrationRequest, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("registerDevice", new object[] {
                        RegistrationRequest}, callback, asyncState);
        }
        
        /// <summary>
        /// Takes the IAsyncResult from BeginregisterDevice, waits for that call to finish, and
        /// rethrows any fault or transport error it raised.
        /// </summary>
        public MessageRegistrationResponse EndregisterDevice(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((MessageRegistrationResponse)(results[0]));
        }
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.novell.com/talsario/webservice/registration")]
    [System.Xml.Serialization.XmlRootAttribute("RegistrationRequest", Namespace="http://www.novell.com/talsario/webservice/registration")]
    public class MessageRegistrationRequest {
        
        public MessageRegistrationRequestDeviceInformation DeviceInformation;
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.novell.com/talsario/webservice/registration")]
    public class MessageRegistrationRequestDeviceInformation {
        
        /// <summary>
        /// String fields left null produce no element in the XML.
        /// </summary>
        public string GUID;
        
        public string OS;
        
        public string HostName;
        
        public string CPU;
        
        public string DNS;
        
        /// <summary>
        /// Being a value type, Port is always written, as 0 when left unset.
        /// </summary>
        public int Port;
        
        /// <summary>
        /// Serialized as a NetworkAddresses element wrapping one NetworkAddress element per entry;
        /// IsNullable=false means a null entry produces no element.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute(ElementName="NetworkAddress", IsNullable=false)]
        public MessageRegistrationRequestDeviceInformationNetworkAddressesNetworkAddress[] NetworkAddresses;
        
        public string RegistrationCode;
        
        public string DeviceType;
        
        public string Password;
        
        public string Location;
        
        public string AssetTag;
        
        public string PrimaryAddress;
        
        public string Alias;
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.novell.com/talsario/webservice/registration")]
    public class MessageRegistrationRequestDeviceInformationNetworkAddressesNetworkAddress {
        
        public string IPAddress;
        
        public string SubnetMask;
        
        public string MACAddress;
    }
    
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.novell.com/talsario/webservice/registration")]
    [System.Xml.Serialization.XmlRootAttribute("RegistrationResponse", Namespace="http://www.novell.com/talsario/webservice/registration")]
    public class MessageRegistrationResponse {
        
        public string DeviceName;
    }
}
