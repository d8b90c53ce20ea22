/*
 * Wraps the remote replication SOAP service as a typed client. Each public method packs its
 * arguments into an object array, hands it to the inherited Invoke, BeginInvoke or EndInvoke under
 * a message name, and casts the returned object array back into typed results. The operations
 * cover connection tests, server and site lookups, registering replication packages, reporting a
 * package's progress through download, data transfer and apply, building replication reports, map
 * ID lookups and connection checks. Every operation has a blocking form and a Begin/End pair, and
 * the IAsyncResult from Begin must go to the matching End to collect results and faults. The
 * constructor sets only Url, which every call on the instance then shares; other connection
 * settings come from the base class.
 */
namespace Lorvevex.Replicator.Remote {
    
    
    /// <summary>
    /// Marks the class as plain code so design-time tools open it as source rather than as a
    /// component surface. The binding attribute names the SOAP binding and XML namespace, and each
    /// operation below repeats that namespace for its request and response.
    /// </summary>
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="ReplicationHandlerSoap", Namespace="http://lorvevex.com/ReplicatorForSharePoint/")]
    internal class ReplicationHandler : System.Web.Services.Protocols.SoapHttpClientProtocol {
        /// <summary>
        /// Every new instance starts pointed at a local endpoint on port 9000. A caller talking to
        /// another server must assign Url before the first request, because each Invoke and
        /// BeginInvoke reads it when it builds its request.
        /// </summary>
        public ReplicationHandler() {
            this.Url = "http://localhost:9000/ReplicationHandler.asmx";
        }
        
        /// <summary>
        /// Document/literal wrapped: the request is one wrapper element in the service namespace
        /// holding the parameters as children in signature order, and the response wrapper holds
        /// the return value. This no-argument form sends the same SOAPAction value as the
        /// ConfirmUser overload below, so the two requests differ only in their message bodies.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/TestRemoteConnection", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool TestRemoteConnection() {
            // The operation takes no parameters, so an empty array is sent; Invoke still returns
            // the response values with the return value at index 0.
            object[] results = this.Invoke("TestRemoteConnection", new object[0]);
            // Unboxes the service's boolean answer. Nothing here substitutes a default, so a SOAP
            // fault or transport error raised inside Invoke reaches the caller as an exception
            // rather than as false.
            return ((bool)(results[0]));
        }
        
        /// <summary>
        /// Starts the same request without blocking. The callback runs when the response arrives,
        /// and asyncState is carried on the IAsyncResult for the caller's own use.
        /// </summary>
        public System.IAsyncResult BeginTestRemoteConnection(System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("TestRemoteConnection", new object[0], callback, asyncState);
        }
        
        /// <summary>
        /// Blocks until the call begun by BeginTestRemoteConnection completes, then reads index 0.
        /// A server fault from that request is thrown here, not from Begin, so End must be called
        /// even if the answer is not needed.
        /// </summary>
        public bool EndTestRemoteConnection(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        /// <summary>
        /// MessageName TestRemoteConnection1 gives this overload its own name in the protocol's
        /// method lookup, and the Invoke string below must equal it. The SOAPAction stays the plain
        /// TestRemoteConnection value shared with the parameterless form.
        /// </summary>
        [System.Web.Services.WebMethodAttribute(MessageName="TestRemoteConnection1")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/TestRemoteConnection", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool TestRemoteConnection(bool ConfirmUser) {
            // ConfirmUser is the only request entry, so the array has length 1 and maps to the
            // single ConfirmUser child element.
            object[] results = this.Invoke("TestRemoteConnection1", new object[] {
                        ConfirmUser});
            return ((bool)(results[0]));
        }
        
        /// <summary>
        /// Uses the name TestRemoteConnection1, so the asynchronous request carries the ConfirmUser
        /// body rather than the empty one; its IAsyncResult belongs with EndTestRemoteConnection1.
        /// </summary>
        public System.IAsyncResult BeginTestRemoteConnection1(bool ConfirmUser, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("TestRemoteConnection1", new object[] {
                        ConfirmUser}, callback, asyncState);
        }
        
        /// <summary>
        /// Reads the boolean from index 0 of the completed call's results, in the same way as the
        /// blocking ConfirmUser overload.
        /// </summary>
        public bool EndTestRemoteConnection1(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        /// <summary>
        /// Sends four inputs and receives three values: the GUID return plus two out values. Out
        /// parameters take no place in the request, so the request array holds only the four
        /// in-parameters.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/GetVirtualServerDetails", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Guid GetVirtualServerDetails(System.Guid VirtualServerID, string VirtualServerName, string WebAppURL, ReplicationMode RepMode, out SharePointMajorVersion WSSVersion, out uint RDCVersion) {
            // Array order matches the in-parameters in signature order. Invoke pairs positions
            // with parameters, so reordering either side would send values under the wrong element
            // names.
            object[] results = this.Invoke("GetVirtualServerDetails", new object[] {
                        VirtualServerID,
                        VirtualServerName,
                        WebAppURL,
                        RepMode});
            // Invoke's result array puts the return value first and the out values after it in
            // signature order: WSSVersion at index 1, RDCVersion at index 2.
            WSSVersion = ((SharePointMajorVersion)(results[1]));
            RDCVersion = ((uint)(results[2]));
            // Both out values are assigned before the return, as C# requires for out parameters. A
            // cast failure on either one leaves the caller with an exception instead of a partial
            // result.
            return ((System.Guid)(results[0]));
        }
        
        /// <summary>
        /// Takes only the in-parameters, with no slots for the out values. WSSVersion and
        /// RDCVersion become available only through EndGetVirtualServerDetails.
        /// </summary>
        public System.IAsyncResult BeginGetVirtualServerDetails(System.Guid VirtualServerID, string VirtualServerName, string WebAppURL, ReplicationMode RepMode, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GetVirtualServerDetails", new object[] {
                        VirtualServerID,
                        VirtualServerName,
                        WebAppURL,
                        RepMode}, callback, asyncState);
        }
        
        /// <summary>
        /// Unpacks the same layout as the blocking form: the GUID at 0, WSSVersion at 1, RDCVersion
        /// at 2.
        /// </summary>
        public System.Guid EndGetVirtualServerDetails(System.IAsyncResult asyncResult, out SharePointMajorVersion WSSVersion, out uint RDCVersion) {
            object[] results = this.EndInvoke(asyncResult);
            WSSVersion = ((SharePointMajorVersion)(results[1]));
            RDCVersion = ((uint)(results[2]));
            return ((System.Guid)(results[0]));
        }
        
        /// <summary>
        /// Adds PassPhrase as an input and ReplicatorVersion as a third out value. MessageName
        /// GetVirtualServerDetails1 ties this overload to the Invoke string below, and its
        /// SOAPAction also ends in GetVirtualServerDetails1.
        /// </summary>
        [System.Web.Services.WebMethodAttribute(MessageName="GetVirtualServerDetails1")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/GetVirtualServerDetails1", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Guid GetVirtualServerDetails(System.Guid VirtualServerID, string VirtualServerName, string WebAppURL, ReplicationMode RepMode, out SharePointMajorVersion WSSVersion, out uint RDCVersion, out string ReplicatorVersion, string PassPhrase) {
            // PassPhrase is last in the signature, after three out parameters, yet it is the fifth
            // request entry because out parameters take no request slot. For example, the
            // eight-parameter signature yields a five-entry request and a four-entry result.
            object[] results = this.Invoke("GetVirtualServerDetails1", new object[] {
                        VirtualServerID,
                        VirtualServerName,
                        WebAppURL,
                        RepMode,
                        PassPhrase});
            // Result layout follows the order of the out parameters: 0 is the GUID, 1 is
            // WSSVersion, 2 is RDCVersion and 3 is ReplicatorVersion.
            WSSVersion = ((SharePointMajorVersion)(results[1]));
            RDCVersion = ((uint)(results[2]));
            ReplicatorVersion = ((string)(results[3]));
            return ((System.Guid)(results[0]));
        }
        
        /// <summary>
        /// PassPhrase comes directly before callback because Begin methods list only request
        /// values. A caller moving from the blocking form must not try to pass the out parameters
        /// here.
        /// </summary>
        public System.IAsyncResult BeginGetVirtualServerDetails1(System.Guid VirtualServerID, string VirtualServerName, string WebAppURL, ReplicationMode RepMode, string PassPhrase, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GetVirtualServerDetails1", new object[] {
                        VirtualServerID,
                        VirtualServerName,
                        WebAppURL,
                        RepMode,
                        PassPhrase}, callback, asyncState);
        }
        
        /// <summary>
        /// Returns all three out values plus the GUID from the four-entry result array, using the
        /// same indices as the blocking overload.
        /// </summary>
        public System.Guid EndGetVirtualServerDetails1(System.IAsyncResult asyncResult, out SharePointMajorVersion WSSVersion, out uint RDCVersion, out string ReplicatorVersion) {
            object[] results = this.EndInvoke(asyncResult);
            WSSVersion = ((SharePointMajorVersion)(results[1]));
            RDCVersion = ((uint)(results[2]));
            ReplicatorVersion = ((string)(results[3]));
            return ((System.Guid)(results[0]));
        }
        
        /// <summary>
        /// Sends the CurrentUser string and returns the string array the service answers with.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/GetVirtualServerSiteInfo", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string[] GetVirtualServerSiteInfo(string CurrentUser) {
            object[] results = this.Invoke("GetVirtualServerSiteInfo", new object[] {
                        CurrentUser});
            // The deserialized array reaches the caller without copying or checks, so its length
            // and contents are exactly what the response held.
            return ((string[])(results[0]));
        }
        
        /// <summary>
        /// Begin half of GetVirtualServerSiteInfo; the array arrives only through
        /// EndGetVirtualServerSiteInfo.
        /// </summary>
        public System.IAsyncResult BeginGetVirtualServerSiteInfo(string CurrentUser, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GetVirtualServerSiteInfo", new object[] {
                        CurrentUser}, callback, asyncState);
        }
        
        /// <summary>
        /// Casts index 0 to a string array in the same way as the blocking call; any fault from the
        /// request is thrown here.
        /// </summary>
        public string[] EndGetVirtualServerSiteInfo(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string[])(results[0]));
        }
        
        /// <summary>
        /// Same shape as GetVirtualServerSiteInfo, a user string in and a string array out, under
        /// its own SOAPAction and element names.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/GetVirtualServerWebSiteInfo", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string[] GetVirtualServerWebSiteInfo(string CurrentUser) {
            object[] results = this.Invoke("GetVirtualServerWebSiteInfo", new object[] {
                        CurrentUser});
            // Hands back the array from the response as is, with no filtering.
            return ((string[])(results[0]));
        }
        
        /// <summary>
        /// Begin half of GetVirtualServerWebSiteInfo; its IAsyncResult belongs with
        /// EndGetVirtualServerWebSiteInfo.
        /// </summary>
        public System.IAsyncResult BeginGetVirtualServerWebSiteInfo(string CurrentUser, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GetVirtualServerWebSiteInfo", new object[] {
                        CurrentUser}, callback, asyncState);
        }
        
        /// <summary>
        /// Completes the call and returns index 0 as a string array.
        /// </summary>
        public string[] EndGetVirtualServerWebSiteInfo(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string[])(results[0]));
        }
        
        /// <summary>
        /// The return attribute names the response element SiteID, so the serializer reads the GUID
        /// from an element of that name rather than the default name built from the method name.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/GetVirtualServerSingleSiteInfo", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("SiteID")]
        public System.Guid GetVirtualServerSingleSiteInfo(string SiteURL) {
            // SiteURL is the only request value, and the GUID comes back at index 0.
            object[] results = this.Invoke("GetVirtualServerSingleSiteInfo", new object[] {
                        SiteURL});
            return ((System.Guid)(results[0]));
        }
        
        /// <summary>
        /// Sends only SiteURL; the SiteID GUID comes back through
        /// EndGetVirtualServerSingleSiteInfo.
        /// </summary>
        public System.IAsyncResult BeginGetVirtualServerSingleSiteInfo(string SiteURL, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GetVirtualServerSingleSiteInfo", new object[] {
                        SiteURL}, callback, asyncState);
        }
        
        /// <summary>
        /// Reads the GUID from the element named SiteID, at index 0.
        /// </summary>
        public System.Guid EndGetVirtualServerSingleSiteInfo(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((System.Guid)(results[0]));
        }
        
        /// <summary>
        /// The return is also named SiteID on the wire, with WebID and WebTitle as out values.
        /// CurrentUser and WebURL are the only two inputs sent.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/GetVirtualServerSingleWebSiteInfo", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [return: System.Xml.Serialization.XmlElementAttribute("SiteID")]
        public System.Guid GetVirtualServerSingleWebSiteInfo(string CurrentUser, string WebURL, out System.Guid WebID, out string WebTitle) {
            // A two-entry request, because the out parameters WebID and WebTitle are excluded.
            object[] results = this.Invoke("GetVirtualServerSingleWebSiteInfo", new object[] {
                        CurrentUser,
                        WebURL});
            // WebID is at index 1 and WebTitle at index 2, following the order of the out
            // parameters; the SiteID return sits at 0.
            WebID = ((System.Guid)(results[1]));
            WebTitle = ((string)(results[2]));
            return ((System.Guid)(results[0]));
        }
        
        /// <summary>
        /// Sends CurrentUser and WebURL only; SiteID, WebID and WebTitle are all collected from the
        /// End method.
        /// </summary>
        public System.IAsyncResult BeginGetVirtualServerSingleWebSiteInfo(string CurrentUser, string WebURL, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("GetVirtualServerSingleWebSiteInfo", new object[] {
                        CurrentUser,
                        WebURL}, callback, asyncState);
        }
        
        /// <summary>
        /// Fills WebID and WebTitle from indices 1 and 2 before returning the SiteID GUID from
        /// index 0.
        /// </summary>
        public System.Guid EndGetVirtualServerSingleWebSiteInfo(System.IAsyncResult asyncResult, out System.Guid WebID, out string WebTitle) {
            object[] results = this.EndInvoke(asyncResult);
            WebID = ((System.Guid)(results[1]));
            WebTitle = ((string)(results[2]));
            return ((System.Guid)(results[0]));
        }
        
        /// <summary>
        /// Sends one server GUID and returns PackageInfo objects deserialized from the response
        /// wrapper.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/CheckForNewReplicationPackages", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public Lorvevex.Replicator.Utilities.PackageInfo[] CheckForNewReplicationPackages(System.Guid PublishServerID) {
            object[] results = this.Invoke("CheckForNewReplicationPackages", new object[] {
                        PublishServerID});
            // The cast relies on the serializer having built a PackageInfo array for the return
            // element. Its contents and length are whatever the service returned.
            return ((Lorvevex.Replicator.Utilities.PackageInfo[])(results[0]));
        }
        
        /// <summary>
        /// Begin half of CheckForNewReplicationPackages; only the server GUID is sent.
        /// </summary>
        public System.IAsyncResult BeginCheckForNewReplicationPackages(System.Guid PublishServerID, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("CheckForNewReplicationPackages", new object[] {
                        PublishServerID}, callback, asyncState);
        }
        
        /// <summary>
        /// Completes the call and returns the PackageInfo array from index 0.
        /// </summary>
        public Lorvevex.Replicator.Utilities.PackageInfo[] EndCheckForNewReplicationPackages(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((Lorvevex.Replicator.Utilities.PackageInfo[])(results[0]));
        }
        
        /// <summary>
        /// Same request and response shape as CheckForNewReplicationPackages, one GUID in and a
        /// PackageInfo array out, but under its own SOAPAction.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/RetrievePackageStatus", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public Lorvevex.Replicator.Utilities.PackageInfo[] RetrievePackageStatus(System.Guid PublishServerID) {
            object[] results = this.Invoke("RetrievePackageStatus", new object[] {
                        PublishServerID});
            return ((Lorvevex.Replicator.Utilities.PackageInfo[])(results[0]));
        }
        
        /// <summary>
        /// Begin half of RetrievePackageStatus; its IAsyncResult must go to
        /// EndRetrievePackageStatus.
        /// </summary>
        public System.IAsyncResult BeginRetrievePackageStatus(System.Guid PublishServerID, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("RetrievePackageStatus", new object[] {
                        PublishServerID}, callback, asyncState);
        }
        
        /// <summary>
        /// Completes the status request and returns the PackageInfo array from index 0.
        /// </summary>
        public Lorvevex.Replicator.Utilities.PackageInfo[] EndRetrievePackageStatus(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((Lorvevex.Replicator.Utilities.PackageInfo[])(results[0]));
        }
        
        /// <summary>
        /// Base overload with eleven request values and no return value. Each later
        /// NewReplicationPackage overload extends this list, and each has its own MessageName and
        /// wire names.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/NewReplicationPackage", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void NewReplicationPackage(string ServerName, System.Guid SiteID, System.Guid WebID, System.Guid PackageID, string Name, System.Guid PublishServerID, string ReplicatorVersion, bool UploadPackage, ReplicationPackageState PackageState, long TotalPackageSize, long FileCRC) {
            // Because the operation is void, Invoke's result array is discarded. A SOAP fault
            // still throws out of Invoke, so a normal return means the request completed without a
            // fault.
            this.Invoke("NewReplicationPackage", new object[] {
                        ServerName,
                        SiteID,
                        WebID,
                        PackageID,
                        Name,
                        PublishServerID,
                        ReplicatorVersion,
                        UploadPackage,
                        PackageState,
                        TotalPackageSize,
                        FileCRC});
        }
        
        /// <summary>
        /// Sends the same eleven values in the same order. Completion and any fault come back only
        /// through EndNewReplicationPackage.
        /// </summary>
        public System.IAsyncResult BeginNewReplicationPackage(string ServerName, System.Guid SiteID, System.Guid WebID, System.Guid PackageID, string Name, System.Guid PublishServerID, string ReplicatorVersion, bool UploadPackage, ReplicationPackageState PackageState, long TotalPackageSize, long FileCRC, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("NewReplicationPackage", new object[] {
                        ServerName,
                        SiteID,
                        WebID,
                        PackageID,
                        Name,
                        PublishServerID,
                        ReplicatorVersion,
                        UploadPackage,
                        PackageState,
                        TotalPackageSize,
                        FileCRC}, callback, asyncState);
        }
        
        /// <summary>
        /// Returns nothing, but it is the only place a fault from the asynchronous request
        /// surfaces, so it must still be called.
        /// </summary>
        public void EndNewReplicationPackage(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        /// <summary>
        /// Adds DestinationURL right after ServerName, giving twelve values. The client message
        /// name is NewReplicationPackage1, while the SOAPAction and request element use
        /// NewReplicationPackage2 and the response element is NewReplicationPackage2Response. The
        /// Invoke string follows the MessageName, and the wire names are what the server sees.
        /// </summary>
        [System.Web.Services.WebMethodAttribute(MessageName="NewReplicationPackage1")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/NewReplicationPackage2", RequestElementName="NewReplicationPackage2", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseElementName="NewReplicationPackage2Response", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void NewReplicationPackage(string ServerName, string DestinationURL, System.Guid SiteID, System.Guid WebID, System.Guid PackageID, string Name, System.Guid PublishServerID, string ReplicatorVersion, bool UploadPackage, ReplicationPackageState PackageState, long TotalPackageSize, long FileCRC) {
            // Twelve entries; DestinationURL is second, so every later value sits one position
            // further along than in the base overload.
            this.Invoke("NewReplicationPackage1", new object[] {
                        ServerName,
                        DestinationURL,
                        SiteID,
                        WebID,
                        PackageID,
                        Name,
                        PublishServerID,
                        ReplicatorVersion,
                        UploadPackage,
                        PackageState,
                        TotalPackageSize,
                        FileCRC});
        }
        
        /// <summary>
        /// Passes the twelve values under the client name NewReplicationPackage1, so the request
        /// goes out with the NewReplicationPackage2 wire names from the attribute above.
        /// </summary>
        public System.IAsyncResult BeginNewReplicationPackage1(string ServerName, string DestinationURL, System.Guid SiteID, System.Guid WebID, System.Guid PackageID, string Name, System.Guid PublishServerID, string ReplicatorVersion, bool UploadPackage, ReplicationPackageState PackageState, long TotalPackageSize, long FileCRC, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("NewReplicationPackage1", new object[] {
                        ServerName,
                        DestinationURL,
                        SiteID,
                        WebID,
                        PackageID,
                        Name,
                        PublishServerID,
                        ReplicatorVersion,
                        UploadPackage,
                        PackageState,
                        TotalPackageSize,
                        FileCRC}, callback, asyncState);
        }
        
        /// <summary>
        /// Collects completion or a fault for the twelve-value overload; nothing is returned.
        /// </summary>
        public void EndNewReplicationPackage1(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        /// <summary>
        /// Adds QueueSetName at the end, giving thirteen values. The client name
        /// NewReplicationPackage2 maps to the wire name NewReplicationPackage3, the same one-step
        /// offset as the overload above.
        /// </summary>
        [System.Web.Services.WebMethodAttribute(MessageName="NewReplicationPackage2")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/NewReplicationPackage3", RequestElementName="NewReplicationPackage3", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseElementName="NewReplicationPackage3Response", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void NewReplicationPackage(string ServerName, string DestinationURL, System.Guid SiteID, System.Guid WebID, System.Guid PackageID, string Name, System.Guid PublishServerID, string ReplicatorVersion, bool UploadPackage, ReplicationPackageState PackageState, long TotalPackageSize, long FileCRC, string QueueSetName) {
            // Thirteen entries, identical to the twelve-value request with QueueSetName appended
            // last.
            this.Invoke("NewReplicationPackage2", new object[] {
                        ServerName,
                        DestinationURL,
                        SiteID,
                        WebID,
                        PackageID,
                        Name,
                        PublishServerID,
                        ReplicatorVersion,
                        UploadPackage,
                        PackageState,
                        TotalPackageSize,
                        FileCRC,
                        QueueSetName});
        }
        
        /// <summary>
        /// Begin form of the thirteen-value overload; it must be paired with
        /// EndNewReplicationPackage2.
        /// </summary>
        public System.IAsyncResult BeginNewReplicationPackage2(string ServerName, string DestinationURL, System.Guid SiteID, System.Guid WebID, System.Guid PackageID, string Name, System.Guid PublishServerID, string ReplicatorVersion, bool UploadPackage, ReplicationPackageState PackageState, long TotalPackageSize, long FileCRC, string QueueSetName, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("NewReplicationPackage2", new object[] {
                        ServerName,
                        DestinationURL,
                        SiteID,
                        WebID,
                        PackageID,
                        Name,
                        PublishServerID,
                        ReplicatorVersion,
                        UploadPackage,
                        PackageState,
                        TotalPackageSize,
                        FileCRC,
                        QueueSetName}, callback, asyncState);
        }
        
        /// <summary>
        /// Completion only; a fault from the QueueSetName request is thrown here.
        /// </summary>
        public void EndNewReplicationPackage2(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        /// <summary>
        /// Adds ID between DestinationURL and SiteID, giving fourteen values. The client name
        /// NewReplicationPackage3 maps to the wire name NewReplicationPackage4.
        /// </summary>
        [System.Web.Services.WebMethodAttribute(MessageName="NewReplicationPackage3")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/NewReplicationPackage4", RequestElementName="NewReplicationPackage4", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseElementName="NewReplicationPackage4Response", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void NewReplicationPackage(string ServerName, string DestinationURL, System.Guid ID, System.Guid SiteID, System.Guid WebID, System.Guid PackageID, string Name, System.Guid PublishServerID, string ReplicatorVersion, bool UploadPackage, ReplicationPackageState PackageState, long TotalPackageSize, long FileCRC, string QueueSetName) {
            // ID is third, so SiteID moves to fourth. Callers moving from the thirteen-value
            // overload must supply ID in that slot, not at the end.
            this.Invoke("NewReplicationPackage3", new object[] {
                        ServerName,
                        DestinationURL,
                        ID,
                        SiteID,
                        WebID,
                        PackageID,
                        Name,
                        PublishServerID,
                        ReplicatorVersion,
                        UploadPackage,
                        PackageState,
                        TotalPackageSize,
                        FileCRC,
                        QueueSetName});
        }
        
        /// <summary>
        /// Fourteen request values in the same order as the blocking call, under the client name
        /// NewReplicationPackage3.
        /// </summary>
        public System.IAsyncResult BeginNewReplicationPackage3(string ServerName, string DestinationURL, System.Guid ID, System.Guid SiteID, System.Guid WebID, System.Guid PackageID, string Name, System.Guid PublishServerID, string ReplicatorVersion, bool UploadPackage, ReplicationPackageState PackageState, long TotalPackageSize, long FileCRC, string QueueSetName, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("NewReplicationPackage3", new object[] {
                        ServerName,
                        DestinationURL,
                        ID,
                        SiteID,
                        WebID,
                        PackageID,
                        Name,
                        PublishServerID,
                        ReplicatorVersion,
                        UploadPackage,
                        PackageState,
                        TotalPackageSize,
                        FileCRC,
                        QueueSetName}, callback, asyncState);
        }
        
        /// <summary>
        /// Ends the fourteen-value call; nothing is returned.
        /// </summary>
        public void EndNewReplicationPackage3(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        /// <summary>
        /// Adds ClassificationId at the end, giving fifteen values. The client name
        /// NewReplicationPackage4 maps to the wire name NewReplicationPackage5.
        /// </summary>
        [System.Web.Services.WebMethodAttribute(MessageName="NewReplicationPackage4")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/NewReplicationPackage5", RequestElementName="NewReplicationPackage5", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseElementName="NewReplicationPackage5Response", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void NewReplicationPackage(string ServerName, string DestinationURL, System.Guid ID, System.Guid SiteID, System.Guid WebID, System.Guid PackageID, string Name, System.Guid PublishServerID, string ReplicatorVersion, bool UploadPackage, ReplicationPackageState PackageState, long TotalPackageSize, long FileCRC, string QueueSetName, int ClassificationId) {
            // Fifteen entries, with the int ClassificationId appended after QueueSetName.
            this.Invoke("NewReplicationPackage4", new object[] {
                        ServerName,
                        DestinationURL,
                        ID,
                        SiteID,
                        WebID,
                        PackageID,
                        Name,
                        PublishServerID,
                        ReplicatorVersion,
                        UploadPackage,
                        PackageState,
                        TotalPackageSize,
                        FileCRC,
                        QueueSetName,
                        ClassificationId});
        }
        
        /// <summary>
        /// Begin form of the fifteen-value overload; it must be paired with
        /// EndNewReplicationPackage4.
        /// </summary>
        public System.IAsyncResult BeginNewReplicationPackage4(string ServerName, string DestinationURL, System.Guid ID, System.Guid SiteID, System.Guid WebID, System.Guid PackageID, string Name, System.Guid PublishServerID, string ReplicatorVersion, bool UploadPackage, ReplicationPackageState PackageState, long TotalPackageSize, long FileCRC, string QueueSetName, int ClassificationId, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("NewReplicationPackage4", new object[] {
                        ServerName,
                        DestinationURL,
                        ID,
                        SiteID,
                        WebID,
                        PackageID,
                        Name,
                        PublishServerID,
                        ReplicatorVersion,
                        UploadPackage,
                        PackageState,
                        TotalPackageSize,
                        FileCRC,
                        QueueSetName,
                        ClassificationId}, callback, asyncState);
        }
        
        /// <summary>
        /// Completion only for the ClassificationId overload.
        /// </summary>
        public void EndNewReplicationPackage4(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        /// <summary>
        /// Adds SequenceKey and SequenceNumber at the end, giving seventeen values. The client name
        /// NewReplicationPackage5 maps to the wire name NewReplicationPackage6, the last in the
        /// series.
        /// </summary>
        [System.Web.Services.WebMethodAttribute(MessageName="NewReplicationPackage5")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/NewReplicationPackage6", RequestElementName="NewReplicationPackage6", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseElementName="NewReplicationPackage6Response", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void NewReplicationPackage(string ServerName, string DestinationURL, System.Guid ID, System.Guid SiteID, System.Guid WebID, System.Guid PackageID, string Name, System.Guid PublishServerID, string ReplicatorVersion, bool UploadPackage, ReplicationPackageState PackageState, long TotalPackageSize, long FileCRC, string QueueSetName, int ClassificationId, string SequenceKey, long SequenceNumber) {
            // Seventeen entries; the sequence pair follows ClassificationId, with the string key
            // before the long number, as in the signature.
            this.Invoke("NewReplicationPackage5", new object[] {
                        ServerName,
                        DestinationURL,
                        ID,
                        SiteID,
                        WebID,
                        PackageID,
                        Name,
                        PublishServerID,
                        ReplicatorVersion,
                        UploadPackage,
                        PackageState,
                        TotalPackageSize,
                        FileCRC,
                        QueueSetName,
                        ClassificationId,
                        SequenceKey,
                        SequenceNumber});
        }
        
        /// <summary>
        /// Begin form of the seventeen-value overload, under the client name
        /// NewReplicationPackage5.
        /// </summary>
        public System.IAsyncResult BeginNewReplicationPackage5(string ServerName, string DestinationURL, System.Guid ID, System.Guid SiteID, System.Guid WebID, System.Guid PackageID, string Name, System.Guid PublishServerID, string ReplicatorVersion, bool UploadPackage, ReplicationPackageState PackageState, long TotalPackageSize, long FileCRC, string QueueSetName, int ClassificationId, string SequenceKey, long SequenceNumber, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("NewReplicationPackage5", new object[] {
                        ServerName,
                        DestinationURL,
                        ID,
                        SiteID,
                        WebID,
                        PackageID,
                        Name,
                        PublishServerID,
                        ReplicatorVersion,
                        UploadPackage,
                        PackageState,
                        TotalPackageSize,
                        FileCRC,
                        QueueSetName,
                        ClassificationId,
                        SequenceKey,
                        SequenceNumber}, callback, asyncState);
        }
        
        /// <summary>
        /// Completion only; any fault from the sequence-numbered request appears here.
        /// </summary>
        public void EndNewReplicationPackage5(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        /// <summary>
        /// Sends a package GUID and an error text, and returns the service's boolean answer;
        /// nothing on the client decides that value.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/PackageError", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool PackageError(System.Guid PackageID, string ErrorMessage) {
            // A two-entry request: PackageID, then ErrorMessage.
            object[] results = this.Invoke("PackageError", new object[] {
                        PackageID,
                        ErrorMessage});
            return ((bool)(results[0]));
        }
        
        /// <summary>
        /// Begin half of PackageError; the boolean is read in EndPackageError.
        /// </summary>
        public System.IAsyncResult BeginPackageError(System.Guid PackageID, string ErrorMessage, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("PackageError", new object[] {
                        PackageID,
                        ErrorMessage}, callback, asyncState);
        }
        
        /// <summary>
        /// Reads the boolean at index 0 once the error report completes.
        /// </summary>
        public bool EndPackageError(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        /// <summary>
        /// Reports a package GUID with a timestamp; the boolean reply comes from the service.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/PackageDownloadStarted", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool PackageDownloadStarted(System.Guid PackageID, System.DateTime DownloadStartedDateTime) {
            // The DateTime is serialized by the XML serializer as a timestamp element next to
            // PackageID.
            object[] results = this.Invoke("PackageDownloadStarted", new object[] {
                        PackageID,
                        DownloadStartedDateTime});
            return ((bool)(results[0]));
        }
        
        /// <summary>
        /// Begin half of PackageDownloadStarted, sending the same two values.
        /// </summary>
        public System.IAsyncResult BeginPackageDownloadStarted(System.Guid PackageID, System.DateTime DownloadStartedDateTime, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("PackageDownloadStarted", new object[] {
                        PackageID,
                        DownloadStartedDateTime}, callback, asyncState);
        }
        
        /// <summary>
        /// Returns the boolean from index 0 of the completed call.
        /// </summary>
        public bool EndPackageDownloadStarted(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        /// <summary>
        /// Takes the same two values as PackageDownloadStarted, including the parameter name
        /// DownloadStartedDateTime, so the timestamp travels under that element name for this
        /// operation too.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/PackageDownloadCompleted", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool PackageDownloadCompleted(System.Guid PackageID, System.DateTime DownloadStartedDateTime) {
            // The request body is built like PackageDownloadStarted's but under this operation's
            // own SOAPAction and wrapper element.
            object[] results = this.Invoke("PackageDownloadCompleted", new object[] {
                        PackageID,
                        DownloadStartedDateTime});
            return ((bool)(results[0]));
        }
        
        /// <summary>
        /// Begin half of PackageDownloadCompleted; its IAsyncResult must go to
        /// EndPackageDownloadCompleted.
        /// </summary>
        public System.IAsyncResult BeginPackageDownloadCompleted(System.Guid PackageID, System.DateTime DownloadStartedDateTime, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("PackageDownloadCompleted", new object[] {
                        PackageID,
                        DownloadStartedDateTime}, callback, asyncState);
        }
        
        /// <summary>
        /// Reads the boolean answer from index 0.
        /// </summary>
        public bool EndPackageDownloadCompleted(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        /// <summary>
        /// Sends a package GUID, a timestamp and a status text, and returns the service's boolean.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/PackageWaiting", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool PackageWaiting(System.Guid PackageID, System.DateTime DateTime, string StatusMessage) {
            // Three entries in signature order: PackageID, DateTime, StatusMessage.
            object[] results = this.Invoke("PackageWaiting", new object[] {
                        PackageID,
                        DateTime,
                        StatusMessage});
            return ((bool)(results[0]));
        }
        
        /// <summary>
        /// Begin half of PackageWaiting, with the same three values.
        /// </summary>
        public System.IAsyncResult BeginPackageWaiting(System.Guid PackageID, System.DateTime DateTime, string StatusMessage, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("PackageWaiting", new object[] {
                        PackageID,
                        DateTime,
                        StatusMessage}, callback, asyncState);
        }
        
        /// <summary>
        /// Completes the call and reads the boolean at index 0.
        /// </summary>
        public bool EndPackageWaiting(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        /// <summary>
        /// Same three values as PackageWaiting plus FileCRC as a fourth, long value.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/PackageWaitingForData", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool PackageWaitingForData(System.Guid PackageID, System.DateTime DateTime, string StatusMessage, long FileCRC) {
            // FileCRC is last, after StatusMessage, matching the signature.
            object[] results = this.Invoke("PackageWaitingForData", new object[] {
                        PackageID,
                        DateTime,
                        StatusMessage,
                        FileCRC});
            return ((bool)(results[0]));
        }
        
        /// <summary>
        /// Begin half of PackageWaitingForData, with four request values.
        /// </summary>
        public System.IAsyncResult BeginPackageWaitingForData(System.Guid PackageID, System.DateTime DateTime, string StatusMessage, long FileCRC, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("PackageWaitingForData", new object[] {
                        PackageID,
                        DateTime,
                        StatusMessage,
                        FileCRC}, callback, asyncState);
        }
        
        /// <summary>
        /// Reads the boolean at index 0 once the call finishes.
        /// </summary>
        public bool EndPackageWaitingForData(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        /// <summary>
        /// Sends the package GUID, the upload flag and FileCRC with no return value, so success is
        /// known only when no exception is thrown.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/TransferDataBlocks", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void TransferDataBlocks(System.Guid PackageID, bool UploadPackage, long FileCRC) {
            this.Invoke("TransferDataBlocks", new object[] {
                        PackageID,
                        UploadPackage,
                        FileCRC});
        }
        
        /// <summary>
        /// Begin half of TransferDataBlocks, sending the same three values.
        /// </summary>
        public System.IAsyncResult BeginTransferDataBlocks(System.Guid PackageID, bool UploadPackage, long FileCRC, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("TransferDataBlocks", new object[] {
                        PackageID,
                        UploadPackage,
                        FileCRC}, callback, asyncState);
        }
        
        /// <summary>
        /// The only place a fault from the asynchronous transfer request is raised.
        /// </summary>
        public void EndTransferDataBlocks(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
        
        /// <summary>
        /// Sends a package GUID and a timestamp, and returns the service's boolean.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/PackageReadyToProcess", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool PackageReadyToProcess(System.Guid PackageID, System.DateTime DateTime) {
            object[] results = this.Invoke("PackageReadyToProcess", new object[] {
                        PackageID,
                        DateTime});
            return ((bool)(results[0]));
        }
        
        /// <summary>
        /// Begin half of PackageReadyToProcess.
        /// </summary>
        public System.IAsyncResult BeginPackageReadyToProcess(System.Guid PackageID, System.DateTime DateTime, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("PackageReadyToProcess", new object[] {
                        PackageID,
                        DateTime}, callback, asyncState);
        }
        
        /// <summary>
        /// Reads the boolean at index 0.
        /// </summary>
        public bool EndPackageReadyToProcess(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        /// <summary>
        /// Sends a package GUID with the timestamp parameter Time, which is also the element name
        /// the serializer uses, and returns the service's boolean.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/ApplyingPackage", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool ApplyingPackage(System.Guid PackageID, System.DateTime Time) {
            object[] results = this.Invoke("ApplyingPackage", new object[] {
                        PackageID,
                        Time});
            return ((bool)(results[0]));
        }
        
        /// <summary>
        /// Begin half of ApplyingPackage; pair it with EndApplyingPackage.
        /// </summary>
        public System.IAsyncResult BeginApplyingPackage(System.Guid PackageID, System.DateTime Time, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ApplyingPackage", new object[] {
                        PackageID,
                        Time}, callback, asyncState);
        }
        
        /// <summary>
        /// Returns the boolean from the completed call.
        /// </summary>
        public bool EndApplyingPackage(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        /// <summary>
        /// Takes the same four values in the same order as PackageApplied; the two operations
        /// differ only in SOAPAction and wrapper element names.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/PackageAppliedWithErrors", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool PackageAppliedWithErrors(System.Guid PackageID, System.DateTime CompletionDateTime, bool ContainsConflict, string Status) {
            // Four entries: PackageID, CompletionDateTime, ContainsConflict, Status.
            object[] results = this.Invoke("PackageAppliedWithErrors", new object[] {
                        PackageID,
                        CompletionDateTime,
                        ContainsConflict,
                        Status});
            return ((bool)(results[0]));
        }
        
        /// <summary>
        /// Begin half of PackageAppliedWithErrors.
        /// </summary>
        public System.IAsyncResult BeginPackageAppliedWithErrors(System.Guid PackageID, System.DateTime CompletionDateTime, bool ContainsConflict, string Status, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("PackageAppliedWithErrors", new object[] {
                        PackageID,
                        CompletionDateTime,
                        ContainsConflict,
                        Status}, callback, asyncState);
        }
        
        /// <summary>
        /// Reads the boolean at index 0.
        /// </summary>
        public bool EndPackageAppliedWithErrors(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        /// <summary>
        /// Same parameter list as PackageAppliedWithErrors, sent under its own operation name.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/PackageApplied", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public bool PackageApplied(System.Guid PackageID, System.DateTime CompletionDateTime, bool ContainsConflict, string Status) {
            // Same four-entry request layout as the with-errors variant.
            object[] results = this.Invoke("PackageApplied", new object[] {
                        PackageID,
                        CompletionDateTime,
                        ContainsConflict,
                        Status});
            return ((bool)(results[0]));
        }
        
        /// <summary>
        /// Begin half of PackageApplied; its IAsyncResult must not be passed to
        /// EndPackageAppliedWithErrors.
        /// </summary>
        public System.IAsyncResult BeginPackageApplied(System.Guid PackageID, System.DateTime CompletionDateTime, bool ContainsConflict, string Status, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("PackageApplied", new object[] {
                        PackageID,
                        CompletionDateTime,
                        ContainsConflict,
                        Status}, callback, asyncState);
        }
        
        /// <summary>
        /// Reads the boolean answer at index 0.
        /// </summary>
        public bool EndPackageApplied(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((bool)(results[0]));
        }
        
        /// <summary>
        /// Sends five request values and returns a ReplicationReport deserialized from the
        /// response.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/BuildReplicationReport", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public ReplicationReport BuildReplicationReport(string SiteURL, System.Guid SiteID, System.Guid WebID, System.Guid ReplicationObjectID, string ListName) {
            // Request order is SiteURL, SiteID, WebID, ReplicationObjectID, ListName, as in the
            // signature.
            object[] results = this.Invoke("BuildReplicationReport", new object[] {
                        SiteURL,
                        SiteID,
                        WebID,
                        ReplicationObjectID,
                        ListName});
            return ((ReplicationReport)(results[0]));
        }
        
        /// <summary>
        /// Begin half of the five-value report request.
        /// </summary>
        public System.IAsyncResult BeginBuildReplicationReport(string SiteURL, System.Guid SiteID, System.Guid WebID, System.Guid ReplicationObjectID, string ListName, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("BuildReplicationReport", new object[] {
                        SiteURL,
                        SiteID,
                        WebID,
                        ReplicationObjectID,
                        ListName}, callback, asyncState);
        }
        
        /// <summary>
        /// Casts index 0 to ReplicationReport once the report call completes.
        /// </summary>
        public ReplicationReport EndBuildReplicationReport(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((ReplicationReport)(results[0]));
        }
        
        /// <summary>
        /// Adds ListRelativeURL and OnlySpecifiedFolder after ListName, giving seven values. Here
        /// the MessageName and the SOAPAction both end in BuildReplicationReport1, with no separate
        /// request element name set.
        /// </summary>
        [System.Web.Services.WebMethodAttribute(MessageName="BuildReplicationReport1")]
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/BuildReplicationReport1", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public ReplicationReport BuildReplicationReport(string SiteURL, System.Guid SiteID, System.Guid WebID, System.Guid ReplicationObjectID, string ListName, string ListRelativeURL, bool OnlySpecifiedFolder) {
            // The first five entries match the base overload, and the two new values are appended
            // in signature order.
            object[] results = this.Invoke("BuildReplicationReport1", new object[] {
                        SiteURL,
                        SiteID,
                        WebID,
                        ReplicationObjectID,
                        ListName,
                        ListRelativeURL,
                        OnlySpecifiedFolder});
            return ((ReplicationReport)(results[0]));
        }
        
        /// <summary>
        /// Begin form of the seven-value report; it must be paired with EndBuildReplicationReport1.
        /// </summary>
        public System.IAsyncResult BeginBuildReplicationReport1(string SiteURL, System.Guid SiteID, System.Guid WebID, System.Guid ReplicationObjectID, string ListName, string ListRelativeURL, bool OnlySpecifiedFolder, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("BuildReplicationReport1", new object[] {
                        SiteURL,
                        SiteID,
                        WebID,
                        ReplicationObjectID,
                        ListName,
                        ListRelativeURL,
                        OnlySpecifiedFolder}, callback, asyncState);
        }
        
        /// <summary>
        /// Returns the ReplicationReport from index 0 of the seven-value call.
        /// </summary>
        public ReplicationReport EndBuildReplicationReport1(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((ReplicationReport)(results[0]));
        }
        
        /// <summary>
        /// Sends SiteID, WebID and a Url string, and returns the GUID the service maps them to.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/RetrieveMapID", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public System.Guid RetrieveMapID(System.Guid SiteID, System.Guid WebID, string Url) {
            // Three entries in signature order; the GUID answer comes back at index 0.
            object[] results = this.Invoke("RetrieveMapID", new object[] {
                        SiteID,
                        WebID,
                        Url});
            return ((System.Guid)(results[0]));
        }
        
        /// <summary>
        /// Begin half of RetrieveMapID.
        /// </summary>
        public System.IAsyncResult BeginRetrieveMapID(System.Guid SiteID, System.Guid WebID, string Url, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("RetrieveMapID", new object[] {
                        SiteID,
                        WebID,
                        Url}, callback, asyncState);
        }
        
        /// <summary>
        /// Reads the GUID from index 0.
        /// </summary>
        public System.Guid EndRetrieveMapID(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((System.Guid)(results[0]));
        }
        
        /// <summary>
        /// Sends a server name and the PublishServerID and returns nothing, so a call that returns
        /// normally completed without a SOAP fault, and any failure arrives as an exception.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://lorvevex.com/ReplicatorForSharePoint/VerifyConnection", RequestNamespace="http://lorvevex.com/ReplicatorForSharePoint/", ResponseNamespace="http://lorvevex.com/ReplicatorForSharePoint/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public void VerifyConnection(string ServerName, System.Guid PublishServerID) {
            this.Invoke("VerifyConnection", new object[] {
                        ServerName,
                        PublishServerID});
        }
        
        /// <summary>
        /// Begin half of VerifyConnection, sending the same two values.
        /// </summary>
        public System.IAsyncResult BeginVerifyConnection(string ServerName, System.Guid PublishServerID, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("VerifyConnection", new object[] {
                        ServerName,
                        PublishServerID}, callback, asyncState);
        }
        
        /// <summary>
        /// Completes the check; a fault from the server is raised here.
        /// </summary>
        public void EndVerifyConnection(System.IAsyncResult asyncResult) {
            this.EndInvoke(asyncResult);
        }
    }
}
