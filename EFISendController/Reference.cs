namespace EFISendController {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class EFISendControllerClient : System.ServiceModel.ClientBase<IEFISendController>, IEFISendController {
        public EFISendControllerClient() {
        }
        public EFISendControllerClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        public EFISendControllerClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        public EFISendControllerClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        public EFISendControllerClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        public System.Xml.Linq.XElement SendMFFordringOpret(string fileName, string ftpAdress, string ftpPort, string certificatSerialNo, string certificateUID, string document, string ftpFolder, string localDownloadFolder, bool keepFiles, string ftpUsername, string ftpPassword) {
            return base.Channel.SendMFFordringOpret(fileName, ftpAdress, ftpPort, certificatSerialNo, certificateUID, document, ftpFolder, localDownloadFolder, keepFiles, ftpUsername, ftpPassword);
        }
        
        public string GetMFFordringOpretStatus(string fileName, string ftpAdress, string ftpPort, string certificatSerialNo, string certificateUID, string statusNo, string ftpFolder, string localDownloadFolder, bool keepFiles, string ftpUsername, string ftpPassword) {
            return base.Channel.GetMFFordringOpretStatus(fileName, ftpAdress, ftpPort, certificatSerialNo, certificateUID, statusNo, ftpFolder, localDownloadFolder, keepFiles, ftpUsername, ftpPassword);
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="EFISendController.IEFISendController")]
    public interface IEFISendController {
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IEFISendController/SendMFFordringOpret", ReplyAction="http://tempuri.org/IEFISendController/SendMFFordringOpretResponse")]
        System.Xml.Linq.XElement SendMFFordringOpret(string fileName, string ftpAdress, string ftpPort, string certificatSerialNo, string certificateUID, string document, string ftpFolder, string localDownloadFolder, bool keepFiles, string ftpUsername, string ftpPassword);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IEFISendController/GetMFFordringOpretStatus", ReplyAction="http://tempuri.org/IEFISendController/GetMFFordringOpretStatusResponse")]
        string GetMFFordringOpretStatus(string fileName, string ftpAdress, string ftpPort, string certificatSerialNo, string certificateUID, string statusNo, string ftpFolder, string localDownloadFolder, bool keepFiles, string ftpUsername, string ftpPassword);
    }
}
