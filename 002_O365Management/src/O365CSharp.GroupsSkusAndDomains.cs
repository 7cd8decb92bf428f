using System;
using System.Collections;
using System.Reflection;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Text;
using System.Collections.Generic;
using System.Threading;

namespace O365Management
{
	/**
	 * Class associated with O365 product component.
	 ***/
	public partial class O365CSharp : MarshalByRefObject
	{

		private  List<Hashtable> runScriptParallely(string script, ArrayList mailboxList){

			List<Hashtable> psObjList = new List<Hashtable>();

			try{
				PowerShell powerShellObj = null;
				// Builds two pipelines from one script: the first on the shared Exchange Online
				// pool, the second on a private one-runspace pool with its own imported session.
				// Each entry holds "psObj" and "asyncResult", so the caller must end, stop and
				// dispose them; the method itself never waits for completion.
				for(int i = 0; i < 2; i++) {
					PSDataCollection<PSObject> outputCollection = new PSDataCollection<PSObject>();
					// Both pipelines feed the same DataAdded handler, so output from the two runs
					// may arrive interleaved.
					outputCollection.DataAdded += new EventHandler<DataAddedEventArgs>(outputCollection_DataAdded);

					powerShellObj = PowerShell.Create();

					if(i==0){
						powerShellObj.RunspacePool = exchangeOnlineRunspace;
					}else{
						// A separate pool holding exactly one runspace gives the second run its
						// own remote session instead of sharing the cached Exchange Online one.
						InitialSessionState sessionState = InitialSessionState.CreateDefault();
						RunspacePool pool = RunspaceFactory.CreateRunspacePool(sessionState);

						pool.SetMinRunspaces(1);
						pool.SetMaxRunspaces(1);
						pool.Open();

						powerShellObj.RunspacePool = pool;

						bool isPSSession = createAndImportPSSession(powerShellObj,tenantId, tenantPass, false, azureEnv, connectionUri, isProxyConfigured, isProxyAutoConfigUrlNotFound);
						log("is pssession import success = " + isPSSession);
						// If the import fails, the private pool is torn down and the loop ends, so
						// the caller receives only the first pipeline's entry.
						if (!isPSSession){
							powerShellObj.Dispose();
							pool.Dispose();
							break;
						}

						// Appended only for the private pool, so the session it imported is
						// removed when its script ends. The shared pool's session is left open for
						// later reports.
						script += "Remove-PSSession -Session (Get-PSSession);";
					}

					powerShellObj.AddScript(script);
					// The mailbox list becomes the script's first positional argument, and both
					// pipelines receive the same list.
					powerShellObj.AddArgument(mailboxList);


					Hashtable psCollection = new Hashtable();
					psCollection["psObj"] = powerShellObj;
					// An exception after the first BeginInvoke is only logged, so the returned
					// list can hold a pipeline that is still running.
					psCollection["asyncResult"] = powerShellObj.BeginInvoke<PSObject, PSObject>(null,outputCollection);
					psObjList.Add(psCollection);
				}

			}catch(Exception e){
				log("Exception in runscriptparallely in csharp: " + e);
			}

			return psObjList;
		}

		/**
		 * gets the Office 365 Groups
		 * returns the ',' delimeted Group list
		 **/
		public string getO365Groups(){
			StringBuilder sb = new StringBuilder();
			try{
				PowerShell powerShellObj = PowerShell.Create();
				powerShellObj.RunspacePool = powerShellRunspacePool;
				powerShellObj.AddCommand((string)commandList["GET_GROUP"]);
				powerShellObj.AddParameter("All");
				sb = runO365Report(powerShellObj, false);
				
				log("Returning from geto365Allgroups..");
			}catch(Exception e) {
				log("Exception in getO365Groups in csharp: " + e);
				sb.Append(e.Message);
			}
			return sb.ToString();
		}


		/** 
		 * gets the O365 Other reports – Terminated Employees, Inactive Exchange Online Users, Inactive Lync Online Users, Inactive Sharepoint Online Users.
		 * Returns the csv delimeted inactive users string
		 **/
		public string getO365OtherReports(int filter, bool isDirSyncEnabled)
		{
			DateTime startTime = DateTime.Now;
			isExchOnlineReport = true;
			string script = "";

			// Filters 0 and 1 are served by the inactive-users report with modes 1 and 2. Any
			// value other than 2 falls through to the shared-mailbox permission script.
			if(filter == 0){
				return getO365InactiveUsers(0, isDirSyncEnabled, 1); 
			}else if(filter == 1) {
				return getO365InactiveUsers(0, isDirSyncEnabled, 2);
			}else{

				StringBuilder sb = new StringBuilder();

				// When no Exchange Online pool can be obtained, a message key is returned in place
				// of report data.
				if(getExchangeOnlineRunspace() == null)
				{
					sb.Append("admp.reports.common.text.no_data_exchange_online_found"); 
					return sb.ToString();
				}else{
					// The cached pool is locked for the whole run, so only one of these reports
					// uses it at a time.
					lock(exchangeOnlineRunspace){

						PowerShell powerShellObj = PowerShell.Create();
						powerShellObj.RunspacePool = exchangeOnlineRunspace;

						if(filter == 2){

							string expandStr = "Guid, ServerName, Database, DisplayName, ExternalDirectoryObjectId; ";
							// Invoke-Command runs the cmdlet inside the imported remote session
							// (Get-PSSession), so the script only needs that session to exist in
							// the pool.
							script = "$templist =Invoke-Command -Session (Get-PSSession) -ScriptBlock {Get-Mailbox -ResultSize Unlimited|Select-Object " + expandStr + "};";
							script += "$mblist = New-Object System.collections.ArrayList;";
							// With a single mailbox, $templist is one object rather than an array,
							// so it goes through Add instead of AddRange to keep $mblist an
							// ArrayList.
							script += "if($templist.count -gt 1){$mblist.AddRange($templist)}else{[void]$mblist.Add($templist)};";

							string extraParam = "-ResultSize Unlimited -RecalculateHasActiveSyncDevicePartnership";
							string extraFields = "Guid, ActiveSyncEnabled, HasActiveSyncDevicePartnership;";

							script += "$caslist =Invoke-Command -Session (Get-PSSession) -ScriptBlock {Get-CASMailbox " + extraParam + " | Select-Object " + extraFields + " };";
							// Only ActiveSync-enabled CAS entries are matched, and only against
							// mailboxes whose ExternalDirectoryObjectId is not empty. A matched
							// mailbox is written to output with HasActiveSyncDevicePartnership
							// attached and then removed from $mblist, which shortens later scans.
							// Mailboxes with no match are never emitted.
							script += "foreach ($mb in $caslist){if($mb.ActiveSyncEnabled -eq $true){for($i =0;$i -lt $mblist.Count;$i++){if(($mb.Guid -eq $mblist[$i].Guid) -and ($mblist[$i].ExternalDirectoryObjectId -ne \"\")){add-member -InputObject $mblist[$i] -type NoteProperty -Name HasActiveSyncDevicePartnership -Value $mb.HasActiveSyncDevicePartnership;$mblist[$i];$mblist.RemoveRange($i,1);break;}}}}";

						}else{

							script = "$sharedMBList = Get-Mailbox -RecipientTypeDetails sharedmailbox;";
							script += "$userList = New-Object System.Collections.ArrayList;";
							script += "$userList1 = New-Object System.Collections.ArrayList;";
							script += "foreach ($mb in $sharedMBList){";
							// The two lists are reused for every mailbox, so each mailbox object
							// ends up referencing the same ArrayList instances that the next
							// iteration clears.
							script += "$userList.Clear();$userList1.Clear();";
							// Only the first AccessRights entry of each permission is checked.
							// Users are de-duplicated per mailbox.
							script += "$fullAccessList= Get-MailboxPermission -Identity $mb.Identity;foreach($perm in $fullAccessList){if($perm.AccessRights[0].Contains(\"FullAccess\")){if(-not $userList.Contains($perm.User)){[void]$userList.Add($perm.User);}}};";
							script += "$sendAsList= Get-RecipientPermission -Identity $mb.Identity;foreach($perm in $sendAsList){if($perm.AccessRights[0].Contains(\"SendAs\")){if(-not $userList1.Contains($perm.Trustee)){[void]$userList1.Add($perm.Trustee);}}};";
							script += "add-Member -InputObject $mb -type NoteProperty -Name FullPermission -Value $userList;add-Member -InputObject $mb -type NoteProperty -Name SendAs -Value $userList1;$mb};";
						}

						powerShellObj.AddScript(script);

						// Passing true lets a broken or expired session be rebuilt once and the
						// report run again.
						sb = runO365Report(powerShellObj, true);
						
						log("Returning from geto365otherreports..");
					}
				}

				DateTime endTime = DateTime.Now;
				log("Report Duration: " + (endTime - startTime).TotalMilliseconds);
				return sb.ToString();


			}
		}



		/**
		 * gets the O365 DistributionGroups
		 * returns the ',' delimeted Group list
		 **/
		public string getO365DistributionGroups()
		{
			StringBuilder sb = new StringBuilder();
			try{
				PowerShell powerShellObj = PowerShell.Create();
				powerShellObj.RunspacePool = powerShellRunspacePool;
				powerShellObj.AddScript((string)commandList["DISTRIBUTION_GROUP"]);
				sb =runO365Report(powerShellObj,false);
				log("Returning from geto365Distributiongroups..");
			}catch(Exception e) {
				log("Exception in geto365Distributiongroups in csharp: " + e);
				sb.Append(e.Message);
			}
			return sb.ToString();	
		}

		/**
		 * gets the O365 Security Groups
		 * returns the '|' delimeted Group list
		 **/
		public string getO365SecurityGroups(){

			StringBuilder sb = new StringBuilder();
			try{
				PowerShell powerShellObj = PowerShell.Create();
				powerShellObj.RunspacePool = powerShellRunspacePool;
				powerShellObj.AddScript((string)commandList["SECURITY_GROUP"]);
				sb =runO365Report(powerShellObj,false);
				log("Returning from geto365Securitygroups..");
			}catch(Exception e) {
				log("Exception in getO365SecurityGroups in csharp: " + e);
				sb.Append(e.Message);
			}
			return sb.ToString();	
		}


		/// <summary>
		/// Runs the pipeline asynchronously and polls every 2.5 s. During Exchange Online reports
		/// the console is asked each cycle whether to stop. Returns the text collected, an error
		/// message, or a message key, since the data itself reaches the caller through the
		/// DataAdded handler.
		/// </summary>
		private StringBuilder runO365Report(PowerShell powerShellObj, bool retryOnSessionExpiry)
		{
			/*
			 * This variable will be used when retry on session expiry is set to true.
			 * For the operation which already handles the session expiry,we don't need to recall runner.(retryOnSessionExpiry false)
			 * For operations which do not handle session expiry, we need to recall the runner again after reiniting runspace(retryOnSessionExpiry true).
			 *  Recall of runner is true if ,this flag is set to true.
			 **/
        	bool reInitRunspaceFlag = false;
			StringBuilder sb = new StringBuilder();
			isReportStopping = false;
			try{
					//create a pipline and outputcollection to hold the out put values
					PSDataCollection<PSObject> outputCollection = new PSDataCollection<PSObject>();
					outputCollection.DataAdded += new EventHandler<DataAddedEventArgs>(outputCollection_DataAdded);
					//just run the pipeline	
					IAsyncResult asyncResult = powerShellObj.BeginInvoke<PSObject, PSObject>(null,outputCollection);
				
					do{
							System.Threading.Thread.Sleep(2500);
							// isReportStopping is only refreshed for Exchange Online reports.
							// Otherwise only the data handler sets it, when the host asks to stop.
							if(isExchOnlineReport)
								isReportStopping = delegateHandler.callCheckIsCompleted(null, javaObjHolder);
							if(isReportStopping){
								powerShellObj.Stop();
								break;
							}
					}while(!asyncResult.IsCompleted);


				// After Stop, EndInvoke is skipped.
				if(!isReportStopping)
					powerShellObj.EndInvoke(asyncResult) ;

				if(powerShellObj.Streams.Error.Count > 0)
				{
					foreach(ErrorRecord err in powerShellObj.Streams.Error  )
					{
						try{
							string errorType = err.Exception.GetType().ToString();
							Exception ex = err.Exception;
							// A lost endpoint or communication failure returns the disconnected
							// key at once, and the remaining errors are not examined.
							if( errorType.Equals("System.ServiceModel.EndpointNotFoundException") || errorType.Equals("System.ServiceModel.CommunicationException"))
							{
								log("Connection to Office 365 might have been lost: " + ex.Message);
								sb.Append("admp.report.o365.disconnected");
								powerShellObj.Dispose();
								return sb;
							}else if(ex.Message.Contains("runspace is 'Broken'"))
							{
								log("runspace is broken, cache about to be reinitialized");
								reInitRunspaceFlag = true;
							}
							else if(errorType.Contains(".CommandNotFoundException") || errorType.Equals("System.Management.Automation.Runspaces.InvalidRunspaceStateException"))
							{
								reInitRunspaceFlag = true;
							}
							else if(!reInitRunspaceFlag)
							{
								log("Unhandled Exception: " + errorType);
								log("Exception: " + ex);
								sb.Append(ex.Message);
								if(err.Exception.Data != null)
								{
									log("Extra details:");
									foreach(DictionaryEntry entry in err.Exception.Data) 
									{
										log("The key is: " + entry.Key + " and the value is: " + entry.Value);
									}
								}
							}
						}catch(Exception ex1){
							log("Exception in error processing: " + ex1);
							sb.Append(ex1.Message);
						}
					}
				}

				// The pipeline is kept alive only when it will be rerun on a fresh pool below.
				if(!(retryOnSessionExpiry && reInitRunspaceFlag)){
					powerShellObj.Dispose();
				}

			}catch(Exception ex){
				log("Exception occurred during execution of runO365Report: " + ex);
				// Credential prompts or missing commands in the thrown message are treated as an
				// expired session and trigger the same single retry.
				if(ex.Message.Contains("PromptForCredential") || ex.Message.Contains("CommandNotFoundException"))
				{
					log("Session Expiry occurred during the execution of runO365Report going to reInitRunspaceData");
					reInitRunspaceFlag = true;
				}else{
					sb.Append(ex.Message);
				}
			}

			if(reInitRunspaceFlag && retryOnSessionExpiry){
				log("Retrying runO365Report..");
				// Clearing the field first makes getExchangeOnlineRunspace build a new pool
				// instead of returning the broken one.
				exchangeOnlineRunspace = null;
				exchangeOnlineRunspace = getExchangeOnlineRunspace();
				if(exchangeOnlineRunspace == null){
					sb.Append("admp.reports.common.text.no_data_found");
					return sb;
				}
				powerShellObj.RunspacePool = exchangeOnlineRunspace;
				// The rerun passes false, so the method recurses at most once.
				sb = runO365Report(powerShellObj, false);
			}
			
			return sb;
		}

		/** Checks if the given o365 service is  Provisioned or not, 
		 * Determines if Lync or Exch **/
		public bool isProvisioned(object serviceStatus){

			PropertyInfo pInfo = serviceStatus.GetType().GetProperty("ProvisioningStatus");
			// The reflected value must be a boxed int, or the cast throws. Status codes 1, 3 and 5
			// count as provisioned and every other value does not.
			int status = (int)pInfo.GetValue(serviceStatus, null);

			if(status == 1 || status==3 || status == 5)
			{
				return true;
			}
			return false;
		}





		#region init

		/**
		 * Re-creates the O365 runspace pool for the given tenant credentials and caches it,
		 * along with the Exchange Online pool.
		 */
		private static RunspacePool initializeRunspacePool(string tenantId,string tenantPass,string azureEnv,string connectionUri, string module, bool isProxyConfigured, bool isProxyAutoConfigUrlNotFound){
			RunspacePool runspacePool = null;
			/** In the beginning, make sure we mark all of the Runspaces as not initialized **/
			isInitialized = false;
			try{

				lock(lockObject){

						if(!isInitialized){
							InitialSessionState sessionState = InitialSessionState.CreateDefault();
							/** Import the required O365 module **/
							sessionState.ImportPSModule(new string[] {module});

							/** Intialize the runspace pool **/
							log("About to re-initialize O365");
							runspacePool = RunspaceFactory.CreateRunspacePool(sessionState);
							runspacePool.SetMinRunspaces(1);
							// Up to two runspaces, so two commands can run against this pool at
							// the same time.
							runspacePool.SetMaxRunspaces(2);
							runspacePool.Open();
							log("Successfully Initialized Local runspace..for " + module);

							// Now add the runspace pool to cache
							Hashtable cache = (Hashtable)runSpaceCache[tenantId];
							if(cache == null)
								cache = new Hashtable();
							else{
								// So the cache exists, and we got a new creds gor the same. Close and dispose the previous run space.
								removeCurrentO365Pool(tenantId);
							}

							cache["runspacePool"]= runspacePool;
							cache["tenantPass"] = tenantPass;
							if(module.Equals("AzureAD"))
								cache["commandList"] = getCommandForAzureAD();
							else
								cache["commandList"] = getCommandForMSOnline();
							
							runSpaceCache[tenantId] = cache;
							log("Initialized Local RunspacePool..");

							// Any O365 module will be initialized with Exchange also.
							addExchangeOnlineToCache(tenantId,tenantPass,azureEnv,connectionUri, isProxyConfigured, isProxyAutoConfigUrlNotFound);
							
							//mark state of runspaces as initialized
							isInitialized = true;
						}
				}


			}catch(Exception e) {
				// Errors are only logged. The return value is null if the pool could not be
				// created, or the opened pool if a later step failed.
				log(e.ToString());
				log("dot net runtime Version: " + Environment.Version.ToString());
			}

			return runspacePool;
		}

		/** Removes the current O365 pool (AAD/MSOL) from the given cache, with given tenant id **/
		private static void removeCurrentO365Pool(string tenantId)
		{
			Hashtable cache = (Hashtable)runSpaceCache[tenantId];
			if(cache!=null)
			{
				RunspacePool existingPool = (RunspacePool) cache["runspacePool"];
				if(existingPool != null)
				{
					try 
					{
						existingPool.Close();
						existingPool.Dispose();
					}catch(Exception e) {
						log("Error when closing previous runspacepool.." + e);
						// No need to do anything.
					}
					finally
					{
					 	// The key is removed even if Close or Dispose throws, so a failed pool is
					 	// never handed out again.
					 	cache.Remove("runspacePool");
					}
				}
			}
		}

	#endregion 


		#region PSConnection





		 		/** connects Powershell service **/
		private string connectPowershellService(){

			SecureString _secureString = new SecureString();
			// This function call is needed to help us get the encrd format of text.
			for(int i=0; i<tenantPass.Length; _secureString.AppendChar(tenantPass[i]), i++);
			   PSCredential _cred = new PSCredential(tenantId, _secureString);
			//Command object to hold the credentials.

			PowerShell powerShellObj = PowerShell.Create();
			powerShellObj.RunspacePool = powerShellRunspacePool;
			powerShellObj.AddCommand((string)commandList["CONNECT_SERVICE"]);
			powerShellObj.AddParameter("Credential", _cred);
			// The AzureEnvironment parameter is passed only when the value is not "AzureCloud";
			// the cmdlet's default applies otherwise.
			if(!azureEnv.Equals("AzureCloud"))
				powerShellObj.AddParameter("AzureEnvironment", azureEnv);

			log("Connecting to Microsoft Online Service using credentials of " + tenantId);
			string errMsg = "";
			//Execute the command.
			 executeCommand(powerShellObj, ref errMsg);
			if(errMsg.Length > 0)
			{
				log("Error While connecting to " + moduleName + " Services");
			}
			else
			{
				log("Connected to " + moduleName + " Services using credentials of " + tenantId);
			}
			// An empty string means the connection succeeded, and anything else is the error text.
			return errMsg;
		}

		#endregion

		#region account SKU

		/**
		 * Returns account details and SKU for O365 Admin
		 */
		/** Gets the account details for AAD **/
		public string getAccountDetailsForAzureAD()
		{
			//Creating power shell object.
			PowerShell powerShellObj = PowerShell.Create();
			powerShellObj.RunspacePool = powerShellRunspacePool;
			//Adding Get-AzureADSubscribedSku command to the power shell object (powerShellObj).
			powerShellObj.AddCommand("Get-AzureADSubscribedSku");

			//Executing Get-AzureADSubscribedSku command and returning all the objects in outputcollection varibale.
			string errMsg = "";
			ICollection<PSObject> outputCollection = executeCommand( powerShellObj, ref errMsg);
			//Check whether weather obtained values are null.
			if( errMsg.Length > 0 || outputCollection == null)
			{
				log("No Account Sku found");
				if( errMsg.Length == 0)
					errMsg = "admp.mgmt.waad.error_no_account_sku";
			}
			else
			{
				//holds the json values of account Skus.
				ArrayList accountSkuObject = new ArrayList();

				//Holds the tempAccountSKU value.
				Hashtable tempAccountSku;

				//Iterates over each account sku
				foreach(PSObject item in outputCollection)
				{         
					//Check for null conditions.
					if(item==null || (item.ToString() =="" ))
						continue;

					tempAccountSku = new Hashtable();
					tempAccountSku["AccountObjectId"] = getPSObjectMemberAsString(item, "ObjectId");
			        tempAccountSku["AccountName"] = getPSObjectMemberAsString(item, "AccountName");
			        tempAccountSku["AccountSkuId"] = getPSObjectMemberAsString(item, "SkuPartNumber");
			        //ActiveUnits, Suspended Units and Warning Units is stored under prepaid units
			        tempAccountSku["ConsumedUnits"] = getPSObjectMemberAsString(item, "ConsumedUnits");
			        tempAccountSku["TargetClass"] = getPSObjectMemberAsString(item, "AppliesTo");

			        /* Fetching details of Prepaid Units */
			        Type prepaidType = item.Members["PrepaidUnits"].Value.GetType();
			        var prepaidUnitsObject = Activator.CreateInstance(prepaidType);
			        prepaidUnitsObject = item.Members["PrepaidUnits"].Value;
			        PropertyInfo activePropertyInfo = prepaidType.GetProperty("Enabled"); 
			        // A missing Enabled, Suspended or Warning property, or a null value, throws
			        // and aborts the whole report.
			        tempAccountSku["ActiveUnits"] = activePropertyInfo.GetValue(prepaidUnitsObject,null).ToString(); 
			        PropertyInfo suspendedPropertyInfo = prepaidType.GetProperty("Suspended");
			        tempAccountSku["SuspendedUnits"] = suspendedPropertyInfo.GetValue(prepaidUnitsObject,null).ToString();
			        PropertyInfo warningPropertyInfo = prepaidType.GetProperty("Warning");
			        tempAccountSku["WarningUnits"] = warningPropertyInfo.GetValue(prepaidUnitsObject,null).ToString();

			        
			       
			        /* Fetching details of Service Plans */
			        Type serviceType = item.Members["ServicePlans"].Value.GetType();
			        var servicePlanObject = Activator.CreateInstance(serviceType);
			        servicePlanObject = item.Members["ServicePlans"].Value;

			        PropertyInfo countPropertyInfo = serviceType.GetProperty("Count");
			        int count = (int) countPropertyInfo.GetValue(servicePlanObject, null);

			        // "Item" is the list indexer, so each plan is read by position from 0 to
			        // Count-1.
			        PropertyInfo itemInfo = serviceType.GetProperty("Item");
			        ArrayList servicePlanList = new ArrayList();
			        for (int i=0; i < count; i++)
					{
						var actualService = itemInfo.GetValue(servicePlanObject,new object[]{i});
						Type actualServiceType = actualService.GetType();

						string serviceName =  actualServiceType.GetProperty("ServicePlanName").GetValue(actualService,null).ToString();
						string servicePlanId = actualServiceType.GetProperty("ServicePlanId").GetValue(actualService,null).ToString();
						string appliesTo = actualServiceType.GetProperty("AppliesTo").GetValue(actualService,null).ToString();

						Hashtable servicePlan = new Hashtable();
						servicePlan.Add("ServiceName",serviceName);
						servicePlan.Add("ServicePlanId", servicePlanId);
						servicePlan.Add("TargetClass", appliesTo);

						servicePlanList.Add(servicePlan);

			        }
			         // The key "SericePlans" is spelled this way in both account-detail outputs,
			         // and whatever reads this JSON depends on that exact spelling.
			         tempAccountSku["SericePlans"] = servicePlanList;
			        
				       //Adding every tempAccount SKU object to the array list accountSkuObject.
				       accountSkuObject.Add(tempAccountSku);
				}
				//Serialzing the arraylist .
		        errMsg = serializeToJsonString(accountSkuObject) + "\n";
			}

			log(errMsg);

			//Returning json string.
			return errMsg;
		}


		/** Gets the account details for MSOL **/
		public string getAccountDetailsForMSOnline()
		{
			//Creating power shell object.
			PowerShell powerShellObj = PowerShell.Create();
			powerShellObj.RunspacePool = powerShellRunspacePool;
			//Adding get-msolAccountSKu command to the power shell object (powerShellObj).
			powerShellObj.AddCommand("Get-MsolAccountSku");

			//Executing get-msolAccountSKU command and returning all the objects in outputcollection varibale.
			string errMsg = "";
			ICollection<PSObject> outputCollection = executeCommand( powerShellObj, ref errMsg);
			//Check whether weather obtained values are null.
			if( errMsg.Length > 0 || outputCollection == null)
			{
				log("No Account Sku found");
				if( errMsg.Length == 0)
					errMsg = "admp.mgmt.waad.error_no_account_sku";
			}
			else
			{
				//holds the json values of account Skus.
				ArrayList accountSkuObject = new ArrayList();

				//Holds the tempAccountSKU value.
				Hashtable tempAccountSku;

				//Iterates over each account sku
				foreach(PSObject item in outputCollection)
				{         
					//Check for null conditions.
					if(item==null || (item.ToString() =="" ))
						continue;

					tempAccountSku = new Hashtable();
					tempAccountSku["AccountObjectId"] = getPSObjectMemberAsString(item, "AccountObjectId");
			        tempAccountSku["AccountName"] = getPSObjectMemberAsString(item, "AccountName");
			        tempAccountSku["AccountSkuId"] = getPSObjectMemberAsString(item, "AccountSkuId");
			        tempAccountSku["ActiveUnits"] = getPSObjectMemberAsString(item, "ActiveUnits");
			        tempAccountSku["ConsumedUnits"] = getPSObjectMemberAsString(item, "ConsumedUnits");
			        tempAccountSku["WarningUnits"] = getPSObjectMemberAsString(item, "WarningUnits");
			        tempAccountSku["SuspendedUnits"] = getPSObjectMemberAsString(item, "SuspendedUnits");
			        tempAccountSku["LockedOutUnits"] = getPSObjectMemberAsString(item, "LockedOutUnits");
			        tempAccountSku["TargetClass"] = getPSObjectMemberAsString(item, "TargetClass");
			        
			       
			        /* Fetching details of Service Plans */
			        Type serviceType = item.Members["ServiceStatus"].Value.GetType();
			        // Same reflective walk as the AzureAD version, except each ServiceStatus entry
			        // wraps its details in a ServicePlan object.
			        var serviceObject = Activator.CreateInstance(serviceType);
			        serviceObject = item.Members["ServiceStatus"].Value;

			        PropertyInfo countPropertyInfo = serviceType.GetProperty("Count");
			        int count = (int) countPropertyInfo.GetValue(serviceObject, null);

			        PropertyInfo itemInfo = serviceType.GetProperty("Item");
			        ArrayList servicePlanList = new ArrayList();
			        for (int i=0; i < count; i++)
					{
						var actualService = itemInfo.GetValue(serviceObject,new object[]{i});
						Type actualServiceType = actualService.GetType();
						PropertyInfo servicePropertyInfo = actualServiceType.GetProperty("ServicePlan");
						var servicePlan =  servicePropertyInfo.GetValue(actualService,null);
						Type servicePlanType = servicePlan.GetType();

						string serviceName =  servicePlanType.GetProperty("ServiceName").GetValue(servicePlan,null).ToString();
						string servicePlanId = servicePlanType.GetProperty("ServicePlanId").GetValue(servicePlan,null).ToString();
						string planServiceType = servicePlanType.GetProperty("ServiceType").GetValue(servicePlan,null).ToString();
						string appliesTo = servicePlanType.GetProperty("TargetClass").GetValue(servicePlan,null).ToString();

						Hashtable servicePlanHash = new Hashtable();
						servicePlanHash.Add("ServiceName",serviceName);
						servicePlanHash.Add("ServicePlanId", servicePlanId);
						servicePlanHash.Add("ServiceType", planServiceType);
						servicePlanHash.Add("TargetClass", appliesTo);

						servicePlanList.Add(servicePlanHash);

			        }
			         tempAccountSku["SericePlans"] = servicePlanList;
			        
				       //Adding every tempAccount SKU object to the array list accountSkuObject.
				       accountSkuObject.Add(tempAccountSku);
				}
				//Serialzing the arraylist .
		        errMsg = serializeToJsonString(accountSkuObject) + "\n";
			}

			log(errMsg);

			//Returning json string.
			return errMsg;
		}

		/** Gets the account sku details of the tenant **/
		public string getAccountSkuDetails()
		{
			string outputBuffer = "";
			// When the module is neither "AzureAD" nor "MSOnline", an empty string is returned.
			if(moduleName.Equals("AzureAD"))
				outputBuffer = getAccountDetailsForAzureAD();
			else if(moduleName.Equals("MSOnline")){
				outputBuffer = getAccountDetailsForMSOnline();
			}
			return outputBuffer;
		}

		#endregion

		#region configuration


		/**
			 * Returns Domain details for the Office 365 Admin
			 */
		public string getConfiguredDomainForAzureAD()
		{
			//Creates a power shell object.
			PowerShell  powerShellObj = PowerShell.Create();
			powerShellObj.RunspacePool = powerShellRunspacePool;
			//Adding Get-AzureADDomain command to the power shell object (powerShellObj)
			powerShellObj.AddCommand("Get-AzureADDomain");

			//Executing Get-AzureADDomain command and storing the output in outputcollection varibale.
			string errMsg  = "";
			ICollection<PSObject> outputCollection = executeCommand( powerShellObj, ref errMsg);

			//check whether the commandoutput is null.
			if( errMsg.Length > 0 || outputCollection == null)
			{
				errMsg = "admp.mgmt.waad.error_no_domains_found";
			}
			else
			{
				//Holds the json values of the domains.
				ArrayList domainArray = new ArrayList();

				foreach(PSObject item in outputCollection)
				{
					if(item==null || (item.ToString() =="" ))
						continue;
					
					Hashtable tempDomain = new Hashtable();
					tempDomain["Authentication"] = getPSObjectMemberAsString(item, "AuthenticationType");
					tempDomain["IsDefault"]   = getPSObjectMemberAsString(item,"IsDefault");
					tempDomain["IsInitial"] = getPSObjectMemberAsString(item,"IsInitial");
					tempDomain["Name"] = getPSObjectMemberAsString(item,"Name");
					tempDomain["RootDomain"] = getPSObjectMemberAsString(item,"RootDomain");
					// "True" is the string form of a true IsVerified value, and anything else,
					// including a missing member, is reported as UnVerified.
					if (getPSObjectMemberAsString(item,"IsVerified").Equals("True"))
						tempDomain["Status"] = "Verified";
					else
						tempDomain["Status"] = "UnVerified";
					tempDomain["VerificationMethod"] = getPSObjectMemberAsString(item,"VerificationMethod");
					
					// The cast requires SupportedServices to be a List<string> and not null. Its
					// entries are joined with commas, for example
					// "Email,OfficeCommunicationsOnline".
					List<string> caps = ((List<string>)item.Members["SupportedServices"].Value);
					
					string capString = "";
					foreach (string val in caps)
					{
						if (!capString.Equals(""))
						{
							capString += ",";
						}
						capString += val;
					}
					
					tempDomain["Capabilities"] = capString;
				
				domainArray.Add(tempDomain);
				}
				//Serialzing the arraylist .
		        errMsg = serializeToJsonString(domainArray);
			}
			
			log(errMsg);

			return errMsg;
		}

		/**
			 * Returns Domain details for the Office 365 Admin
			 */
		public string getConfiguredDomainForMSOnline()
		{
			//Creates a power shell object.
			PowerShell  powerShellObj = PowerShell.Create();
			powerShellObj.RunspacePool = powerShellRunspacePool;
			//Adding get-msolDomain command to the power shell object (powerShellObj)
			powerShellObj.AddCommand("Get-MsolDomain");

			//Executing get-msolDomain command and storing the output in outputcollection varibale.
			string errMsg  = "";
			ICollection<PSObject> outputCollection = executeCommand( powerShellObj, ref errMsg);

			//check whether the commandoutput is null.
			if( errMsg.Length > 0 || outputCollection == null)
			{
				errMsg = "admp.mgmt.waad.error_no_domains_found";
			}
			else
			{
				//Holds the json values of the domains.
				ArrayList domainArray = new ArrayList();

				foreach(PSObject item in outputCollection)
				{
					if(item==null || (item.ToString() =="" ))
						continue;
					
					Hashtable tempDomain = new Hashtable();
					tempDomain["Authentication"] = getPSObjectMemberAsString(item, "Authentication");
					tempDomain["Capabilities"]   = getPSObjectMemberAsString(item,"Capabilities");
					tempDomain["IsDefault"]   = getPSObjectMemberAsString(item,"IsDefault");
					tempDomain["IsInitial"] = getPSObjectMemberAsString(item,"IsInitial");
					tempDomain["Name"] = getPSObjectMemberAsString(item,"Name");
					tempDomain["RootDomain"] = getPSObjectMemberAsString(item,"RootDomain");
					tempDomain["Status"] = getPSObjectMemberAsString(item,"Status");
					tempDomain["VerificationMethod"] = getPSObjectMemberAsString(item,"VerificationMethod");
					
				domainArray.Add(tempDomain);
				}
				//Serialzing the arraylist .
		        errMsg = serializeToJsonString(domainArray);
			}
			
			log(errMsg);

			return errMsg;
		}

		/** Gets the default adnd configured domains of the tenant **/
		public string getConfiguredDomains()
		{
			string outputBuffer = "";
			if(moduleName.Equals("AzureAD"))
				outputBuffer = getConfiguredDomainForAzureAD() ;
			else if(moduleName.Equals("MSOnline")) {
				outputBuffer = getConfiguredDomainForMSOnline() ;
			}
			return outputBuffer;
		}


		#endregion

	}
}
