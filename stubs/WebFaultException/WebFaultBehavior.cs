// Part of the WebFaultException stand-in: the endpoint behavior (<webFault /> in Web.config) that sends a
// WebFaultException the way the REST contract means it, which Mono's WebHttpBehavior does not: the exception's HTTP
// status, and its Detail as the body in the operation's response format (JSON where the contract sets
// ResponseFormat = Json, XML otherwise).
using System.Collections.Generic;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace System.ServiceModel.Web
{
    public class WebFaultBehaviorElement : BehaviorExtensionElement
    {
        public override Type BehaviorType { get { return typeof(WebFaultBehavior); } }

        protected override object CreateBehavior()
        {
            return new WebFaultBehavior();
        }
    }

    public class WebFaultBehavior : IEndpointBehavior, IErrorHandler
    {
        private const string IsJsonProperty = "WebFaultIsJson";

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }

        public void Validate(ServiceEndpoint endpoint) { }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            // The operation selector that webHttp set notes whether the chosen operation answers in JSON, for ProvideFault
            HashSet<string> jsonOperations = new HashSet<string>();
            foreach (OperationDescription operation in endpoint.Contract.Operations)
            {
                WebGetAttribute get = operation.Behaviors.Find<WebGetAttribute>();
                WebInvokeAttribute invoke = operation.Behaviors.Find<WebInvokeAttribute>();
                if ((get != null && get.ResponseFormat == WebMessageFormat.Json) || (invoke != null && invoke.ResponseFormat == WebMessageFormat.Json))
                    jsonOperations.Add(operation.Name);
            }
            endpointDispatcher.DispatchRuntime.OperationSelector = new ResponseFormatSelector(endpointDispatcher.DispatchRuntime.OperationSelector, jsonOperations);
            endpointDispatcher.ChannelDispatcher.ErrorHandlers.Add(this);
        }

        public bool HandleError(Exception error)
        {
            return error is IWebFault;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            IWebFault webFault = error as IWebFault;
            if (webFault == null)
                return;

            object isJson;
            bool json = OperationContext.Current.IncomingMessageProperties.TryGetValue(IsJsonProperty, out isJson) && (bool)isJson;
            object detail = webFault.DetailObject;
            XmlObjectSerializer serializer = json ? (XmlObjectSerializer)new DataContractJsonSerializer(detail.GetType()) : new DataContractSerializer(detail.GetType());

            fault = Message.CreateMessage(version, null, detail, serializer);
            fault.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(json ? WebContentFormat.Json : WebContentFormat.Xml));
            HttpResponseMessageProperty response = new HttpResponseMessageProperty { StatusCode = webFault.StatusCode };
            response.Headers[HttpResponseHeader.ContentType] = json ? "application/json; charset=utf-8" : "application/xml; charset=utf-8";
            fault.Properties.Add(HttpResponseMessageProperty.Name, response);
        }

        private class ResponseFormatSelector : IDispatchOperationSelector
        {
            private readonly IDispatchOperationSelector _Inner;
            private readonly HashSet<string> _JsonOperations;

            public ResponseFormatSelector(IDispatchOperationSelector inner, HashSet<string> jsonOperations)
            {
                _Inner = inner;
                _JsonOperations = jsonOperations;
            }

            public string SelectOperation(ref Message message)
            {
                string operation = _Inner.SelectOperation(ref message);
                message.Properties[IsJsonProperty] = _JsonOperations.Contains(operation);
                return operation;
            }
        }
    }
}
