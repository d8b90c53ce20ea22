#pragma warning disable 1591

namespace Lorvevex.Replicator.AdaptiveHandler {
    using System;
    using System.Web.Services;
    using System.Diagnostics;
    using System.Xml.Serialization;
    using System.ComponentModel;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.33440")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="AdaptiveHandlerSoap", Namespace="http://lorvevex.com/ReplicatorForSharePoint/AdaptiveHandler")]
    public partial class AdaptiveHandler : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback RetrieveFullPackageDetailsOperationCompleted;
        
        private System.Threading.SendOrPostCallback ConfirmPackageStateOperationCompleted;
        
        private System.Threading.SendOrPostCallback UpdatePackageConnectionOperationCompleted;
        
        private System.Threading.SendOrPostCallback CascadePackageOperationCompleted;
        
        private System.Threading.SendOrPostCallback CascadePackage1OperationCompleted;
        
        private bool useDefaultCredentialsSetExplicitly;
        
        public AdaptiveHandler() {
            this.Url = "http://localhost/_layouts/Lorvevex/Replicator/AdaptiveHandler.asmx";
            if ((this.IsLocalFileSystemWebService(this.Url) == true)) {
                this.UseDefaultCredentials = true;
                this.useDefaultCredentialsSetExplicitly = false;
            }
            else {
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public new string Url {
            get {
                return base.Url;
            }
            set {
                if ((((this.IsLocalFileSystemWebService(base.Url) == true) 
                            && (this.useDefaultCredentialsSetExplicitly == false)) 
                            && (this.IsLocalFileSystemWebService(value) == false))) {
                    base.UseDefaultCredentials = false;
                }
                base.Url = value;
            }
        }
        
        public new bool UseDefaultCredentials {
            get {
                return base.UseDefaultCredentials;
            }
            set {
                base.UseDefaultCredentials = value;
                this.useDefaultCredentialsSetExplicitly = true;
            }
        }
        
        public event RetrieveFullPackageDetailsCompletedEventHandler RetrieveFullPackageDetailsCompleted;
        
        public event ConfirmPackageStateCompletedEventHandler ConfirmPackageStateCompleted;
        
        public event UpdatePackageConnectionCompletedEventHandler UpdatePackageConnectionCompleted;
        
        public event CascadePackageCompletedEventHandler CascadePackageCompleted;
        
        public event CascadePackage1CompletedEventHandler CascadePackage1Completed;
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/AdaptiveHandler/RetrieveFullPackageD" +
            "etails", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/AdaptiveHandler", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/AdaptiveHandler", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool RetrieveFullPackageDetails(System.Guid WebAppId, System.Guid PackageId, out System.Guid MapFamilyId, out string SequenceKey, out long SequenceNumber, out System.Guid PrevPackageId, out long PrevSequenceNumber, out short State, out short Status, out short DataState) {
            object[] results = this.Invoke("RetrieveFullPackageDetails", new object[] {
                        WebAppId,
                        PackageId});
            MapFamilyId = ((System.Guid)(results[1]));
            SequenceKey = ((string)(results[2]));
            SequenceNumber = ((long)(results[3]));
            PrevPackageId = ((System.Guid)(results[4]));
            PrevSequenceNumber = ((long)(results[5]));
            State = ((short)(results[6]));
            Status = ((short)(results[7]));
            DataState = ((short)(results[8]));
            return ((bool)(results[0]));
        }
        
        public void RetrieveFullPackageDetailsAsync(System.Guid WebAppId, System.Guid PackageId) {
            this.RetrieveFullPackageDetailsAsync(WebAppId, PackageId, null);
        }
        
        public void RetrieveFullPackageDetailsAsync(System.Guid WebAppId, System.Guid PackageId, object userState) {
            if ((this.RetrieveFullPackageDetailsOperationCompleted == null)) {
                this.RetrieveFullPackageDetailsOperationCompleted = new System.Threading.SendOrPostCallback(this.OnRetrieveFullPackageDetailsOperationCompleted);
            }
            this.InvokeAsync("RetrieveFullPackageDetails", new object[] {
                        WebAppId,
                        PackageId}, this.RetrieveFullPackageDetailsOperationCompleted, userState);
        }
        
        private void OnRetrieveFullPackageDetailsOperationCompleted(object arg) {
            if ((this.RetrieveFullPackageDetailsCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.RetrieveFullPackageDetailsCompleted(this, new RetrieveFullPackageDetailsCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/AdaptiveHandler/ConfirmPackageState", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/AdaptiveHandler", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/AdaptiveHandler", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool ConfirmPackageState(System.Guid RemoteWebAppId, System.Guid PackageId, bool ConfirmState, out short State, out short Status, out short DataState) {
            object[] results = this.Invoke("ConfirmPackageState", new object[] {
                        RemoteWebAppId,
                        PackageId,
                        ConfirmState});
            State = ((short)(results[1]));
            Status = ((short)(results[2]));
            DataState = ((short)(results[3]));
            return ((bool)(results[0]));
        }
        
        public void ConfirmPackageStateAsync(System.Guid RemoteWebAppId, System.Guid PackageId, bool ConfirmState) {
            this.ConfirmPackageStateAsync(RemoteWebAppId, PackageId, ConfirmState, null);
        }
        
        public void ConfirmPackageStateAsync(System.Guid RemoteWebAppId, System.Guid PackageId, bool ConfirmState, object userState) {
            if ((this.ConfirmPackageStateOperationCompleted == null)) {
                this.ConfirmPackageStateOperationCompleted = new System.Threading.SendOrPostCallback(this.OnConfirmPackageStateOperationCompleted);
            }
            this.InvokeAsync("ConfirmPackageState", new object[] {
                        RemoteWebAppId,
                        PackageId,
                        ConfirmState}, this.ConfirmPackageStateOperationCompleted, userState);
        }
        
        private void OnConfirmPackageStateOperationCompleted(object arg) {
            if ((this.ConfirmPackageStateCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.ConfirmPackageStateCompleted(this, new ConfirmPackageStateCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/AdaptiveHandler/UpdatePackageConnecti" +
            "on", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/AdaptiveHandler", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/AdaptiveHandler", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void UpdatePackageConnection(System.Guid WebAppId, System.Guid PackageId, short State, short Status, short DataState) {
            this.Invoke("UpdatePackageConnection", new object[] {
                        WebAppId,
                        PackageId,
                        State,
                        Status,
                        DataState});
        }
        
        public void UpdatePackageConnectionAsync(System.Guid WebAppId, System.Guid PackageId, short State, short Status, short DataState) {
            this.UpdatePackageConnectionAsync(WebAppId, PackageId, State, Status, DataState, null);
        }
        
        public void UpdatePackageConnectionAsync(System.Guid WebAppId, System.Guid PackageId, short State, short Status, short DataState, object userState) {
            if ((this.UpdatePackageConnectionOperationCompleted == null)) {
                this.UpdatePackageConnectionOperationCompleted = new System.Threading.SendOrPostCallback(this.OnUpdatePackageConnectionOperationCompleted);
            }
            this.InvokeAsync("UpdatePackageConnection", new object[] {
                        WebAppId,
                        PackageId,
                        State,
                        Status,
                        DataState}, this.UpdatePackageConnectionOperationCompleted, userState);
        }
        
        private void OnUpdatePackageConnectionOperationCompleted(object arg) {
            if ((this.UpdatePackageConnectionCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.UpdatePackageConnectionCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/AdaptiveHandler/CascadePackage", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/AdaptiveHandler", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/AdaptiveHandler", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void CascadePackage(System.Guid OriginWebAppId, System.Guid WebAppId, System.Guid PackageId, System.Guid MapFamilyId, System.Guid MapId, string SequenceKey, long SequenceNumber, System.Guid PrevPackageID, long PrevSequenceNumber, short State, short Status, short DataState, int ClassificationId, string Name, string QueueSetName, long TotalPackageSize, bool SetSpecificServer) {
            this.Invoke("CascadePackage", new object[] {
                        OriginWebAppId,
                        WebAppId,
                        PackageId,
                        MapFamilyId,
                        MapId,
                        SequenceKey,
                        SequenceNumber,
                        PrevPackageID,
                        PrevSequenceNumber,
                        State,
                        Status,
                        DataState,
                        ClassificationId,
                        Name,
                        QueueSetName,
                        TotalPackageSize,
                        SetSpecificServer});
        }
        
        public void CascadePackageAsync(System.Guid OriginWebAppId, System.Guid WebAppId, System.Guid PackageId, System.Guid MapFamilyId, System.Guid MapId, string SequenceKey, long SequenceNumber, System.Guid PrevPackageID, long PrevSequenceNumber, short State, short Status, short DataState, int ClassificationId, string Name, string QueueSetName, long TotalPackageSize, bool SetSpecificServer) {
            this.CascadePackageAsync(OriginWebAppId, WebAppId, PackageId, MapFamilyId, MapId, SequenceKey, SequenceNumber, PrevPackageID, PrevSequenceNumber, State, Status, DataState, ClassificationId, Name, QueueSetName, TotalPackageSize, SetSpecificServer, null);
        }
        
        public void CascadePackageAsync(System.Guid OriginWebAppId, System.Guid WebAppId, System.Guid PackageId, System.Guid MapFamilyId, System.Guid MapId, string SequenceKey, long SequenceNumber, System.Guid PrevPackageID, long PrevSequenceNumber, short State, short Status, short DataState, int ClassificationId, string Name, string QueueSetName, long TotalPackageSize, bool SetSpecificServer, object userState) {
            if ((this.CascadePackageOperationCompleted == null)) {
                this.CascadePackageOperationCompleted = new System.Threading.SendOrPostCallback(this.OnCascadePackageOperationCompleted);
            }
            this.InvokeAsync("CascadePackage", new object[] {
                        OriginWebAppId,
                        WebAppId,
                        PackageId,
                        MapFamilyId,
                        MapId,
                        SequenceKey,
                        SequenceNumber,
                        PrevPackageID,
                        PrevSequenceNumber,
                        State,
                        Status,
                        DataState,
                        ClassificationId,
                        Name,
                        QueueSetName,
                        TotalPackageSize,
                        SetSpecificServer}, this.CascadePackageOperationCompleted, userState);
        }
        
        private void OnCascadePackageOperationCompleted(object arg) {
            if ((this.CascadePackageCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.CascadePackageCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        [System.Web.Services.WebMethodAttribute(MessageName="CascadePackage1")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/AdaptiveHandler/CascadePackage2", RequestElementName="CascadePackage2", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/AdaptiveHandler", ResponseElementName="CascadePackage2Response", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/AdaptiveHandler", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void CascadePackage(System.Guid OriginWebAppId, System.Guid WebAppId, System.Guid PackageId, System.Guid MapFamilyId, System.Guid MapId, string SequenceKey, long SequenceNumber, System.Guid PrevPackageID, long PrevSequenceNumber, short State, short Status, short DataState, int ClassificationId, string Name, string QueueSetName, long TotalPackageSize, bool SetSpecificServer, System.Guid TargetID) {
            this.Invoke("CascadePackage1", new object[] {
                        OriginWebAppId,
                        WebAppId,
                        PackageId,
                        MapFamilyId,
                        MapId,
                        SequenceKey,
                        SequenceNumber,
                        PrevPackageID,
                        PrevSequenceNumber,
                        State,
                        Status,
                        DataState,
                        ClassificationId,
                        Name,
                        QueueSetName,
                        TotalPackageSize,
                        SetSpecificServer,
                        TargetID});
        }
        
        public void CascadePackage1Async(System.Guid OriginWebAppId, System.Guid WebAppId, System.Guid PackageId, System.Guid MapFamilyId, System.Guid MapId, string SequenceKey, long SequenceNumber, System.Guid PrevPackageID, long PrevSequenceNumber, short State, short Status, short DataState, int ClassificationId, string Name, string QueueSetName, long TotalPackageSize, bool SetSpecificServer, System.Guid TargetID) {
            this.CascadePackage1Async(OriginWebAppId, WebAppId, PackageId, MapFamilyId, MapId, SequenceKey, SequenceNumber, PrevPackageID, PrevSequenceNumber, State, Status, DataState, ClassificationId, Name, QueueSetName, TotalPackageSize, SetSpecificServer, TargetID, null);
        }
        
        public void CascadePackage1Async(System.Guid OriginWebAppId, System.Guid WebAppId, System.Guid PackageId, System.Guid MapFamilyId, System.Guid MapId, string SequenceKey, long SequenceNumber, System.Guid PrevPackageID, long PrevSequenceNumber, short State, short Status, short DataState, int ClassificationId, string Name, string QueueSetName, long TotalPackageSize, bool SetSpecificServer, System.Guid TargetID, object userState) {
            if ((this.CascadePackage1OperationCompleted == null)) {
                this.CascadePackage1OperationCompleted = new System.Threading.SendOrPostCallback(this.OnCascadePackage1OperationCompleted);
            }
            this.InvokeAsync("CascadePackage1", new object[] {
                        OriginWebAppId,
                        WebAppId,
                        PackageId,
                        MapFamilyId,
                        MapId,
                        SequenceKey,
                        SequenceNumber,
                        PrevPackageID,
                        PrevSequenceNumber,
                        State,
                        Status,
                        DataState,
                        ClassificationId,
                        Name,
                        QueueSetName,
                        TotalPackageSize,
                        SetSpecificServer,
                        TargetID}, this.CascadePackage1OperationCompleted, userState);
        }
        
        private void OnCascadePackage1OperationCompleted(object arg) {
            if ((this.CascadePackage1Completed != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.CascadePackage1Completed(this, new System.ComponentModel.AsyncCompletedEventArgs(invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
        
        private bool IsLocalFileSystemWebService(string url) {
            if (((url == null) 
                        || (url == string.Empty))) {
                return false;
            }
            System.Uri wsUri = new System.Uri(url);
            if (((wsUri.Port >= 1024) 
                        && (string.Compare(wsUri.Host, "localHost", System.StringComparison.OrdinalIgnoreCase) == 0))) {
                return true;
            }
            return false;
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.33440")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class RetrieveFullPackageDetailsCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal RetrieveFullPackageDetailsCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
        
        public System.Guid MapFamilyId {
            get {
                this.RaiseExceptionIfNecessary();
                return ((System.Guid)(this.results[1]));
            }
        }
        
        public string SequenceKey {
            get {
                this.RaiseExceptionIfNecessary();
                return ((string)(this.results[2]));
            }
        }
        
        public long SequenceNumber {
            get {
                this.RaiseExceptionIfNecessary();
                return ((long)(this.results[3]));
            }
        }
        
        public System.Guid PrevPackageId {
            get {
                this.RaiseExceptionIfNecessary();
                return ((System.Guid)(this.results[4]));
            }
        }
        
        public long PrevSequenceNumber {
            get {
                this.RaiseExceptionIfNecessary();
                return ((long)(this.results[5]));
            }
        }
        
        public short State {
            get {
                this.RaiseExceptionIfNecessary();
                return ((short)(this.results[6]));
            }
        }
        
        public short Status {
            get {
                this.RaiseExceptionIfNecessary();
                return ((short)(this.results[7]));
            }
        }
        
        public short DataState {
            get {
                this.RaiseExceptionIfNecessary();
                return ((short)(this.results[8]));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.0.30319.33440")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public partial class ConfirmPackageStateCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
        
        private object[] results;
        
        internal ConfirmPackageStateCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
                base(exception, cancelled, userState) {
            this.results = results;
        }
        
        public bool Result {
            get {
                this.RaiseExceptionIfNecessary();
                return ((bool)(this.results[0]));
            }
        }
        
        public short State {
            get {
                this.RaiseExceptionIfNecessary();
                return ((short)(this.results[1]));
            }
        }
        
        public short Status {
            get {
                this.RaiseExceptionIfNecessary();
                return ((short)(this.results[2]));
            }
        }
        
        public short DataState {
            get {
                this.RaiseExceptionIfNecessary();
                return ((short)(this.results[3]));
            }
        }
    }
}

#pragma warning restore 1591
