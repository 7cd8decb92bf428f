/*
 * Manages cloud user accounts by running PowerShell cmdlets on a shared runspace pool. The
 * moduleName field picks between the AzureAD and MSOnline cmdlet families. The AzureAD creation
 * paths need getNewPasswordProfile to have stored a profile in passwordValue first, and every
 * creation path reads the license lists and temporary parameters already held by the class. Reset
 * and delete first resolve a user's UserPrincipalName through getO365UserAttributeValue by
 * matching ImmutableId, then run the matching cmdlet and report the errors and the UPN as JSON.
 * Caller values put into script text go through toSingleQuotedLiteral, and checkRequirement
 * reports which of the two modules is installed.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Text;
using System.Collections;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace O365Management
{
	public partial class O365CSharp : MarshalByRefObject
	{
		/// <summary>
		/// Runs the DIR_SYNC script from commandList and converts its output to a bool. The last
		/// non-empty output object wins, and the result stays false when an error message comes
		/// back, the collection is null or nothing is returned.
		/// </summary>
		public bool getDirSyncConfiguration()
		{
			bool IsdirSyncEnabled = false;
			PowerShell psInstance = PowerShell.Create();
			psInstance.RunspacePool = powerShellRunspacePool;

			psInstance.AddScript((string)commandList["DIR_SYNC"]);

			string errMsg = "";
			ICollection<PSObject> psoCollection = executeCommand(psInstance, ref errMsg);

			if (errMsg.Length == 0 && psoCollection != null)
			{
				foreach (PSObject psObject in psoCollection)
				{
					if (psObject != null && psObject.ToString() != "")
					{
						IsdirSyncEnabled = Convert.ToBoolean(psObject.BaseObject);
					}
					log("isDirSyncEnabled: " + IsdirSyncEnabled);
				}
			}
			return IsdirSyncEnabled;
		}

		/// <summary>
		/// Returns an empty string on success and the error text or exception message otherwise, so
		/// callers test for emptiness rather than parse JSON.
		/// </summary>
		public string addO365SecurityGroupMembership(List<string> groupList, string objectId)
		{
			StringBuilder jsonResult = new StringBuilder();

			try
			{
				PowerShell psInstance = PowerShell.Create();
				psInstance.RunspacePool = powerShellRunspacePool;
				string addGroupMemberCommand = (string)commandList["ADD_GROUPMEMBER"];

				string psScript = "";
				// One command per group is joined into a single semicolon-separated script so all
				// additions run in one invocation. For groups g1 and g2 the script reads
				// "<ADD_GROUPMEMBER> 'g1' -<MEMBER_OBJECT_ID> 'id';<ADD_GROUPMEMBER> 'g2'
				// -<MEMBER_OBJECT_ID> 'id';", with both IDs quoted so a quote inside them cannot
				// end the literal.
				foreach (string objectGUID in groupList)
				{
					psScript = psScript + addGroupMemberCommand + " " + toSingleQuotedLiteral(objectGUID) + " -" + (string)commandList["MEMBER_OBJECT_ID"] + " " + toSingleQuotedLiteral(objectId) + ";";
				}

				psInstance.AddScript(psScript);
				string errMsg = "";
				ICollection<PSObject> psoCollection = executeCommand(psInstance, ref errMsg);

				if (errMsg.Length == 0 && psoCollection != null)
				{
					log("Office 365 Security Group member successfully added");
				}
				else
				{
					log("Some error occured while adding Office 365 Security Group member");
					jsonResult.Append(errMsg);
				}
				log("Returning from addO365SecurityGroupMembership..");
			}
			catch (Exception exp)
			{
				log("Exception in addO365SecurityGroupMembership in csharp: " + exp);
				jsonResult.Append(exp.Message);
			}
			return jsonResult.ToString();
		}

		/// <summary>
		/// Creates an AzureAD user with the profile stored in passwordValue by
		/// getNewPasswordProfile, and the account is always enabled. On failure the text that
		/// executeCommand left in jsonResult is returned as is, which is not the JSON object built
		/// on success.
		/// </summary>
		public string createAzureADO365User(IntPtr javaObjHolder)
		{
			string jsonResult = "";

			PowerShell psInstance = PowerShell.Create();
			psInstance.RunspacePool = powerShellRunspacePool;
			psInstance.AddCommand("New-AzureADUser");
			addTmpParamsToCommandAzureAD(ref psInstance);

			psInstance.AddParameter("PasswordProfile", passwordValue.BaseObject);
			psInstance.AddParameter("AccountEnabled", true);

			ICollection<PSObject> psoCollection = executeCommand(psInstance, ref jsonResult);

			if (jsonResult.Length == 0 && psoCollection != null)
			{
				foreach (PSObject psObject in psoCollection)
				{
					if (psObject != null && psObject.ToString() != "")
					{
						Hashtable returnInformation = new Hashtable();

						returnInformation["UserPrincipalName"] = getPSObjectMemberAsString(psObject, "UserPrincipalName");
						returnInformation["ObjectId"] = getPSObjectMemberAsString(psObject, "ObjectId");

						// New-AzureADUser gets no license here, so IsLicensed starts as "false".
						// It becomes "true" only when setNewLicenseOptionForAzureAD returns an
						// empty error string for the new ObjectId.
						returnInformation["IsLicensed"] = "false";

						if (licenseOptionAzureAD.Count > 0)
						{
							string objectId = getPSObjectMemberAsString(psObject, "ObjectId");
							string errorString = setNewLicenseOptionForAzureAD(objectId);

							if (errorString.Equals(""))
								returnInformation["IsLicensed"] = "true";
						}

						log("O365 User Created: " + returnInformation["UserPrincipalName"] + " - IsLicensed: " + returnInformation["IsLicensed"]);

						//As Po object is sent as return for the powershell command In Hashtable, the object destroys when things go out of scope
						//So add it for future reference
						delegateHandler.addOrUpdateData(getPSOHash(psObject), javaObjHolder);

						// If the command emits several objects, each one is registered with
						// delegateHandler but only the last one's JSON is returned.
						jsonResult = serializeToJsonString(returnInformation);
					}
				}
			}
			return jsonResult;
		}

		/// <summary>
		/// Licenses are passed to New-MsolUser itself, so IsLicensed is read back from the created
		/// object rather than set by a second call.
		/// </summary>
		public string createMSOnlineUser(IntPtr javaObjHolder)
		{
			string jsonResult = "";

			PowerShell psInstance = PowerShell.Create();
			psInstance.RunspacePool = powerShellRunspacePool;
			psInstance.AddCommand("New-MsolUser");
			addTmpParamsToCommand(ref psInstance);

			// Each parameter is added only when its list is non-empty, so an empty list sends no
			// LicenseAssignment or LicenseOptions parameter at all.
			if (licenseAccountSkuIds.Count > 0)
			{
				psInstance.AddParameter("LicenseAssignment", licenseAccountSkuIds.ToArray());
			}

			if (licenseOptionObjects.Count > 0)
			{
				psInstance.AddParameter("LicenseOptions", licenseOptionObjects.ToArray());
			}

			ICollection<PSObject> psoCollection = executeCommand(psInstance, ref jsonResult);
			if (jsonResult.Length == 0 && psoCollection != null)
			{
				foreach (PSObject psObject in psoCollection)
				{
					if (psObject != null && psObject.ToString() != "")
					{
						Hashtable returnInformation = new Hashtable();

						returnInformation["UserPrincipalName"] = getPSObjectMemberAsString(psObject, "UserPrincipalName");
						returnInformation["ObjectId"] = getPSObjectMemberAsString(psObject, "ObjectId");
						returnInformation["IsLicensed"] = getPSObjectMemberAsString(psObject, "IsLicensed");

						log("O365 User Created: " + returnInformation["UserPrincipalName"] + " - IsLicensed: " + returnInformation["IsLicensed"]);

						//As Po object is sent as return for the powershell command In Hashtable, the object destroys when things go out of scope
						//So add it for future reference
						delegateHandler.addOrUpdateData(getPSOHash(psObject), javaObjHolder);

						jsonResult = serializeToJsonString(returnInformation);
					}
				}
			}
			return jsonResult;
		}

		/// <summary>
		/// Any moduleName other than exactly "AzureAD" (Equals is case-sensitive) takes the
		/// MSOnline path.
		/// </summary>
		public string createO365User(IntPtr javaObjHolder)
		{
			log("Creating Office 365 User Starts..");
			string result = "";

			if (moduleName.Equals("AzureAD"))
				result = createAzureADO365User(javaObjHolder);
			else
				result = createMSOnlineUser(javaObjHolder);

			return result;
		}

		/// <summary>
		/// Resolves the UPN from objectGUID and sourceAnchorValue, sets the password, then
		/// optionally changes expiry. For pwdNeverExpires, -1 leaves expiry alone, 1 turns it off
		/// (DisablePasswordExpiration or PasswordNeverExpires true), and any other value such as 0
		/// turns it back on (None or false). Returns JSON with errorString and result set to the
		/// UPN.
		/// </summary>
		public string resetO365UserPassword(string objectGUID, string newPassword, bool mustChangePwd, string sourceAnchorValue, int pwdNeverExpires)
		{
			string result = "";
			string errorString = "";
			string upn = "";
			try
			{
				Hashtable userDetail = getO365UserAttributeValue(objectGUID, sourceAnchorValue, "UserPrincipalName");

				errorString = userDetail["errorString"].ToString();

				// Lookup error text stops the reset before any cmdlet runs; result then stays
				// empty and errorString carries the lookup error.
				if (String.IsNullOrEmpty(errorString) || errorString.Trim().Length == 0)
				{
					string UserPrincipalName = userDetail["UserPrincipalName"].ToString();
					// An empty UPN means no user matched the ImmutableId. This case is only
					// logged, so the JSON has both errorString and result empty.
					if (UserPrincipalName.Length > 0)
					{
						using PowerShell psInstance = PowerShell.Create();
						psInstance.RunspacePool = powerShellRunspacePool;

						if (moduleName.Equals("AzureAD"))
						{
							psInstance.AddCommand("Set-AzureADUserPassword");
							psInstance.AddParameter("ObjectId", UserPrincipalName);
							psInstance.AddParameter("Password", newPassword);
							psInstance.AddParameter("ForceChangePasswordNextLogin", mustChangePwd);
						}
						else
						{
							psInstance.AddCommand("Set-MsolUserPassword");
							psInstance.AddParameter("UserPrincipalName", UserPrincipalName);
							psInstance.AddParameter("NewPassword", newPassword);
							psInstance.AddParameter("ForceChangePassword", mustChangePwd);
						}

						// Streams are cleared before Invoke and the error stream is read
						// afterwards, because Invoke does not throw for non-terminating cmdlet
						// errors; each ErrorRecord's text is appended to errorString.
						psInstance.Streams.Error.Clear();
						psInstance.Streams.Warning.Clear();
						psInstance.Invoke();

						foreach (ErrorRecord errorRecord in psInstance.Streams.Error)
						{
							errorString = errorString + errorRecord.ToString();
						}

						// The expiry call still runs when the password call reported errors, and
						// its errors are appended to the same string.
						if (pwdNeverExpires != -1)
						{
							bool pwdNeverExpiresFlag = false;
							if (pwdNeverExpires == 1)
							{
								pwdNeverExpiresFlag = true;
							}
							using PowerShell expiryPsInstance = PowerShell.Create();
							expiryPsInstance.RunspacePool = powerShellRunspacePool;

							if (moduleName.Equals("AzureAD"))
							{
								expiryPsInstance.AddCommand("Set-AzureADUser");
								expiryPsInstance.AddParameter("ObjectId", UserPrincipalName);
								expiryPsInstance.AddParameter("PasswordPolicies", pwdNeverExpiresFlag ? "DisablePasswordExpiration" : "None");
							}
							else
							{
								expiryPsInstance.AddCommand("Set-MsolUser");
								expiryPsInstance.AddParameter("UserPrincipalName", UserPrincipalName);
								expiryPsInstance.AddParameter("PasswordNeverExpires", pwdNeverExpiresFlag);
							}

							expiryPsInstance.Streams.Error.Clear();
							expiryPsInstance.Streams.Warning.Clear();
							expiryPsInstance.Invoke();

							foreach (ErrorRecord errorRecord in expiryPsInstance.Streams.Error)
							{
								errorString = errorString + errorRecord.ToString();
							}
						}

						if (errorString.Length == 0)
						{
							log("Password Successfully Modified for O365 User ::" + UserPrincipalName);
						}
						else
						{
							log("Error occurred while resetO365UserPassword ::" + errorString);
						}
						// upn is set whether or not errors occurred, so callers must check
						// errorString rather than result to know the outcome.
						upn = UserPrincipalName;
					}
					else
					{
						log("O365 User Not found for Object Guid ::" + objectGUID);
					}
				}
			}
			catch (Exception exp)
			{
				log("Exception in resetO365UserPassword in csharp: " + exp);
				// On an exception errorString holds the JSON built by constructJsonError, which is
				// then nested as a string inside the outer JSON.
				errorString = constructJsonError("error", exp.Message, exp.Message, exp.GetType().ToString(), "", false);
			}
			Hashtable resultInformation = new Hashtable();
			resultInformation["errorString"] = errorString;
			resultInformation["result"] = upn;
			result = serializeToJsonString(resultInformation);
			return result;
		}

		/// <summary>
		/// Follows the same lookup-then-act flow as resetO365UserPassword and returns JSON with
		/// errorString and result set to the UPN of the targeted user.
		/// </summary>
		public string deleteO365User(string objectGUID, string sourceAnchorValue)
		{
			string result = "";
			string errorString = "";
			string upn = "";
			try
			{
				Hashtable userDetail = getO365UserAttributeValue(objectGUID, sourceAnchorValue, "UserPrincipalName");

				errorString = userDetail["errorString"].ToString();

				if (String.IsNullOrEmpty(errorString) || errorString.Trim().Length == 0)
				{
					string UserPrincipalName = userDetail["UserPrincipalName"].ToString();
					if (UserPrincipalName.Length > 0)
					{
						using PowerShell psInstance = PowerShell.Create();
						psInstance.RunspacePool = powerShellRunspacePool;

						if (moduleName.Equals("AzureAD"))
						{
							psInstance.AddCommand("Remove-AzureADUser");
							psInstance.AddParameter("ObjectId", UserPrincipalName);
						}
						else
						{
							psInstance.AddCommand("Remove-MsolUser");
							psInstance.AddParameter("UserPrincipalName", UserPrincipalName);
							psInstance.AddParameter("-force");
						}

						psInstance.Streams.Error.Clear();
						psInstance.Streams.Warning.Clear();
						psInstance.Invoke();

						foreach (ErrorRecord errorRecord in psInstance.Streams.Error)
						{
							errorString = errorString + errorRecord.ToString();
						}

						if (errorString.Length == 0)
						{
							log("O365 User deleted ::" + UserPrincipalName);
						}
						else
						{
							log("Error occurred while deleting O365 user account ::" + errorString);
						}
						upn = UserPrincipalName;
					}
					else
					{
						log("O365 User Not found for Object Guid ::" + objectGUID);
					}
				}
			}
			catch (Exception exp)
			{
				log("Exception in deleteO365User in csharp: " + exp);
				errorString = constructJsonError("error", exp.Message, exp.Message, exp.GetType().ToString(), "", false);
			}
			Hashtable resultInformation = new Hashtable();
			resultInformation["errorString"] = errorString;
			resultInformation["result"] = upn;
			result = serializeToJsonString(resultInformation);
			return result;
		}

		/// <summary>
		/// Finds users through GET_USER_ALL filtered on ImmutableId. Returns a Hashtable with
		/// attributeName (the last match's value, or "" when none match) and errorString. On
		/// exception only errorString is added, so callers must check it before reading the
		/// attribute key.
		/// </summary>
		public Hashtable getO365UserAttributeValue(string objectGUID, string sourceAnchorValue, string attributeName)
		{
			string errorString = "";
			Hashtable userInfomation = new Hashtable();
			try
			{
				string sourceAnchor = sourceAnchorValue;
				// When the caller passes the object GUID as the anchor, it is turned into
				// ImmutableId form: the 16 bytes of Guid.ToByteArray (first three fields
				// little-endian) are Base64-encoded, giving 24 characters ending in "==".
				// Otherwise sourceAnchorValue is used as given. A non-GUID string here throws
				// FormatException, which the catch turns into JSON error text.
				if (sourceAnchorValue.Equals(objectGUID))
				{
					Guid guid = new Guid(objectGUID);
					byte[] bytesGuid = guid.ToByteArray();
					sourceAnchor = Convert.ToBase64String(bytesGuid);
				}

				using PowerShell psInstance = PowerShell.Create();
				psInstance.RunspacePool = powerShellRunspacePool;
				string psScript = (string)commandList["GET_USER_ALL"] + " | where {$_.ImmutableId -eq " + toSingleQuotedLiteral(sourceAnchor) + "}";
				psInstance.AddScript(psScript);
				psInstance.Streams.Error.Clear();
				psInstance.Streams.Warning.Clear();

				string attributeValue = "";
				// A match that lacks the requested property, or whose value is null, throws on
				// ToString and ends in the catch.
				foreach (PSObject psObject in psInstance.Invoke())
				{
					attributeValue = psObject.Properties[attributeName].Value.ToString();
				}

				foreach (ErrorRecord errRecord in psInstance.Streams.Error)
				{
					errorString = errorString + errRecord.ToString();
				}

				if (errorString.Length != 0)
				{
					log("Error occurred while getting O365 user attributeValue ::" + errorString);
				}
				userInfomation.Add(attributeName, attributeValue);
				userInfomation.Add("errorString", errorString);
			}
			catch (Exception exp)
			{
				log("Exception in getO365UserAttributes in csharp: " + exp);
				errorString = constructJsonError("error", exp.Message, exp.Message, exp.GetType().ToString(), "", false);
				userInfomation.Add("errorString", errorString); ;
			}
			return userInfomation;
		}

		/// <summary>
		/// Creates an AzureAD user the same way as createAzureADO365User and also returns
		/// DisplayName. Licensing uses the ObjectId already read into the Hashtable.
		/// </summary>
		public string createO365UserFromADUserUsingAzureAD(IntPtr javaObjHolder)
		{
			string jsonResult = "";

			PowerShell psInstance = PowerShell.Create();
			psInstance.RunspacePool = powerShellRunspacePool;
			psInstance.AddCommand("New-AzureADUser");
			addTmpParamsToCommandAzureAD(ref psInstance);
			psInstance.AddParameter("PasswordProfile", passwordValue.BaseObject);
			psInstance.AddParameter("AccountEnabled", true);

			ICollection<PSObject> psoCollection = executeCommand(psInstance, ref jsonResult);

			if (jsonResult.Length == 0 && psoCollection != null)
			{
				foreach (PSObject psObject in psoCollection)
				{
					if (psObject != null && psObject.ToString() != "")
					{
						Hashtable returnInformation = new Hashtable();

						returnInformation["UserPrincipalName"] = getPSObjectMemberAsString(psObject, "UserPrincipalName");
						returnInformation["DisplayName"] = getPSObjectMemberAsString(psObject, "DisplayName");
						returnInformation["ObjectId"] = getPSObjectMemberAsString(psObject, "ObjectId");

						returnInformation["IsLicensed"] = "false";

						if (licenseOptionAzureAD.Count > 0)
						{
							string errorString = setNewLicenseOptionForAzureAD((string)returnInformation["ObjectId"]);

							if (errorString.Equals(""))
								returnInformation["IsLicensed"] = "true";
						}

						log("O365 User Created: " + returnInformation["UserPrincipalName"]);

						//As Po object is sent as return for the powershell command In Hashtable, the object destroys when things go out of scope
						//So add it for future reference
						delegateHandler.addOrUpdateData(getPSOHash(psObject), javaObjHolder);

						jsonResult = serializeToJsonString(returnInformation);
					}
				}
			}
			return jsonResult;
		}

		/// <summary>
		/// The MSOnline counterpart returns UserPrincipalName, DisplayName and ObjectId, with no
		/// IsLicensed key.
		/// </summary>
		public string createO365UserFromADUserUsingMSOnline(IntPtr javaObjHolder)
		{
			string jsonResult = "";

			PowerShell psInstance = PowerShell.Create();
			psInstance.RunspacePool = powerShellRunspacePool;
			psInstance.AddCommand("New-MsolUser");
			addTmpParamsToCommand(ref psInstance);

			if (licenseAccountSkuIds.Count > 0)
			{
				psInstance.AddParameter("LicenseAssignment", licenseAccountSkuIds.ToArray());
			}

			if (licenseOptionObjects.Count > 0)
			{
				psInstance.AddParameter("LicenseOptions", licenseOptionObjects.ToArray());
			}

			ICollection<PSObject> psoCollection = executeCommand(psInstance, ref jsonResult);

			if (jsonResult.Length == 0 && psoCollection != null)
			{
				foreach (PSObject psObject in psoCollection)
				{
					if (psObject != null && psObject.ToString() != "")
					{
						Hashtable returnInformation = new Hashtable();

						returnInformation["UserPrincipalName"] = getPSObjectMemberAsString(psObject, "UserPrincipalName");
						returnInformation["DisplayName"] = getPSObjectMemberAsString(psObject, "DisplayName");
						returnInformation["ObjectId"] = getPSObjectMemberAsString(psObject, "ObjectId");

						log("O365 User Created: " + returnInformation["UserPrincipalName"]);

						//As Po object is sent as return for the powershell command In Hashtable, the object destroys when things go out of scope
						//So add it for future reference
						delegateHandler.addOrUpdateData(getPSOHash(psObject), javaObjHolder);

						jsonResult = serializeToJsonString(returnInformation);
					}
				}
			}
			return jsonResult;
		}

		/// <summary>
		/// Chooses the creation path by moduleName alone.
		/// </summary>
		public string createO365UserFromADUser(string tenantId, IntPtr javaObjHolder)
		{
			string result = "";

			if (moduleName.Equals("AzureAD"))
				result = createO365UserFromADUserUsingAzureAD(javaObjHolder);
			else
				result = createO365UserFromADUserUsingMSOnline(javaObjHolder);

			return result;
		}


		/// <summary>
		/// Builds an AzureAD PasswordProfile object in PowerShell and keeps it in passwordValue for
		/// later New-AzureADUser calls. Returns "" once a non-null object comes back and "Error"
		/// otherwise; err is logged even when empty.
		/// </summary>
		public string getNewPasswordProfile(string password, string forceChangePassword)
		{
			string errMsg = "Error";
			PowerShell psInstance = PowerShell.Create();
			psInstance.RunspacePool = powerShellRunspacePool;
			String script = "$passwordProfile = New-Object -TypeName Microsoft.Open.AzureAD.Model.PasswordProfile;";
			// ForceChangePasswordNextLogin is parsed as "true" or "false": assigned as a string,
			// PowerShell would turn any non-empty text, "false" too, into $true.
			script = script + "$passwordProfile.Password = " + toSingleQuotedLiteral(password) + ";" + "$passwordProfile.ForceChangePasswordNextLogin = [bool]::Parse(" + toSingleQuotedLiteral(forceChangePassword) + ");" + "$passwordProfile;";
			psInstance.AddScript(script);
			string err = "";
			ICollection<PSObject> psoCollection = executeCommand(psInstance, ref err);
			log("Error while getting Password: " + err);
			if (psoCollection != null)
			{
				foreach (PSObject psObject in psoCollection)
				{
					if (psObject != null)
					{
						this.passwordValue = psObject;
						errMsg = "";
					}
				}
			}
			else
			{
				log("Getting Password returned null");
			}
			return errMsg;
		}

		/// <summary>
		/// Builds one script that creates an AssignedLicense variable per licenseOptionAzureAD
		/// entry and a single AssignedLicenses object, then calls Set-AzureADUserLicense for
		/// objectId. Returns the error text, so "" means success.
		/// </summary>
		private string setNewLicenseOptionForAzureAD(string objectId)
		{
			string script = "";

			int count = 0;
			string licensesScript = "$ls = New-Object -TypeName Microsoft.Open.AzureAD.Model.AssignedLicenses;";

			String addLicense = "";
			String removeLicense = "";
			// Each entry's SkuId value is matched against SkuPartNumber and resolved to the real
			// SkuId by Get-AzureADSubscribedSku inside the script. Entries with AddRemoveOption
			// true go to AddLicenses as whole objects, and false entries go to RemoveLicenses by
			// SkuId only. For {A, "p1,p2", true} and {B, "", false} the script ends with
			// "$ls.AddLicenses = $l0;$ls.RemoveLicenses = $l1.SkuId;".
			foreach (Hashtable ht in licenseOptionAzureAD)
			{
				string licenseScript = "";
				string SkuId = (string)ht["SkuId"];
				string DisabledPlan = (string)ht["DisabledPlan"];
				bool licenseOption = (bool)ht["AddRemoveOption"];
				if (DisabledPlan.Trim().Length > 0)
				{
					// Split on ',' keeps surrounding spaces, so "p1, p2" yields " p2" as a plan
					// name.
					string[] plans = DisabledPlan.Split(',');
					// $list is created anew for each entry, so each $lN keeps a reference to its
					// own list of disabled plans.
					string disablePlan = "$list = new-object -type System.Collections.Generic.List[String];";
					foreach (string plan in plans)
					{
						disablePlan = disablePlan + "$list.Add(" + toSingleQuotedLiteral(plan) + ");";
					}
					licenseScript = "$l" + count + " = New-Object -TypeName Microsoft.Open.AzureAD.Model.AssignedLicense;$l" + count + ".SkuId = (Get-AzureADSubscribedSku | Where-Object {$_.SkuPartNumber -eq " + toSingleQuotedLiteral(SkuId) + "}).SkuId;" + disablePlan + " $l" + count + ".DisabledPlans = $list;";
				}
				else
				{
					licenseScript = "$l" + count + " = New-Object -TypeName Microsoft.Open.AzureAD.Model.AssignedLicense;$l" + count + ".SkuId = (Get-AzureADSubscribedSku | Where-Object {$_.SkuPartNumber -eq " + toSingleQuotedLiteral(SkuId) + "}).SkuId;";
				}
				script = script + licenseScript;
				if (licenseOption)
				{
					if (!addLicense.Equals(""))
						addLicense = addLicense + ",";
					addLicense = addLicense + "$l" + count;
				}
				else
				{
					if (!removeLicense.Equals(""))
						removeLicense = removeLicense + ",";
					removeLicense = removeLicense + "$l" + count + ".SkuId";
				}
				// count gives each entry a distinct variable name ($l0, $l1, ...) so one entry
				// does not overwrite another.
				count++;
			}
			if (!addLicense.Equals(""))
				licensesScript = licensesScript + "$ls.AddLicenses = " + addLicense + ";";
			if (!removeLicense.Equals(""))
				licensesScript = licensesScript + "$ls.RemoveLicenses = " + removeLicense + ";";

			script = script + licensesScript + ";Set-AzureADUserLicense -ObjectId " + toSingleQuotedLiteral(objectId) + " -AssignedLicenses $ls;";
			log("script :" + script);

			PowerShell psInstance = PowerShell.Create();
			psInstance.RunspacePool = powerShellRunspacePool;
			psInstance.AddScript(script);
			string err = "";
			ICollection<PSObject> psoCollection = powershellInvoke(psInstance, ref err);
			log("Error while setting License: " + err);
			return err;
		}

		/// <summary>
		/// Returns the BaseObject of the first non-null output of New-MsolLicenseOptions, or null
		/// when there is none. The error text is only logged.
		/// </summary>
		private Object getNewLicenseOption(string accountSKUId, string[] disabledPlans)
		{
			PowerShell psInstance = PowerShell.Create();
			psInstance.RunspacePool = powerShellRunspacePool;
			psInstance.AddCommand("New-MsolLicenseOptions");
			psInstance.AddParameter("AccountSkuId", accountSKUId);
			psInstance.AddParameter("DisabledPlans", disabledPlans);

			string err = "";
			ICollection<PSObject> psoCollection = executeCommand(psInstance, ref err);
			log("Error while getting License: " + err);

			if (psoCollection != null)
			{
				foreach (PSObject psObject in psoCollection)
				{
					if (psObject != null)
					{
						return psObject.BaseObject;
					}
				}
			}
			else
			{
				log("Getting New License returned null");
			}
			return null;
		}

		/// <summary>
		/// This overload takes no disabled plans. It runs through the Command-based executeCommand
		/// overload and logs only when err is non-empty.
		/// </summary>
		private Object getNewLicenseOption(string accountSKUId)
		{
			Command myCommand = new Command("New-MsolLicenseOptions");
			myCommand.Parameters.Add("AccountSkuId", accountSKUId);

			string err = "";
			ICollection<PSObject> psoCollection = executeCommand(myCommand, ref err);
			if (err.Length > 0)
				log("Error while getting License: " + err);

			if (psoCollection != null)
			{
				foreach (PSObject psObject in psoCollection)
				{
					if (psObject != null)
					{
						return psObject.BaseObject;
					}
				}
			}
			else
			{
				log("Getting New License returned null");
			}
			return null;
		}

		/// <summary>
		/// Sets a process-scoped execution policy, then checks AzureAD before MSOnline with
		/// Get-Module -ListAvailable. Returns the first module name found, or "" when neither is
		/// found or an exception occurs. It creates its own PowerShell instance and does not attach
		/// the runspace pool.
		/// </summary>
		public string checkRequirement()
		{
			bool status = false;
			String errMsg = "";
			string[] requiredModules = { "AzureAD", "MSOnline" };
			PowerShell psInstance = null;
			try
			{
				psInstance = PowerShell.Create();
				// The -Scope process setting applies only to the current process.
				psInstance.Commands.AddScript("Set-ExecutionPolicy -ExecutionPolicy RemoteSigned -Force -Scope process");
				psInstance.Invoke();
				psInstance.Commands.Clear();
				psInstance.Streams.Error.Clear();
				foreach (string module in requiredModules)
				{
					// The script always outputs the text 'true' or 'false', which
					// Convert.ToBoolean parses into status.
					psInstance.AddScript("$status ='false';if(Get-Module -ListAvailable -Name " + module + "){$status='true';}$status;");
					ICollection<PSObject> result = psInstance.Invoke();

					if (psInstance.Streams.Error.Count > 0)
					{
						StringBuilder err = new StringBuilder();
						foreach (ErrorRecord record in psInstance.Streams.Error)
						{
							Exception exception = record.Exception;
							err.Append(exception.Message);
						}
						log("Error occurred while checking requirements " + err.ToString());
					}
					else
					{
						if (result.Count > 0)
						{
							foreach (PSObject psObject in result)
							{
								log(module + " module installed or not- " + psObject.ToString());
								status = Convert.ToBoolean(psObject.BaseObject);
								if (status)
									errMsg = module;
							}
						}
					}
					// Stopping at the first module found gives AzureAD priority when both are
					// installed.
					if (!errMsg.Equals(""))
						break;
					// Clearing commands and errors keeps the next module's script from running
					// together with this one and keeps old errors out of its check.
					psInstance.Commands.Clear();
					psInstance.Streams.Error.Clear();
				}
			}
			catch (Exception ex)
			{
				log("Exception -" + ex.Message);
				log(ex.StackTrace);
			}
			finally
			{
				// Dispose sits in its own try so a failure while disposing is only logged and
				// errMsg is still returned.
				try
				{
					if (psInstance != null)
						psInstance.Dispose();
				}
				catch (Exception exp)
				{
					log("Exception when disposing PowerShell Object: " + exp);
				}
			}
			return errMsg;
		}

		/// <summary>
		/// Wraps the value in single quotes after EscapeSingleQuotedStringContent doubles any
		/// single-quote characters, so a'b becomes 'a''b' and null becomes ''. PowerShell does not
		/// expand $ or backticks inside single quotes.
		/// </summary>
		private static string toSingleQuotedLiteral(string value)
		{
			return "'" + CodeGeneration.EscapeSingleQuotedStringContent(value ?? "") + "'";
		}
	}
}
