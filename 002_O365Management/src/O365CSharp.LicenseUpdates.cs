/*
 * Changes the Microsoft 365 license assignments of one user by running PowerShell commands, with
 * separate handling for the MSOnline and AzureAD modules chosen by moduleName. updateO365Licenses
 * is the entry point. It loads the tenant's runspace pool and command table from runSpaceCache,
 * reads the current user through getO365UserDetails, applies the authorization check and usage
 * location, and dispatches on operationId. It then re-reads the user with updateO365User and
 * reshapes the result with processResultForDynUpdation. The instance fields licenseOptionObjects
 * and licenseOptionAzureAD are cleared at the start of every update and read after
 * addLicenseOption calls. Errors travel as strings, where empty means success and anything else is
 * a constructJsonError payload or a resource key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Text;

namespace O365Management {
	public partial class O365CSharp : MarshalByRefObject {

		/// <summary>
		/// Uses a private local PowerShell instance rather than the tenant runspace pool, and gates
		/// each step on the error stream of the step before it.
		/// </summary>
		public string installMSOnlineModule()
		{
			// success : MSOnline module installed successfully
			// failure : MSOnline module already installed or some error.
			// lowerversion : the PowerShell version less than 3.0
			string errorString = "failure";
			// The instance is created outside the try so the finally block can dispose it on every
			// path.
			PowerShell powerShellInstance = PowerShell.Create();
			try {
				// Set execution policy in case of wmflower PowerShell.
				powerShellInstance.Commands.AddScript(@"Set-ExecutionPolicy -ExecutionPolicy RemoteSigned -Force -Scope process");
				powerShellInstance.Invoke();
				// AddScript appends to the pending commands, so without this Clear the next Invoke
				// would run the policy script again.
				powerShellInstance.Commands.Clear();
				powerShellInstance.Streams.Error.Clear();

				// Check the PowerShell version.
				int psVersion = 0;
				powerShellInstance.Commands.AddScript(@"$PSVersiontable.PSversion.Major");
				Collection<PSObject> versionResults = powerShellInstance.Invoke();
				// If the version query reports errors, psVersion stays 0 and the method returns
				// "lowerversion", not "failure".
				if (powerShellInstance.Streams.Error.Count > 0) {
					StringBuilder errorMessages = new StringBuilder();
					foreach(ErrorRecord err in powerShellInstance.Streams.Error) {
						Exception exc = err.Exception;
						errorMessages.Append(exc.Message);
					}
					log("Error in checking powershell version " + errorMessages.ToString());
				} else if (versionResults.Count > 0) {
					foreach (PSObject versionObj in versionResults) {
						log("ps version- "+versionObj.ToString());
						// Each returned object overwrites psVersion, so the last one wins; "5"
						// gives 5. A non-numeric value throws, is caught at 90, and leaves
						// "failure".
						psVersion = Convert.ToInt32(versionObj.BaseObject.ToString());
					}
				}

				powerShellInstance.Commands.Clear();

				// Means major version 3 or higher. This branch runs only when the version check
				// had no errors, so the error stream checked at 54 holds only the NuGet errors.
				if (psVersion > 2) {
					// Install NuGet package provider
					powerShellInstance.Commands.AddScript(@"Install-PackageProvider -Name NuGet -MinimumVersion 2.8.5.201 -Force -Scope CurrentUser");
					log("before install-package");
					powerShellInstance.Invoke();

					if (powerShellInstance.Streams.Error.Count > 0) {
						StringBuilder errorMessages = new StringBuilder();
						foreach(ErrorRecord err in powerShellInstance.Streams.Error) {
							Exception exc = err.Exception;
							errorMessages.Append(exc.Message);
						}
						log("Error in installing PackageProvider  NuGet"+ errorMessages.ToString());
					}  else {
						// NuGet package is installed successfully from here.
						log("NuGet package is intalled successfully");
						powerShellInstance.Commands.Clear();

						// Install MSOnline now.
						powerShellInstance.AddScript(@"Install-Module MSOnline -Force -Scope CurrentUser");
						Collection<PSObject> installResults = powerShellInstance.Invoke();
						if (powerShellInstance.Streams.Error.Count > 0) {
							StringBuilder errorMessages = new StringBuilder();
							foreach(ErrorRecord err in powerShellInstance.Streams.Error) {
								Exception exc = err.Exception;
								errorMessages.Append(exc.Message);
							}
							log("Error occured while installing msonline module "+ errorMessages.ToString());
						} else {
							// MSOnline module installed successfully.
							log("MSOnline module intalled successfully");
							// "success" depends only on an empty error stream. The returned
							// objects are just logged.
							errorString = "success";
							if (installResults.Count > 0) {
								foreach (PSObject installResult in installResults) {
									log("result string while installing msonline module--"+installResult.ToString());
								}
							}
						}
					}
				} else {
					errorString = "lowerversion";
				}
			} catch(Exception exception) {
				// Any exception leaves the result at "failure", or at "lowerversion" if that was
				// already set.
				log("Exception -"+exception);
			} finally {
				// The nested try keeps an exception from Dispose from replacing the status string
				// that is returned.
				try {
					if (powerShellInstance != null) {
						powerShellInstance.Dispose();
					}
				} catch (Exception e) {
					log("Exception when disposing PowerShell Object: " + e);
				}
			}

			return errorString;
		}

		/// <summary>
		/// Resolves the user's UserPrincipalName from objectGuid and sourceAnchorValue, then
		/// revokes every license. It always returns JSON with the keys errorString and result. The
		/// UPN is passed as the value in both modes; only the parameter name changes to ObjectId
		/// for AzureAD.
		/// </summary>
		public string revokeO365UserLicence(string objectGuid, string sourceAnchorValue)
		{
			string resultHash = "";
			string errorString = "";
			string result = "";
			string uniqueValueParamName = "userPrincipalName";
			if (moduleName.Equals("AzureAD")) uniqueValueParamName = "ObjectId";
			try {
				Hashtable valueHash = getO365UserAttributeValue(objectGuid, sourceAnchorValue, "UserPrincipalName");
				errorString = (valueHash["errorString"]).ToString();
				// A non-blank errorString from the attribute lookup skips the revoke and is
				// returned as is.
				if (String.IsNullOrEmpty(errorString) || errorString.Trim().Length == 0) {
					string userPrincipalName = (valueHash["UserPrincipalName"]).ToString();
					// An empty UPN is only logged, so the caller gets an empty errorString and an
					// empty result.
					if (userPrincipalName.Length != 0) {
						// The UPN is stored before the lookup, so the response carries it even
						// when the revoke then fails.
						result = userPrincipalName;
						Hashtable returnHash = getO365UserDetails(userPrincipalName, uniqueValueParamName);
						string res = (string) returnHash["result"];
						// res can also be an empty string when the lookup found no object and
						// reported no error; that empty value becomes errorString.
						if (res.Equals("Success")) {
							O365User o365User = (O365User) returnHash["o365User"];
							errorString = revokeAllLicenses(o365User);
						} else {
							log("resultStr is: "+res);
							errorString = res;
						}
					} else {
						log("O365 User Not found for Object Guid ::" + objectGuid);
					}
				}
			} catch(Exception exception) {
				log("Exception in revokeO365UserLicence in csharp: "+exception);
				errorString = constructJsonError("error", exception.Message, exception.Message, exception.GetType().ToString(), "", false);
			}
			Hashtable responseHash = new Hashtable();
			responseHash["errorString"] = errorString;
			responseHash["result"] = result;
			resultHash = serializeToJsonString(responseHash);
			return resultHash;
		}

		/// <summary>
		/// operationId selects the action: 1 adds, 2 replaces, 3 revokes selected licenses, 4
		/// revokes all. Any other value changes no licenses but still re-reads the user. The method
		/// returns an error string, or on success the user serialized as JSON.
		/// </summary>
		public string updateO365Licenses(string tenantId, string tenantPass, string uniqueValue, int operationId, string usageLoc, List<Hashtable> licenseDetails, List<Hashtable> authorizedLicenseDetails, IntPtr javaObjHolder, string uniqueValueParamName)
		{
			this.tenantId = tenantId;
			this.tenantPass = tenantPass;
			// A tenant evicted from runSpaceCache, e.g. by a connection test, is initialized again.
			if (runSpaceCache[tenantId] == null)
				initialize(false);
			Hashtable getRunSpaceObjects = (Hashtable)runSpaceCache[tenantId];
			this.powerShellRunspacePool = (RunspacePool)getRunSpaceObjects?["runspacePool"];
			this.commandList = (Hashtable)getRunSpaceObjects?["commandList"];
			isRunspacePoolLoaded = true;
			// The option lists are instance state, so clearing them keeps options from an earlier
			// call out of this one.
			licenseOptionObjects.Clear();
			licenseOptionAzureAD.Clear();
			string errorString = "";
			try {
				Hashtable returnHash = getO365UserDetails(uniqueValue, uniqueValueParamName);
				log("updateO365Licenses ...");
				string resultStr = (string)returnHash["result"];
				// Returns an empty string when the user lookup found nothing and reported no
				// error.
				if (!resultStr.Equals("Success")) {
					log("resultStr is: "+resultStr);
					return resultStr;
				}
				// From here resultStr serves as the error accumulator, where empty means continue.
				resultStr = "";
				O365User o365User = (O365User) returnHash["o365User"];
				// inputO365User holds the requested state; o365User holds the state currently in
				// the directory.
				O365User inputO365User = new O365User(uniqueValue, licenseDetails, uniqueValueParamName);

				//check for the authorization before replacing or revoking all licenses
				if( (operationId == 2 || operationId == 4) && authorizedLicenseDetails != null)
				{
					if(checkIfAuthorizedLicensesAreRemoved(authorizedLicenseDetails, o365User))
					{
						// This returns a resource key, not JSON.
						return "admp.deleg.hdt_deleg.mod_hdt.text_license_not_authorized";
					}
				}

				if(usageLoc.Length > 0) {
					inputO365User.setUsageLocation(usageLoc);
					resultStr = setUsageLocation(inputO365User);
				}
				if(resultStr.Length > 0) {
					return resultStr;
				}
				switch (operationId) {
				case 1 :
					resultStr = addToExistingLicenseAssignments(o365User, inputO365User);
					break;
				case 2 :
					resultStr = replaceExistingLicenses(o365User, inputO365User);
					break;
				case 3 :
					resultStr = revokeSelectedLicenses(o365User, inputO365User);
					break;
				case 4 :
					resultStr = revokeAllLicenses(o365User);
					break;
				default :
					break;
				}
				// Only an empty result triggers the re-read. An info JSON, such as "already
				// assigned", also skips it.
				if(resultStr.Length == 0) {
					Hashtable userToBeSaved = updateO365User(javaObjHolder, uniqueValue, uniqueValueParamName);
					userToBeSaved = processResultForDynUpdation(userToBeSaved);
					resultStr = serializeToJsonString(userToBeSaved);
				}
				return resultStr;
			} catch (Exception exception) {
				log("Exception in updateO365Licenses in csharp: " + exception);
				errorString = constructJsonError("error", exception.Message, exception.Message, exception.GetType().ToString(), "", false);
			}

			return errorString;
		}

		/// <summary>
		/// Returns true if any enabled plan of any license the user currently holds is missing from
		/// the authorized plans listed for that license. Example: the user has L with plans A and B
		/// enabled, and the authorized entry for L lists only A, so B makes the result true. A
		/// license with no authorized entry keeps an empty list, so any enabled plan returns true.
		/// A license with no enabled plans passes.
		/// </summary>
		public bool checkIfAuthorizedLicensesAreRemoved(List<Hashtable> authorizedLicenseDetails, O365User o365User)
		{
			try {
				List<string> licenseNames = o365User.getLicenseNames();

				foreach(string licenseName in licenseNames)
				{
					List<string> enabledUserSPsforLicense = o365User.getEnabledUserSPsforLicense(licenseName);
					ArrayList enabledServicePlans = new ArrayList();

					foreach (Hashtable userLics in authorizedLicenseDetails)
					{
						// If several entries share a license name, the last one's ServicePlans is
						// used.
						if(licenseName.Equals(userLics["LicenseName"].ToString()))
						{
							enabledServicePlans= (ArrayList)userLics["ServicePlans"];
						}
					}
					foreach(String serviceplan in enabledUserSPsforLicense)
					{
						if(!enabledServicePlans.Contains(serviceplan))
						{
							//This case will cover any license removal incremental or total,
							//also if user is modifying license and service other than authorized ones.
							// and if there is error while fetching licenses this will also reduce the security.
							return true;
						}
					}
				}
			}
			catch (Exception e)
			{
				log("Exception while checking authorization for licenses" + e);
				// Any exception, including a failed ArrayList cast or a missing LicenseName,
				// counts as unauthorized.
				return true;
			}
			return false;
		}
		/// <summary>
		/// Splits result["Licenses"] into parallel lists. Example: [{LicenseName:X,
		/// ServicePlanList:[a,b]}] becomes Licenses [X] and Services [[a,b]]. With no Licenses key,
		/// both become empty lists.
		/// </summary>
		public Hashtable processResultForDynUpdation(Hashtable result)
		{
			try {
				ArrayList services = new ArrayList();
				ArrayList tempresultLicenses = (ArrayList) result["Licenses"];
				ArrayList licenseNames = new ArrayList();
				if(tempresultLicenses != null) {
					foreach (Hashtable license in tempresultLicenses) {
						services.Add((ArrayList) license["ServicePlanList"]);
						licenseNames.Add((string) license["LicenseName"]);
						// This mutates the original license hashtables, so if a later item throws,
						// the earlier ones have already lost ServicePlanList while Licenses is
						// left unreplaced.
						license.Remove("ServicePlanList");
					}
				}
				result["Licenses"] = licenseNames;
				result["Services"] = services;
			} catch(Exception exception) {
				log("Exception in processResultForDynUpdation in csharp: "+exception);
			}
			return result;
		}

		/// <summary>
		/// Runs GET_USER. Each returned object is converted by getPSOHash and passed with
		/// javaObjHolder to delegateHandler.addOrUpdateData, and the last one is returned. Errors
		/// or no result give an empty hashtable, and errors are only logged.
		/// </summary>
		public Hashtable updateO365User(IntPtr javaObjHolder, string uniqueValue, string uniqueValueParamName)
		{
			Hashtable userToBeSaved = new Hashtable();
			try {
				string errorString = "";
				string getUser = uniqueValueParamName;
				if (moduleName.Equals("AzureAD"))
				{
					// In AzureAD mode a UserPrincipalName value is sent under the ObjectId
					// parameter; other parameter names pass through unchanged.
					if (uniqueValueParamName.Equals("UserPrincipalName", StringComparison.OrdinalIgnoreCase))
					{
						getUser = "ObjectId";
					}
				}

				Command getUserCmd = new Command((string)commandList["GET_USER"]);
				getUserCmd.Parameters.Add(getUser, uniqueValue);
				ICollection<PSObject> objectSet =  executeCommand(getUserCmd, ref errorString, false);
				if(errorString.Length == 0 && objectSet != null) {
					foreach (PSObject obj in objectSet) {
						userToBeSaved = getPSOHash(obj);
						delegateHandler.addOrUpdateData(userToBeSaved, javaObjHolder);
					}
				} else {
					if(errorString.Length > 0)
						log("errorString in updateO365User: "+errorString);
				}
			} catch(Exception exception) {
				log("Exception in updateO365User in csharp: "+exception);
			}
			return userToBeSaved;
		}

		/// <summary>
		/// Returns "result" as "Success" together with "o365User", as a JSON error, or as "" when
		/// nothing was found without an error. It uses executeCommandJsonErrorString so errors
		/// arrive already as JSON.
		/// </summary>
		public Hashtable getO365UserDetails(string uniqueValue, string uniqueValueParamName)
		{
			Hashtable returnHash = new Hashtable();
			returnHash["result"] = "";
			try {
				string errorString = "";
				Command getUserCmd = new Command((string)commandList["GET_USER"]);
				string getUser = uniqueValueParamName;
				if (moduleName.Equals("AzureAD"))
				{
					if (uniqueValueParamName.Equals("UserPrincipalName", StringComparison.OrdinalIgnoreCase))
					{
						getUser = "ObjectId";
					}
				}
				getUserCmd.Parameters.Add(getUser, uniqueValue);
				ICollection<PSObject> objectSet =  executeCommandJsonErrorString(getUserCmd, ref errorString, false);
				if(errorString.Length == 0 && objectSet != null) {
					foreach (PSObject obj in objectSet) {
						O365User o365User = constructO365UserFromPSObject(uniqueValue, obj, getUser);
						if(o365User != null) {
							returnHash["result"] = "Success";
							returnHash["o365User"] = o365User;
						} else {
							log("Error in getting o365user license details..");
							returnHash["result"] = constructJsonError("error", "Error in getting o365user license details.","Error in getting o365user license details.", "", "", false);
						}
						// Returning inside the loop means only the first returned object is used.
						return returnHash;
					}
				} else {
					if(errorString.Length > 0)
						returnHash["result"] = errorString;
					return returnHash;
				}
			} catch(Exception exception) {
				log("Exception in getO365UserDetails in csharp for uniqueValue: " + uniqueValue + ", exception: " + exception);
				returnHash["result"] = constructJsonError("error", exception.Message, exception.Message, exception.GetType().ToString(), "", false);
			}
			return returnHash;
		}
		/// <summary>
		/// Only the exact value "AzureAD" selects the AzureAD parser; any other moduleName uses the
		/// MSOnline one.
		/// </summary>
		public O365User constructO365UserFromPSObject(string uniqueValue, PSObject obj, string uniqueValueParamName)
		{
			O365User o365User = null;
			if (moduleName.Equals("AzureAD"))
			{
				o365User = constructO365UserFromPSObjectForAzureAD(uniqueValue, obj, uniqueValueParamName);
			}
			else
			{
				o365User = constructO365UserFromPSObjectForMSOnline(uniqueValue, obj, uniqueValueParamName);
			}
			return o365User;
		}
		/// <summary>
		/// Reads the Licenses collection through reflection on its Count and Item indexer
		/// properties. Each license becomes a hashtable with LicenseName (AccountSkuId) and
		/// ServicePlans, and each plan records ServicePlanName, TargetClass and IsDisabled. A
		/// missing Licenses member yields a user with no licenses; any exception yields null, which
		/// the caller reports as an error.
		/// </summary>
		public O365User constructO365UserFromPSObjectForMSOnline(string uniqueValue, PSObject obj, string uniqueValueParamName)
		{
			O365User o365User = null;
			try {
				List<Hashtable> licenseDetails = new List<Hashtable>();
				object lHashArrayList = null;
				if(obj.Members["Licenses"] != null)
					lHashArrayList = obj.Members["Licenses"].Value;
				if(lHashArrayList != null) {
					Type type = lHashArrayList.GetType();
					// Item is the reflected name of the C# indexer, called below with a single int
					// index.
					PropertyInfo pi = type.GetProperty("Item");
					int licCount = (int) type.GetProperty("Count").GetValue(lHashArrayList, null);
					if(licCount > 0) {
						for (int i = 0; i < licCount; i++) {
							object lHash = pi.GetValue(lHashArrayList, new object[] { i });
							Type licenseType = lHash.GetType();
							string licenseName = (string)licenseType.GetProperty("AccountSkuId").GetValue(lHash, null);
							Hashtable license = new Hashtable();
							List<Hashtable> servicePlanList = new List<Hashtable>();
							license["LicenseName"] = licenseName;
							license["ServicePlans"] = servicePlanList;
							PropertyInfo ssPI = licenseType.GetProperty("ServiceStatus");
							Type serviceStatusListType = ssPI.GetValue(lHash, null).GetType();
							PropertyInfo ssPropInfo = serviceStatusListType.GetProperty("Item");
							object ssHashArray = ssPI.GetValue(lHash, null);
							int ssCount = (int) serviceStatusListType.GetProperty("Count").GetValue(ssHashArray, null);
							if(ssCount > 0) {
								for (int j = 0; j < ssCount; j++) {
									object ssHash = ssPropInfo.GetValue(ssHashArray, new object[] { j });
									Type serviceStatusType = ssHash.GetType();
									object sPlanObj = serviceStatusType.GetProperty("ServicePlan").GetValue(ssHash, null);
									Type servicePlanType = sPlanObj.GetType();
									string servicePlanName = (string)servicePlanType.GetProperty("ServiceName").GetValue(sPlanObj, null);
									string targetClass = servicePlanType.GetProperty("TargetClass").GetValue(sPlanObj, null).ToString();
									// A plan counts as disabled unless isProvisioned reports it
									// provisioned.
									Boolean isDisabled = true;
									if(isProvisioned(ssHash)) {
										isDisabled = false;
									}
									Hashtable servicePlan = new Hashtable();
									servicePlan["ServicePlanName"] = servicePlanName;
									servicePlan["TargetClass"] = targetClass;
									servicePlan["IsDisabled"] = isDisabled;
									servicePlanList.Add(servicePlan);
								}
							}
							licenseDetails.Add(license);
						}
					}
				}
				o365User = new O365User(uniqueValue, licenseDetails, uniqueValueParamName);
			} catch(Exception exception) {
				log("Error in constructO365UserFromPSObject: "+exception);
			}
			return o365User;
		}

		/// <summary>
		/// AssignedLicenses gives only SkuId and the disabled plan IDs. For each license,
		/// Get-AzureADSubscribedSku is run to fetch the SkuPartNumber and the SKU's full plan list,
		/// and a plan is disabled when its ID is in DisabledPlans.
		/// </summary>
		public O365User constructO365UserFromPSObjectForAzureAD(string uniqueValue, PSObject obj, string uniqueValueParamName)
		{
			O365User o365User = null;
			try {
				List<Hashtable> licenseDetails = new List<Hashtable>();

				object lHashArrayList = null;
				if(obj.Members["AssignedLicenses"] != null)
					lHashArrayList = obj.Members["AssignedLicenses"].Value;

				if(lHashArrayList != null) {
					Type type = lHashArrayList.GetType();
					PropertyInfo pi = type.GetProperty("Item");
					int licCount = (int) type.GetProperty("Count").GetValue(lHashArrayList, null);

					if(licCount > 0) {
						for (int i = 0; i < licCount; i++) {
							Hashtable license = new Hashtable();
							object lHash = pi.GetValue(lHashArrayList, new object[] { i });
							Type licenseType = lHash.GetType();
							string skuId = (string)licenseType.GetProperty("SkuId").GetValue(lHash, null);
							List<string> disabledPlans = (List<string>) licenseType.GetProperty("DisabledPlans").GetValue(lHash, null);

							PowerShell powerShellInstance = PowerShell.Create();
							// The ID is placed inside a single-quoted PowerShell string, so quotes
							// are doubled: a'b becomes a''b.
							string escapedSkuId = (skuId ?? "").Replace("'", "''");
							powerShellInstance.AddScript("Get-AzureADSubscribedSku | where-object {$_.SkuId -eq '"+ escapedSkuId + "'}");
							string AzureADSubscribedSkuError = "";
							ICollection<PSObject> skus = executeCommand(powerShellInstance, ref AzureADSubscribedSkuError);

							// If the SKU query fails or returns nothing, the license is still
							// added as an empty hashtable. With several matches, the last one sets
							// the entry.
							if(AzureADSubscribedSkuError.Length == 0 && skus != null) {
								foreach(PSObject sku in skus) {
									license["LicenseName"] = getPSObjectMemberAsString(sku, "SkuPartNumber");
									Type servicePlanListType = sku.Members["ServicePlans"].Value.GetType();
									object servicePlanObj = Activator.CreateInstance(servicePlanListType);
									servicePlanObj = sku.Members["ServicePlans"].Value;
									PropertyInfo pc = servicePlanListType.GetProperty("Count");
									int sPCount = (int) pc.GetValue(servicePlanObj, null);
									PropertyInfo spPI = servicePlanListType.GetProperty("Item");
									List<Hashtable> servicePlanList = new List<Hashtable>();
									license["ServicePlans"] = servicePlanList;
									for (int j = 0; j < sPCount; j++) {
										Hashtable servicePlan = new Hashtable();
										object spObj = spPI.GetValue(servicePlanObj, new object[] { j });
										Type servicePlanType = spObj.GetType();
										string servicePlanName = servicePlanType.GetProperty("ServicePlanName").GetValue(spObj, null).ToString();
										string servicePlanId = servicePlanType.GetProperty("ServicePlanId").GetValue(spObj, null).ToString();
										string appliesTo = servicePlanType.GetProperty("AppliesTo").GetValue(spObj, null).ToString();
										// The plan ID, not its name, is stored under
										// ServicePlanName, the same form that DisabledPlans holds
										// and that the check at 463 compares against.
										servicePlan["ServicePlanName"] = servicePlanId;
										servicePlan["TargetClass"] = appliesTo;
										servicePlan["IsDisabled"] = false;
										if(disabledPlans.Contains(servicePlanId)) {
											servicePlan["IsDisabled"] = true;
										}
										servicePlanList.Add(servicePlan);
									}
								}
							}
							licenseDetails.Add(license);
						}
					}

				}
				o365User = new O365User(uniqueValue, licenseDetails, uniqueValueParamName);
			} catch(Exception exception) {
				log("Error in constructO365UserFromPSObject: "+exception);
			}
			return o365User;
		}

		/// <summary>
		/// Sends SET_USER with the user identifier and UsageLocation. It returns an empty string or
		/// a JSON error.
		/// </summary>
		public string setUsageLocation(O365User inputO365User)
		{
			string errorString = "";
			try {
				// The identifier parameter follows the same AzureAD UserPrincipalName-to-ObjectId
				// rule as the user lookup.
				Command setUser = new Command((string)commandList["SET_USER"]);
				string uniqueValueParamName = inputO365User.getUniqueValueParamName();
				if (moduleName.Equals("AzureAD"))
				{
					if (uniqueValueParamName.Equals("UserPrincipalName", StringComparison.OrdinalIgnoreCase))
					{
						uniqueValueParamName = "ObjectId";
					}
				}
				setUser.Parameters.Add(uniqueValueParamName, inputO365User.getUniqueValue());
				setUser.Parameters.Add("UsageLocation", inputO365User.getUsageLocation());
				executeCommandJsonErrorString(setUser, ref errorString, false);
			} catch(Exception exception) {
				log("Exception in setUsageLocation: "+exception);
				errorString = constructJsonError("error", exception.Message, exception.Message, exception.GetType().ToString(), "", false);
			}
			return errorString;
		}

		/// <summary>
		/// For licenses the user already holds, the requested plans are enabled by removing them
		/// from the user's disabled list. Example: L disabled [A,B] with A requested leaves [B] as
		/// L's option. Licenses the user lacks go to addLicenses with their own disabled plans.
		/// MSOnline then makes one Set-MsolUserLicense call; AzureAD applies its options through
		/// setNewLicenseOptionForAzureAD.
		/// </summary>
		public string addToExistingLicenseAssignments(O365User o365User, O365User inputO365User)
		{
			string errorString = "";
			try {
				// maintain two lists containing new licenses to be assigned
				// first list contains license names for which no license options are there
				// second list contains License options for licenses that are already present.
				List<string> addLicenses = new List<string>();

				List<string> inputLicenseList = inputO365User.getLicenseNames();
				List<string> o365UserLicenseList = o365User.getLicenseNames();

				foreach (string license in inputLicenseList) {
					if(o365UserLicenseList.Contains(license)) {
						List<string> disabledServicePlansListForCurrentUser = o365User.getDisabledUserSPsforLicense(license);
						bool needToAddLicenseOption = false;
						List<string> inputEnabledServicePlanList = inputO365User.getEnabledUserSPsforLicense(license);
						foreach (string sp in inputEnabledServicePlanList) {

							// Only plans that are currently disabled count, so requesting plans
							// that are already enabled records no option.
							if(disabledServicePlansListForCurrentUser.Contains(sp)) {
								disabledServicePlansListForCurrentUser.Remove(sp);
								needToAddLicenseOption = true;
							}
						}

						// add license option and remove enabled service plans from disabled service plan list.
						if(needToAddLicenseOption) {
							// A non-empty option error returns at once, before any license is
							// changed.
							if(moduleName.Equals("MSOnline")) {
								string optionError = addLicenseOption(license, disabledServicePlansListForCurrentUser);
								if(optionError.Length > 0) {
									return constructJsonError("error", optionError, optionError, "", "", false);
								}
							} else {
								string planListStr = disabledPlanListToString(disabledServicePlansListForCurrentUser);
								addLicenseOption(license, planListStr, true);
							}
						}
					} else {
						addLicenses.Add(license);
						// Any other case, AzureAD or an MSOnline license with no disabled plans,
						// uses the three-argument overload with the disabled list joined as a
						// string.
						if(moduleName.Equals("MSOnline") && inputO365User.containsDisabledUserSPsforLicense(license)) {
							string optionError = addLicenseOption(license, inputO365User.getDisabledUserSPsforLicense(license));
							if(optionError.Length > 0) {
								return constructJsonError("error", optionError, optionError, "", "", false);
							}
						} else {
							string planListStr2 = disabledPlanListToString(inputO365User.getDisabledUserSPsforLicense(license));
							addLicenseOption(license, planListStr2, true);
						}
					}
				}

				// In MSOnline mode all additions and options go in one call, and the identifier
				// parameter is used without the AzureAD mapping.
				if((addLicenses.Count > 0 || licenseOptionObjects.Count > 0) && moduleName.Equals("MSOnline")) {
					Command setUser = new Command("Set-MsolUserLicense");
					setUser.Parameters.Add(o365User.getUniqueValueParamName(), o365User.getUniqueValue());

					if(addLicenses.Count > 0) {
						setUser.Parameters.Add("AddLicenses", addLicenses.ToArray());
					}
					if(licenseOptionObjects.Count > 0) {
						setUser.Parameters.Add("LicenseOptions", licenseOptionObjects.ToArray());
					}
					executeCommandJsonErrorString(setUser, ref errorString, false);
				}
				else
				{
					// AzureAD with no recorded options, or MSOnline with nothing to add, falls
					// through to the "already assigned" info message.
					if(moduleName.Equals("AzureAD") && licenseOptionAzureAD.Count>0)
					{
						errorString = setNewLicenseOptionForAzureAD(o365User.getObjectId());
					}
					else
					{
						errorString = constructJsonError("info", "admp.mgmt.o365.error.specified_lic_already_assigned", "admp.mgmt.o365.error.specified_lic_already_assigned", "", "", false);
					}
				}
			} catch(Exception exception) {
				log("Exception in addToExistingLicenseAssignments: "+exception);
				errorString = constructJsonError("error", exception.Message, exception.Message, exception.GetType().ToString(), "", false);
			}
			return errorString;
		}
	}
}
