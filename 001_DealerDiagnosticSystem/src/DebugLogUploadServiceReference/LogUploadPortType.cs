namespace DealerDiagnosticSystem.DebugLogUploadServiceReference {
    
    
    /// <summary>
    /// The log upload service's contract: Upload(appName, data) returns the id the service
    /// gave the upload, or null. The endpoint comes from app.config (system.serviceModel/client).
    /// </summary>
    [System.ServiceModel.ServiceContractAttribute(Namespace="urn:LogUpload", ConfigurationName="DebugLogUploadServiceReference.LogUploadPortType")]
    public interface LogUploadPortType {
        
        [System.ServiceModel.OperationContractAttribute(Action="urn:LogUpload#Upload", ReplyAction="*")]
        System.String Upload(System.String appName, byte[] data);
    }
}
