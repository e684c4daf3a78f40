#pragma warning disable 1591

namespace PLCSignalRService.APIPlcService {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="S_OPCItem", WrapperNamespace="http://tempuri.org/", IsWrapped=true)]
    public partial class S_OPCItem {
        
        /// <remarks/>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string PLCTag;
        
        /// <remarks/>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=1)]
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string Oper;
        
        /// <remarks/>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=2)]
        public int Rate;
        
        /// <remarks/>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=3)]
        public int MeterId;
        
        /// <remarks/>
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://tempuri.org/", Order=4)]
        [System.Xml.Serialization.XmlElementAttribute(IsNullable=true)]
        public string OPCServerUrl;
    }
}

namespace PLCSignalRService.APIPlcService {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="APIPlcService.IAPIPlcService")]
    public interface IAPIPlcService {
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IAPIPlcService/GetSubscriptionItems", ReplyAction="http://tempuri.org/IAPIPlcService/GetSubscriptionItemsResponse")]
        S_OPCItem[] GetSubscriptionItems(bool IsPartial);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IAPIPlcService/GetSubscriptionItems", ReplyAction="http://tempuri.org/IAPIPlcService/GetSubscriptionItemsResponse")]
        System.Threading.Tasks.Task<S_OPCItem[]> GetSubscriptionItemsAsync(bool IsPartial);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IAPIPlcService/MeterReading", ReplyAction="http://tempuri.org/IAPIPlcService/MeterReadingResponse")]
        bool MeterReading(int iMeterID, double dReading);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IAPIPlcService/MeterReading", ReplyAction="http://tempuri.org/IAPIPlcService/MeterReadingResponse")]
        System.Threading.Tasks.Task<bool> MeterReadingAsync(int iMeterID, double dReading);
    }
}

namespace PLCSignalRService.APIPlcService {
    /// <remarks/>
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class APIPlcServiceClient : System.ServiceModel.ClientBase<IAPIPlcService>, IAPIPlcService {
        
        /// <remarks/>
        public APIPlcServiceClient() {
        }
        
        /// <remarks/>
        public APIPlcServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        /// <remarks/>
        public APIPlcServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        /// <remarks/>
        public APIPlcServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        /// <remarks/>
        public APIPlcServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        /// <remarks/>
        public S_OPCItem[] GetSubscriptionItems(bool IsPartial) {
            return base.Channel.GetSubscriptionItems(IsPartial);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<S_OPCItem[]> GetSubscriptionItemsAsync(bool IsPartial) {
            return System.Threading.Tasks.Task.Run(() => base.Channel.GetSubscriptionItems(IsPartial));
        }
        
        /// <remarks/>
        public bool MeterReading(int iMeterID, double dReading) {
            return base.Channel.MeterReading(iMeterID, dReading);
        }
        
        /// <remarks/>
        public System.Threading.Tasks.Task<bool> MeterReadingAsync(int iMeterID, double dReading) {
            return System.Threading.Tasks.Task.Run(() => base.Channel.MeterReading(iMeterID, dReading));
        }
    }
}
#pragma warning restore 1591
