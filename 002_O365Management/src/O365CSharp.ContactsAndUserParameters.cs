/*
 * Runs Exchange Online and AzureAD PowerShell commands for Office 365 contacts and users, and
 * turns their results into JSON strings or Hashtables for the caller. The parameters for a command
 * are staged beforehand: addParameter and the addLicenseOption overloads fill shared lists,
 * addTmpParamsToCommand or its AzureAD variant turns the tmpParameters entries into typed
 * PowerShell parameters, and clearTmpParams empties all four lists before the next command is
 * staged. The executeCommand wrapper folds the error list into one string, which is empty on
 * success, and the callers test that string. Contact creation and the generic cmdlet reader detect
 * an expired session, rebuild exchangeOnlineRunspace and run once more. getPSOHash maps one
 * returned object to the requested attributes, and loads AzureAD SKU details into
 * accountSkuDetails on first use.
 */
using System;
using System.Runtime.InteropServices;
using System.Management.Automation;
using System.Security.Cryptography.X509Certificates;
using System.Data;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using System.Reflection;

namespace O365Management
{
	public partial class O365CSharp : MarshalByRefObject
	{
		/// <summary>
		/// Runs a parameterless cmdlet on the Exchange Online pool and builds a JSON array text,
		/// one object per result that has at least one non-null Property member. On an error list
		/// it returns that error text instead. If retryOnSessionExpiry is true and the exception
		/// looks like an expired session, it rebuilds the runspace and calls itself once with retry
		/// disabled, so there is at most one retry.
		/// </summary>
		private string getExchOnlineCmdletResponse(string cmdlet, bool retryOnSessionExpiry)
		{
			// Set only in the catch block; it decides both whether the exception is returned and
			// whether the retry below runs.
			bool shouldRetryLocal = false;
			string output = "[";
			try
			{
				PowerShell powerShellObj = PowerShell.Create();
				powerShellObj.RunspacePool = exchangeOnlineRunspace;
				powerShellObj.AddCommand(cmdlet);
				string errorString = "";
				ICollection<PSObject> executeResult = executeCommand(powerShellObj, ref errorString);
				if (errorString.Length == 0 && executeResult != null)
				{
					foreach (PSObject result in executeResult)
					{
						Hashtable objectHash = new Hashtable();
						foreach (PSMemberInfo member in result.Members)
						{
							if (member != null)
							{
								// Only plain Property members are kept; other member kinds such as
								// methods and note or script properties are skipped.
								if (member.MemberType.ToString() == "Property")
								{
									if (member.Value != null)
									{
										string value = "";
										// String and object arrays become nested JSON arrays, for
										// example {"a","b"} becomes ["a", "b"]; every other value
										// is stored through ToString.
										if (member.TypeNameOfValue == "System.String[]" || member.TypeNameOfValue == "System.Object[]")
											value = serializeToJsonArray((Object[])member.Value);
										else
											value = member.Value.ToString();
										// Hashtable.Add throws on a duplicate key, so two members
										// with the same name would end up in the catch block
										// below.
										objectHash.Add(member.Name, value);
									}
								}
							}
						}
						if (objectHash.Count > 0)
						{
							output += serializeToJsonString(objectHash) + ",";
						}
					}
					output += "]";
					// The command list is cleared only on this success path.
					powerShellObj.Commands.Clear();
				}
				else
				{
					// The caller cannot tell a failure from success by the shape of the result;
					// the error text replaces the JSON array.
					output = errorString;
				}
			}
			catch (Exception e)
			{
				log(e.Message);
				// The session-expiry test looks at exception text only; the same markers in
				// errorString are not retried here.
				if (e.Message.Contains("PromptForCredential") || e.Message.Contains("CommandNotFoundException"))
				{
					log("Session Expiry occurred when trying get Exchange Online Policies.");
					shouldRetryLocal = true;
				}
				// Without a pending retry, the exception message itself is the return value.
				if (!(retryOnSessionExpiry && shouldRetryLocal))
				{
					log("Unable to get mailbox objects");
					return e.Message;
				}
			}
			if (retryOnSessionExpiry && shouldRetryLocal)
			{
				log("Retrying..");
				// Nulling the field first lets getExchangeOnlineRunspace build a new pool rather
				// than hand back the expired one.
				exchangeOnlineRunspace = null;
				if (getExchangeOnlineRunspace() == null)
				{
					log("Unable to get mailbox objects.");
					return null;
				}
				output = getExchOnlineCmdletResponse(cmdlet, false);
			}
			return output;
		}

		/// <summary>
		/// Builds New-MailContact from the staged tmpParameters and delegates to the overload below
		/// with one retry allowed. The caller must have filled tmpParameters through addParameter
		/// beforehand.
		/// </summary>
		public string createO365Contact(IntPtr javaObjHolder)
		{
			log("Creating Office 365 Contact Starts..");
			if (getExchangeOnlineRunspace() == null)
				return "admp.reports.common.text.no_data_exchange_online_found";
			PowerShell powerShellObj = PowerShell.Create();
			powerShellObj.RunspacePool = exchangeOnlineRunspace;
			powerShellObj.AddCommand("New-MailContact");
			addTmpParamsToCommand(ref powerShellObj);
			// The PowerShell object is passed on so that a retry can run the same command and
			// parameters again.
			return createO365Contact(javaObjHolder, powerShellObj, true);
		}

		/// <summary>
		/// Runs the prepared New-MailContact command. For each non-empty result it builds a
		/// Hashtable of six fields, passes it with javaObjHolder to
		/// delegateHandler.addOrUpdateData, and keeps its JSON as the return value. With several
		/// results the JSON of the last one wins; if no result qualifies, the return is an empty
		/// string.
		/// </summary>
		public string createO365Contact(IntPtr javaObjHolder, PowerShell powerShellObj, bool retryOnSessionExpiry)
		{
			string errorString = "";
			bool shouldRetryLocal = false;
			try
			{
				// Rebinding is needed because a retry replaces exchangeOnlineRunspace and reuses
				// this same PowerShell object.
				powerShellObj.RunspacePool = exchangeOnlineRunspace;
				ICollection<PSObject> executeResult = executeCommand(powerShellObj, ref errorString);
				if (errorString.Length == 0 && executeResult != null)
				{
					foreach (PSObject result in executeResult)
					{
						if (result != null && result.ToString() != "")
						{
							Hashtable contactInformation = new Hashtable();
							contactInformation["Name"] = getPSObjectMemberAsString(result, "Name");
							contactInformation["EmailAddress"] = getPSObjectMemberAsString(result, "PrimarySmtpAddress");
							contactInformation["Identity"] = getPSObjectMemberAsString(result, "Identity");
							contactInformation["ObjectId"] = getPSObjectMemberAsString(result, "ExternalDirectoryObjectId");
							contactInformation["RecipientTypeDetails"] = getPSObjectMemberAsString(result, "RecipientTypeDetails");
							contactInformation["DisplayName"] = getPSObjectMemberAsString(result, "DisplayName");
							
							log("O365 Contact Created: " + contactInformation["Name"] + ", " + contactInformation["EmailAddress"]);
							delegateHandler.addOrUpdateData(contactInformation, javaObjHolder);
							errorString = serializeToJsonString(contactInformation);
						}
					}
				}
				else
				{
					// Here the session-expiry markers are taken from the error text, not from an
					// exception.
					if (errorString.Contains("PromptForCredential") || errorString.Contains("CommandNotFoundException"))
					{
						log("Session Expiry occurred during the execution of Office 365 Contact creation going to reInitRunspaceData");
						shouldRetryLocal = true;
					}
				}
			}
			catch (Exception e)
			{
				// An exception is only logged: no retry is set up, and whatever errorString holds
				// at that point is returned.
				log("Exception occurred during the execution of Office 365 Contact Creation - " + e.Message);
			}
			if (retryOnSessionExpiry && shouldRetryLocal)
			{
				log("Retrying Contact creation");
				exchangeOnlineRunspace = null;
				if (getExchangeOnlineRunspace() == null)
					return "admp.reports.common.text.no_data_exchange_online_found";
				// The recursive call passes false, so a second expiry returns its error text
				// instead of looping.
				return createO365Contact(javaObjHolder, powerShellObj, false);
			}
			return errorString;
		}
		
		/// <summary>
		/// Quotes and escapes each element's ToString and joins them with ", ", so {1, "x"} gives
		/// ["1", "x"] and an empty array gives [].
		/// </summary>
		private static string serializeToJsonArray(Object[] list)
		{
			string JSONString = "[";
			int index = 0;
			int count = list.Length;
			while (list != null && index < count)
			{
				JSONString += "\"" + escapeStringForJson(list[index].ToString()) + "\"";
				if (index < count - 1)
					JSONString += ", ";
				index++;
			}
			JSONString += "]";
			return JSONString;
		}
		
		/// <summary>
		/// Runs Set-Contact with the staged parameters. The empty string means success, and any
		/// other value is the joined error text; the command's output objects are not used.
		/// </summary>
		public string modifyO365Contact()
		{
			log("Modifying Office 365 Contact Starts..");
			if (getExchangeOnlineRunspace() == null)
				return "admp.reports.common.text.no_data_exchange_online_found";
			string errorString = "";
			PowerShell powerShellObj = PowerShell.Create();
			powerShellObj.RunspacePool = exchangeOnlineRunspace;
			powerShellObj.AddCommand("Set-Contact");
			addTmpParamsToCommand(ref powerShellObj);
			ICollection<PSObject> executeResult = executeCommand(powerShellObj, ref errorString);
			log("cs returnStr: " + errorString);
			return errorString;
		}

		/// <summary>
		/// Same flow as modifyO365Contact, but with Set-MailContact and without logging.
		/// </summary>
		public string modifyO365MailContact()
		{
			if (getExchangeOnlineRunspace() == null)
				return "admp.reports.common.text.no_data_exchange_online_found";
			string errorString = "";
			PowerShell powerShellObj = PowerShell.Create();
			powerShellObj.RunspacePool = exchangeOnlineRunspace;
			powerShellObj.AddCommand("Set-MailContact");
			addTmpParamsToCommand(ref powerShellObj);
			ICollection<PSObject> executeResult = executeCommand(powerShellObj, ref errorString);
			return errorString;
		}

		/// <summary>
		/// Builds a Hashtable for one returned user or group, keyed by the caller's names in
		/// attributeList. The values are read from the members that getCorrespondingAttributeName
		/// maps those names to. Several attributes get special shapes: license lists, address
		/// lists, file times, group types and an inverted account flag. Attributes that are missing
		/// or null are left out.
		/// </summary>
		private Hashtable getPSOHash(PSObject pso)
		{
			Hashtable returnHash = new Hashtable();
			if(pso != null)
			{
				foreach (string item in attributeList)
				{
					string attribute = getCorrespondingAttributeName(item);
					// For AzureAD the SKU catalogue is loaded on first need. If it is still empty
					// afterwards, licenseAvailability is switched off so the load is not retried
					// on every attribute.
					if (moduleName.Equals("AzureAD") && licenseAvailability == true && this.accountSkuDetails.Count == 0)
					{
						getAccountSkuDetailsForAzureAD();
						if (accountSkuDetails.Count == 0)
							licenseAvailability = false;
					}
					if (pso.Members[attribute] != null)
					{
						dynamic value = pso.Members[attribute].Value;
						if (value != null)
						{
							// Walks each license by reflection using its Count and Item
							// properties. It records its AccountSkuId and the ServiceName of each
							// plan that isProvisioned accepts, giving entries like {LicenseName,
							// ServicePlanList}.
							if (attribute.Equals("Licenses", StringComparison.OrdinalIgnoreCase))
							{
								var type = pso.Members["Licenses"].Value.GetType();
								dynamic licenses = Activator.CreateInstance(type);
								licenses = pso.Members["Licenses"].Value;
								var count = type.GetProperty("Count");
								int licenceCount = (int)count.GetValue(licenses, null);
								var itemProp = type.GetProperty("Item");
								ArrayList licenseList = new ArrayList();
								for (int i = 0; i < licenceCount; i++)
								{
									dynamic license = itemProp.GetValue(licenses, new object[] { i });
									var licenseType = license.GetType();
									var accountSkuIdProp = licenseType.GetProperty("AccountSkuId");
									dynamic accountSkuId = accountSkuIdProp.GetValue(license, null);
									var serviceStatusProp = licenseType.GetProperty("ServiceStatus");
									dynamic serviceStatuses = serviceStatusProp.GetValue(license, null);
									var serviceStatusListType = serviceStatuses.GetType();
									var serviceStatusCountProp = serviceStatusListType.GetProperty("Count");
									var serviceStatusItemProp = serviceStatusListType.GetProperty("Item");
									int serviceStatusCount = (int)serviceStatusCountProp.GetValue(serviceStatuses, null);
									ArrayList provisionedPlanNames = new ArrayList();
									for (int j = 0; j < serviceStatusCount; j++)
									{
										dynamic ServiceStatus = serviceStatusItemProp.GetValue(serviceStatuses, new object[] { j });
										var serviceStatusType = ServiceStatus.GetType();
										var servicePlanProp = serviceStatusType.GetProperty("ServicePlan");
										dynamic servicePlan = servicePlanProp.GetValue(ServiceStatus, null);
										var servicePlanType = servicePlan.GetType();
										dynamic TargetClass = servicePlanType.GetProperty("TargetClass").GetValue(servicePlan, null).ToString();
										if (isProvisioned(ServiceStatus))
										{
											var serviceNameProp = servicePlanType.GetProperty("ServiceName");
											dynamic name = serviceNameProp.GetValue(servicePlan, null);
											provisionedPlanNames.Add(name);
										}
									}
									Hashtable licenseObj = new Hashtable();
									licenseObj.Add("LicenseName", accountSkuId);
									licenseObj.Add("ServicePlanList", provisionedPlanNames);
									licenseList.Add(licenseObj);
								}
								if (licenseList.Count > 0)
								{
									returnHash[item] = licenseList;
								}
							}
							else if (attribute.Equals("AssignedLicenses", StringComparison.OrdinalIgnoreCase))
							{
								// AzureAD licenses carry only SkuId and DisabledPlans, so names
								// come from accountSkuDetails. The provisioned plans are the SKU's
								// plans whose ServicePlanId is not in DisabledPlans. IsLicensed
								// becomes "true" whenever the list is non-empty, even if no SKU is
								// found in the catalogue.
								var type = pso.Members["AssignedLicenses"].Value.GetType();
								dynamic AssignedLicenses = Activator.CreateInstance(type);
								AssignedLicenses = pso.Members["AssignedLicenses"].Value;
								returnHash["IsLicensed"] = "false";
								var count = type.GetProperty("Count");
								int licenceCount = (int)count.GetValue(AssignedLicenses, null);
								ArrayList licenseList = new ArrayList();
								if(licenceCount > 0)
								{
									returnHash["IsLicensed"] = "true";
									var itemProp = type.GetProperty("Item");
									for (int i = 0; i < licenceCount; i++)
									{
										ArrayList provisionedPlanNames = new ArrayList();
										dynamic license = itemProp.GetValue(AssignedLicenses, new object[] { i });
										var licenseType = license.GetType();
										var skuIdProp = licenseType.GetProperty("SkuId");
										dynamic accountSkuId = skuIdProp.GetValue(license, null);
										var disabledPlansProp = licenseType.GetProperty("DisabledPlans");
										List<string> disabledPlans = (List<string>)disabledPlansProp.GetValue(license, null);
										Hashtable skuDetails = (Hashtable)accountSkuDetails[accountSkuId];
										// A SKU missing from accountSkuDetails is skipped, so the
										// license list can be shorter than the license count.
										if (skuDetails == null)
											continue;
										ArrayList serviceDetails = (ArrayList)skuDetails["ServiceDetails"];
										foreach (Hashtable serviceDetail in serviceDetails)
										{
											String serviceId = (String)serviceDetail["ServicePlanId"];
											if (!disabledPlans.Contains(serviceId))
												provisionedPlanNames.Add(serviceDetail["ServicePlan"]);
										}
										Hashtable licenseObj = new Hashtable();
										licenseObj.Add("LicenseName", skuDetails["LicenseName"]);
										licenseObj.Add("ServicePlanList", provisionedPlanNames);
										licenseList.Add(licenseObj);
									}
									if (licenseList.Count > 0)
									{
										returnHash[item] = licenseList;
									}
								}

							}
							else if (attribute.Equals("proxyaddresses", StringComparison.OrdinalIgnoreCase)
									|| attribute.Equals("EmailAddresses", StringComparison.OrdinalIgnoreCase)
									|| attribute.Equals("FullPermission", StringComparison.OrdinalIgnoreCase)
									|| attribute.Equals("GrantSendOnBehalfTo", StringComparison.OrdinalIgnoreCase)
									|| attribute.Equals("SendAs", StringComparison.OrdinalIgnoreCase)
									|| attribute.Equals("ManagedBy", StringComparison.OrdinalIgnoreCase)
									|| attribute.Equals("ModeratedBy", StringComparison.OrdinalIgnoreCase)
									|| attribute.Equals("BypassModerationFromSendersOrMembers", StringComparison.OrdinalIgnoreCase)
									|| attribute.Equals("AcceptMessagesOnlyFromSendersOrMembers", StringComparison.OrdinalIgnoreCase)
									|| attribute.Equals("Members", StringComparison.OrdinalIgnoreCase)
									|| attribute.Equals("o365SendAs", StringComparison.OrdinalIgnoreCase))
							{
								// Multi-valued address and permission attributes may arrive
								// wrapped in a PSObject; the wrapped ArrayList is taken out before
								// counting. Every element is cast to String, and an empty
								// collection leaves the key absent.
								Type objType = value.GetType();
								if (objType.Name == "PSObject")
								{
									PSObject psObj = (PSObject)value;
									value = (ArrayList)psObj.BaseObject;
									objType = value.GetType();
								}
								var count = objType.GetProperty("Count");
								int addrCount = (int)count.GetValue(value, null);
								if (addrCount > 0)
								{
									ArrayList addresses = new ArrayList();
									var itemProp = objType.GetProperty("Item");
									for (int i = 0; i < addrCount; i++)
									{
										String addr = (String)itemProp.GetValue(value, new object[] { i });
										addresses.Add(addr);
									}
									returnHash[item] = addresses;
								}
							}
							else if (attribute.Equals("LitigationHoldDuration", StringComparison.OrdinalIgnoreCase))
							{
								// Keeps the text before the first dot, so "30.00:00:00" gives
								// "30". Text with no dot, or with a dot at index 0, is kept whole.
								String dur = value.ToString();
								if (dur.IndexOf(".") > 0)
									returnHash[item] = dur.Substring(0, dur.IndexOf("."));
								else
									returnHash[item] = dur;
							}
							else if (attribute.Equals("LastLogonTime", StringComparison.OrdinalIgnoreCase) || attribute.Equals("LastLogoffTime", StringComparison.OrdinalIgnoreCase))
							{
								// Calls ToFileTime by reflection, so the value is returned as a
								// Windows file time: 100-nanosecond ticks since 1601 UTC, as a
								// decimal string.
								Type objType = value.GetType();
								MethodInfo mInfo = objType.GetMethod("ToFileTime");
								var resultList = mInfo.Invoke(value, null);
								returnHash[item] = resultList.ToString();
							}
							else if (moduleName.Equals("AzureAD") && attribute.Equals("IsLicensed"))
							{
								//for AzureAD dont want isLicensed so do nothing
								continue;
							}
							else if (attribute.Equals("SecurityEnabled"))
							{
								// The group type is derived from two flags: security and mail
								// enabled gives MailEnabledSecurity, security alone gives
								// Security, and not security gives DistributionList.
								String val2 = value.ToString();
								dynamic MailEnabled = pso.Members["MailEnabled"].Value;
								if (val2.Equals("True"))
								{
									if (MailEnabled != null && MailEnabled.ToString().Equals("True"))
										returnHash[item] = "MailEnabledSecurity";
									else
										returnHash[item] = "Security";
								}
								else
									returnHash[item] = "DistributionList";
							}
							else if (moduleName.Equals("AzureAD") && attribute.Equals("AccountEnabled")) {
								// The caller's BlockCredential maps to AccountEnabled, so the
								// value is inverted: AccountEnabled True is stored as "False".
								if (value.ToString().Equals("True"))
								{
									returnHash[item] = "False";
								}
								else
								{
									returnHash[item] = "True";
								}
							}
							else
							{
								returnHash[item] = value.ToString();
							}
						}
					}
				}
			}
			return returnHash;
		}
		/// <summary>
		/// Runs Get-AzureADSubscribedSku and fills accountSkuDetails with an entry per SkuId. Each
		/// entry holds LicenseName, taken from SkuPartNumber, and ServiceDetails, a list of
		/// {ServicePlan, ServicePlanId} pairs. The AssignedLicenses branch of getPSOHash reads this
		/// map, and a later run replaces entries with the same SkuId.
		/// </summary>
		public void getAccountSkuDetailsForAzureAD()
		{
			log("Get Account Sku Details");
			PowerShell powerShellObj = PowerShell.Create();
			powerShellObj.AddScript("Get-AzureADSubscribedSku");
			String errorString = "";
			ICollection<PSObject> executeResult = executeCommand(powerShellObj, ref errorString);
			if (errorString.Length == 0 && executeResult != null)
			{
				foreach (PSObject result in executeResult)
				{
					String skuId = getPSObjectMemberAsString(result, "SkuId");
					String skuPartNumber = getPSObjectMemberAsString(result, "SkuPartNumber");
					var type = result.Members["ServicePlans"].Value.GetType();
					dynamic ServicePlans = Activator.CreateInstance(type);
					ServicePlans = result.Members["ServicePlans"].Value;
					var count = type.GetProperty("Count");
					int serviceCount = (int)count.GetValue(ServicePlans, null);
					var itemProp = type.GetProperty("Item");
					ArrayList serviceDetails = new ArrayList();
					for (int i = 0; i < serviceCount; i++)
					{
						dynamic serviceDetail = itemProp.GetValue(ServicePlans, new object[] { i });
						var servicePlanType = serviceDetail.GetType();
						String serviceName = servicePlanType.GetProperty("ServicePlanName").GetValue(serviceDetail, null).ToString();
						
						String servicePlanId = servicePlanType.GetProperty("ServicePlanId").GetValue(serviceDetail, null).ToString();
						Hashtable serviceDet = new Hashtable();
						serviceDet.Add("ServicePlan", serviceName);
						serviceDet.Add("ServicePlanId", servicePlanId);
						serviceDetails.Add(serviceDet);
					}
					Hashtable accountSkuDeatils = new Hashtable();
					accountSkuDeatils.Add("LicenseName", skuPartNumber);
					accountSkuDeatils.Add("ServiceDetails", serviceDetails);
					accountSkuDetails[skuId] = accountSkuDeatils;
				}
			}
		}
		/// <summary>
		/// Translates a caller attribute name to the AzureAD property name, for example FirstName
		/// to GivenName. Other modules, and names without a mapping, pass through unchanged. The
		/// comparisons are case-sensitive, so only the exact text "emailaddress" maps to Mail.
		/// </summary>
		public string getCorrespondingAttributeName(string strPtr)
		{
			string attribute = "";
			if (moduleName.Equals("AzureAD"))
			{
				if (strPtr.Equals("FirstName"))
					attribute = "GivenName";
				else if (strPtr.Equals("LastName"))
					attribute = "Surname";
				else if (strPtr.Equals("Office"))
					attribute = "PhysicalDeliveryOfficeName";
				else if (strPtr.Equals("PhoneNumber"))
					attribute = "TelephoneNumber";
				else if (strPtr.Equals("MobilePhone"))
					attribute = "Mobile";
				else if (strPtr.Equals("Title"))
					attribute = "JobTitle";
				else if (strPtr.Equals("Licenses"))
					attribute = "AssignedLicenses";
				else if (strPtr.Equals("Fax"))
					attribute = "FacsimileTelephoneNumber";
				else if(strPtr.Equals("emailaddress"))
					attribute = "Mail";
				else if (strPtr.Equals("GroupType"))
					attribute = "SecurityEnabled";
				else if (strPtr.Equals("BlockCredential"))
					attribute = "AccountEnabled";
				else
					attribute = strPtr;
			}
			else
				attribute = strPtr;
			return attribute;
		}
		/// <summary>
		/// Empties all four staging lists; without this, parameters and license options staged for
		/// one command would be added to the next.
		/// </summary>
		public void clearTmpParams()
		{
			tmpParameters.Clear();
			licenseOptionObjects.Clear();
			licenseAccountSkuIds.Clear();
			licenseOptionAzureAD.Clear();
		}
		/// <summary>
		/// Stages one name/value pair for the next command. The value's two-character prefix, such
		/// as "S:" or "B:", later selects its type. It returns an empty string on success or the
		/// exception text.
		/// </summary>
		public string addParameter(string paramName, string paramValue)
		{
			string returnStr = "";
			try{
				Hashtable TmpParam = new Hashtable();
				TmpParam.Add("paramName", paramName);
				TmpParam.Add("paramValue", paramValue);
				tmpParameters.Add(TmpParam);	
			}catch(Exception e)
			{
				log(e.ToString());
				returnStr = e.ToString();
			}
			return returnStr;
		}
		/// <summary>
		/// Builds a license option for a SKU, disabling the listed service plans if there are any.
		/// It returns "" when getNewLicenseOption produced an object, and "Error" when it returned
		/// null.
		/// </summary>
		public string addLicenseOption(string accountSKUId, List<string> disabledSPs)
		{
			string returnStr = "Error";
			dynamic obj = null;
			if (disabledSPs.Count == 0) {
				obj = getNewLicenseOption(accountSKUId);
			}
			else
			{
				obj = getNewLicenseOption(accountSKUId, disabledSPs.ToArray());
			}
			if (obj != null)
			{
				licenseOptionObjects.Add(obj);
				returnStr = "";
			}
			return returnStr;
		}
		/// <summary>
		/// For AzureAD the SKU, the raw comma-separated plan text and the add/remove flag are only
		/// recorded in licenseOptionAzureAD. Otherwise the SKU id is always recorded in
		/// licenseAccountSkuIds. A license option object is built only when the plan text is not
		/// blank, and blank text counts as success.
		/// </summary>
		public string addLicenseOption(string accountSKUId, string disabledPlansStr, bool isAdd)
		{
			string returnStr = "Error";
			if (moduleName.Equals("AzureAD"))
			{
				Hashtable licenseOption = new Hashtable();
				licenseOption["SkuId"] = accountSKUId;
				licenseOption["DisabledPlan"] = disabledPlansStr;
				licenseOption["AddRemoveOption"] = isAdd;
				licenseOptionAzureAD.Add(licenseOption);
			}
			else
			{
				licenseAccountSkuIds.Add(accountSKUId);
				// Split does not trim, so "A, B" yields "A" and " B".
				string[] disabledPlans = disabledPlansStr.Split(',');
				if (disabledPlansStr.Trim().Length > 0)
				{
					dynamic obj = getNewLicenseOption(accountSKUId, disabledPlans);
					if (obj != null)
					{
						licenseOptionObjects.Add(obj);
						returnStr = "";
					}
				}
				else
				{
					returnStr = "";
				}
			}
			return returnStr;
		}
		/// <summary>
		/// Builds a license option with no disabled plans; it returns "" on success or "Error" when
		/// no object was produced.
		/// </summary>
		public string addLicenseOption(string accountSKUId){
			string returnStr = "Error";
			dynamic obj = getNewLicenseOption(accountSKUId);
			if (obj != null)
			{
				licenseOptionObjects.Add(obj);
				returnStr = "";
			}
			return returnStr;
		}
		/// <summary>
		/// Turns each staged pair into a typed parameter from its prefix. "S:x" adds the string x,
		/// "B:true" adds a Boolean, "I:" adds a GUID as base64, and "P:a b" adds the array
		/// {"a","b"}. Values without a known prefix are logged and skipped.
		/// </summary>
		private void addTmpParamsToCommand(ref PowerShell powerShellObj)
		{
			for (int i = 0; i < tmpParameters.Count; i++)
			{
				Hashtable param = (Hashtable)tmpParameters[i];
				string paramName = (string)param["paramName"];
				string paramValue = (string)param["paramValue"];
				if (paramValue.StartsWith("S:"))
				{
					powerShellObj.AddParameter(paramName, paramValue.Substring(2));
				}
				else if (paramValue.StartsWith("B:"))
				{
					// Boolean.Parse throws unless the text is "true" or "false", ignoring case and
					// surrounding spaces.
					powerShellObj.AddParameter(paramName, Boolean.Parse(paramValue.Substring(2)));
				}
				else if (paramValue.StartsWith("I:"))
				{
					String val = paramValue.Substring(2);
					// The GUID text becomes its 16-byte form, and those bytes become a
					// 24-character base64 string ending in "==".
					var guid = new Guid(val);
					string base64Guid = Convert.ToBase64String(guid.ToByteArray());
					powerShellObj.AddParameter(paramName, base64Guid);
					log("Adding ImmutableId as " + base64Guid);
				}
				else if (paramValue.StartsWith("P:"))
				{
					powerShellObj.AddParameter(paramName, paramValue.Substring(2).Split(' '));
				}
				else
				{
					log("Undetermined Parameter Type found in value: " + paramValue);
					log("Adding paramter " + paramName + " has been skipped..");
				}
			}
		}
		/// <summary>
		/// AzureAD variant of addTmpParamsToCommand. It renames string parameters to AzureAD names,
		/// sends DisplayName as both DisplayName and MailNickName, and passes Password to
		/// getNewPasswordProfile instead of adding a parameter. It has no "P:" case, so array
		/// values are logged and skipped here.
		/// </summary>
		private void addTmpParamsToCommandAzureAD(ref PowerShell powerShellObj)
		{
			for (int i = 0; i < tmpParameters.Count; i++)
			{
				Hashtable param = (Hashtable)tmpParameters[i];
				string paramName = (string)param["paramName"];
				string paramValue = (string)param["paramValue"];
				if (paramValue.StartsWith("S:"))
				{

					if(paramName.Equals("MobilePhone"))
						powerShellObj.AddParameter("Mobile", paramValue.Substring(2));
					else if (paramName.Equals("FirstName"))
						powerShellObj.AddParameter("GivenName", paramValue.Substring(2));
					else if (paramName.Equals("LastName"))
						powerShellObj.AddParameter("Surname", paramValue.Substring(2));
					else if (paramName.Equals("Password"))
						getNewPasswordProfile(paramValue.Substring(2), "false");
					else if (paramName.Equals("DisplayName"))
					{
						powerShellObj.AddParameter("DisplayName", paramValue.Substring(2));
						powerShellObj.AddParameter("MailNickName", paramValue.Substring(2));
					}
					else if (paramName.Equals("Title"))
						powerShellObj.AddParameter("JobTitle", paramValue.Substring(2));
					else if (paramName.Equals("PhoneNumber"))
						powerShellObj.AddParameter("TelephoneNumber", paramValue.Substring(2));
					else if (paramName.Equals("Fax"))
						powerShellObj.AddParameter("FacsimileTelephoneNumber", paramValue.Substring(2));
					else if (paramName.Equals("Office"))
						powerShellObj.AddParameter("PhysicalDeliveryOfficeName", paramValue.Substring(2));
					else
						powerShellObj.AddParameter(paramName, paramValue.Substring(2));
						
				}
				else if (paramValue.StartsWith("B:"))
				{
					powerShellObj.AddParameter(paramName, Boolean.Parse(paramValue.Substring(2)));
				}
				else if (paramValue.StartsWith("I:"))
				{
					String val = paramValue.Substring(2);
					var guid = new Guid(val);
					string base64Guid = Convert.ToBase64String(guid.ToByteArray());
					powerShellObj.AddParameter(paramName, base64Guid);
					log("Adding ImmutableId as " + base64Guid);
				}
				else
				{
					log("Undetermined Parameter Type found in value: " + paramValue);
					log("Adding paramter " + paramName + " has been skipped..");
				}
			}
		}

		/// <summary>
		/// Runs the command through the list-based overload and concatenates its errors with no
		/// separator. errorString is written only when errors exist, so callers start it as "" and
		/// treat the empty string as success.
		/// </summary>
		private ICollection<PSObject> executeCommand(PowerShell powerShellObj, ref string errorString)
		{
			Collection<string> errorList = new Collection<string>();
			ICollection<PSObject> executeResult = executeCommand(powerShellObj, errorList);
			StringBuilder Errors = new StringBuilder();
			if (errorList != null && errorList.Count > 0)
			{
				foreach (var val in errorList)
				{
					Errors.Append(val.ToString());
				}
			}
			if (Errors.ToString().Length > 0)
			{
				log("ErrorList: " + Errors.ToString());
				errorString = Errors.ToString();
			}
			return executeResult;
		}
		/// <summary>
		/// Forwards to the three-argument overload with true as its last argument.
		/// </summary>
		private ICollection<PSObject> executeCommand(Command shellCommand, ref string errorString)
		{
			return executeCommand(shellCommand, ref errorString, true);
		}
	}
}
