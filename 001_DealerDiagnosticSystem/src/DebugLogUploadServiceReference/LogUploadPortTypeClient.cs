namespace DealerDiagnosticSystem.DebugLogUploadServiceReference {
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class LogUploadPortTypeClient : System.ServiceModel.ClientBase<DealerDiagnosticSystem.DebugLogUploadServiceReference.LogUploadPortType>, DealerDiagnosticSystem.DebugLogUploadServiceReference.LogUploadPortType {
        
        public LogUploadPortTypeClient() {
        }
        
        public LogUploadPortTypeClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public LogUploadPortTypeClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public LogUploadPortTypeClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public LogUploadPortTypeClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public System.String Upload(System.String appName, byte[] data) {
            return base.Channel.Upload(appName, data);
        }
    }
}
