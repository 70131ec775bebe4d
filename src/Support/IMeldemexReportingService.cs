namespace MELDEMEX.Support {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="Support.IMeldemexReportingService")]
    public interface IMeldemexReportingService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMeldemexReportingService/LogCertificateInfo", ReplyAction="http://tempuri.org/IMeldemexReportingService/LogCertificateInfoResponse")]
        void LogCertificateInfo(string username, string serial, bool result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMeldemexReportingService/LogHttpTest", ReplyAction="http://tempuri.org/IMeldemexReportingService/LogHttpTestResponse")]
        void LogHttpTest(string username, string serial, int action, int result);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMeldemexReportingService/ReportMELDEMEXActionTaken", ReplyAction="http://tempuri.org/IMeldemexReportingService/ReportMELDEMEXActionTakenResponse")]
        void ReportMELDEMEXActionTaken(System.Collections.Generic.List<ActionHistoryItem> actionHistory);
    }
}
