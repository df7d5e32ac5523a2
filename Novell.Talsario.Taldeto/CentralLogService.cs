/*
 * Client proxy for a SOAP logging service with two operations, logEvent and echo, built on
 * SoapHttpClientProtocol. Each operation has a blocking method plus a Begin/End pair for
 * asynchronous calls. Every method passes a single request object, which XmlSerializer writes as
 * the bare body element, and casts the first result to the matching response class. The four small
 * classes at the end are those request and response bodies, and their public fields are the
 * serialized elements.
 */
using System.Diagnostics;
using System.Xml.Serialization;
using System;
using System.Web.Services.Protocols;
using System.Web.Services;
using System.ComponentModel;
using System.Web.Services.Description;
using Novell.Talsario.Taldeto.Public;
using System.Web;

/// <remarks/>
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Web.Services.WebServiceBindingAttribute(Name="CentralLogServiceRemotePort", Namespace="http://www.novell.com/nrm/logger")]
public class CentralLogServiceRemoteService : System.Web.Services.Protocols.SoapHttpClientProtocol {
    
    public CentralLogServiceRemoteService() {
        // A fixed default endpoint is set on every new instance; assign Url afterwards to reach a
        // different server.
        this.Url = "http://203.0.113.10:9090/CentralLogService";
    }
    
    /// <remarks/>
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.novell.com/nrm/logger/logEvent", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
    [return: System.Xml.Serialization.XmlElementAttribute("logEventResponse", Namespace="http://www.novell.com/nrm/logger")]
    public virtual logEventResponse logEvent([System.Xml.Serialization.XmlElementAttribute(Namespace="http://www.novell.com/nrm/logger")] logEventRequest logEventRequest) {
        // Invoke sends the request synchronously and returns the deserialized return values as an
        // array, with the response body as its first element.
        object[] results = this.Invoke("logEvent", new object[] {
                    logEventRequest});
        return ((logEventResponse)(results[0]));
    }

    /// <remarks/>
    public virtual System.IAsyncResult BeginlogEvent(logEventRequest logEventRequest, System.AsyncCallback callback, object asyncState) {
        // Starts the call without blocking; the returned IAsyncResult must later be handed to
        // EndlogEvent to obtain the response or rethrow a failure.
        return this.BeginInvoke("logEvent", new object[] {
                    logEventRequest}, callback, asyncState);
    }

    /// <remarks/>
    public virtual logEventResponse EndlogEvent(System.IAsyncResult asyncResult) {
        // Blocks until the call started by BeginlogEvent completes, then casts the first result
        // just as the synchronous method does.
        object[] results = this.EndInvoke(asyncResult);
        return ((logEventResponse)(results[0]));
    }
    
    /// <remarks/>
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.novell.com/nrm/logger/echo", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
    [return: System.Xml.Serialization.XmlElementAttribute("echoResponse", Namespace="http://www.novell.com/nrm/logger")]
    public virtual echoResponse echo([System.Xml.Serialization.XmlElementAttribute(Namespace="http://www.novell.com/nrm/logger")] echoRequest echoRequest) {
        // Same request pattern as logEvent; the echo response body carries a string result field.
        object[] results = this.Invoke("echo", new object[] {
                    echoRequest});
        return ((echoResponse)(results[0]));
    }

    /// <remarks/>
    public virtual System.IAsyncResult Beginecho(echoRequest echoRequest, System.AsyncCallback callback, object asyncState) {
        // Asynchronous start of echo; pair it with Endecho.
        return this.BeginInvoke("echo", new object[] {
                    echoRequest}, callback, asyncState);
    }

    /// <remarks/>
    public virtual echoResponse Endecho(System.IAsyncResult asyncResult) {
        // Completes a Beginecho call and returns its response.
        object[] results = this.EndInvoke(asyncResult);
        return ((echoResponse)(results[0]));
    }
}

/// <remarks/>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.novell.com/nrm/logger")]
[System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.novell.com/nrm/logger")]
public class logEventRequest {
    
    /// <remarks/>
    public string arg0;
    
    /// <remarks/>
    public string arg1;

	/// <remarks/>
	public int arg2;

}

/// <remarks/>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.novell.com/nrm/logger")]
[System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.novell.com/nrm/logger")]
public class logEventResponse {
    
    /// <remarks/>
    public int result;
}

/// <remarks/>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.novell.com/nrm/logger")]
[System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.novell.com/nrm/logger")]
public class echoRequest {
    
    /// <remarks/>
    public string arg0;
}

/// <remarks/>
[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.novell.com/nrm/logger")]
[System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.novell.com/nrm/logger")]
public class echoResponse {
    
    /// <remarks/>
    public string result;

}
