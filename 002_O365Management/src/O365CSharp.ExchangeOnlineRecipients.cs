/*
 * Runs Exchange Online cmdlets through the shared exchangeOnlineRunspace pool to create and modify
 * mailboxes, users, calendar processing and distribution groups, and to list users, groups,
 * contacts and mailbox values. Most public methods create a PowerShell object, attach the pool
 * from getExchangeOnlineRunspace, add a cmdlet plus parameters from addTmpParamsToCommand, and
 * pass it to a private overload with retry enabled. That overload runs the command and returns
 * JSON, "{}" or error text. When the error text contains PromptForCredential or
 * CommandNotFoundException, it treats the session as expired, clears the shared pool field, gets a
 * pool again and reruns the same command once with retry disabled. The distribution group methods
 * build PowerShell script text, quoting values with quoteForScript and checking parameter names
 * with parameterName before joining them in.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using Microsoft.PowerShell;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Web.Services.Description;

namespace O365Management
{
    public partial class O365CSharp :MarshalByRefObject
    {
		private String createO365SharedMailbox(PowerShell powerShellObj, bool retryOnSessionExpiry)
		{
			string errorMsg = "";
			bool isSessionExpired = false;
			try
			{
				// executeCommand fills errorMsg by ref; a run counts as a success only when that
				// text stays empty and the collection is non-null.
				ICollection<PSObject> result = executeCommand(powerShellObj, ref errorMsg);
				if (errorMsg.Length == 0 && result != null)
				{
					// Each non-empty result object overwrites errorMsg, so if several objects come
					// back, only the last one's JSON is returned. An empty collection returns "".
					foreach (PSObject obj in result)
					{
						if (obj != null && obj.ToString() != "")
						{
							Hashtable objHash = new Hashtable();
							objHash["Name"] = getPSObjectMemberAsString(obj, "Name");
							log("O365 Shared Mailbox Created: " + objHash["Name"]);

							errorMsg = serializeToJsonString(objHash);
						}
					}
				}
				else if (errorMsg.Contains("PromptForCredential") || errorMsg.Contains("CommandNotFoundException"))
				{
					// These two substrings in the error text are the only signals this code takes
					// as an expired remote session; any other error text is returned unchanged.
					log("Session Expiry occurred during the execution of SharedMailbox going to reInitRunspaceData");
					isSessionExpired = true;
				}
			}
			catch (Exception e)
			{
				log("Exception occurred during the execution of SharedMailbox - " + e.Message);
			}

			// The recursive call passes false, so at most one retry happens however many times the
			// session expires.
			if (isSessionExpired && retryOnSessionExpiry)
			{
				log("Retrying SharedMailbox..");
				// The shared pool reference is cleared before getExchangeOnlineRunspace is called
				// again. If that call yields null, the no-data key is returned instead of a retry.
				exchangeOnlineRunspace = null;
				if (getExchangeOnlineRunspace() == null)
				{
					return "admp.reports.common.text.no_data_exchange_online_found";
				}
				// The same PowerShell object is reused, so the cmdlet and parameters added by the
				// caller run again unchanged on the new pool.
				powerShellObj.RunspacePool = exchangeOnlineRunspace;
				errorMsg = createO365SharedMailbox(powerShellObj, false);
			}
			else if (isSessionExpired)
			{
				// Only this shared-mailbox path maps an expiry with retry disabled to a
				// session-expired key; the other create and modify paths return the raw error
				// text.
				return "admp.mgmt.o365.error.session_expired";
			}

			return errorMsg;
		}

		public String createO365ResourceMailbox(string resourceType)
		{
			log("Creating Office 365 Resource Mailbox Starts..");
			// The PowerShell object is created before the pool check, and the method returns the
			// no-data key if no pool is available.
			PowerShell powerShellObj = PowerShell.Create();
			if (getExchangeOnlineRunspace() == null)
			{
				return "admp.reports.common.text.no_data_exchange_online_found";
			}
			powerShellObj.RunspacePool = exchangeOnlineRunspace;

			powerShellObj.AddCommand("New-Mailbox");

			// addTmpParamsToCommand takes the object by ref and adds its parameters before the
			// resource-type switch is appended.
			addTmpParamsToCommand(ref powerShellObj);

			// The one-argument AddParameter adds resourceType as a switch with no value. For
			// example, "Room" makes the command New-Mailbox ... -Room.
			powerShellObj.AddParameter(resourceType);

			return createO365ResourceMailbox(powerShellObj, true);
		}

		/// <summary>
		/// Works like the shared-mailbox overload, but the JSON holds both Name and Identity of the
		/// created mailbox. If the session has expired and no retry remains, the expiry error text
		/// itself is returned.
		/// </summary>
		private String createO365ResourceMailbox(PowerShell powerShellObj, bool retryOnSessionExpiry)
		{
			string errorMsg = "";
			bool isSessionExpired = false;
			try
			{
				ICollection<PSObject> result = executeCommand(powerShellObj, ref errorMsg);
				if (errorMsg.Length == 0 && result != null)
				{
					foreach (PSObject obj in result)
					{
						if (obj != null && obj.ToString() != "")
						{
							Hashtable objHash = new Hashtable();
							objHash["Name"] = getPSObjectMemberAsString(obj, "Name");
							objHash["Identity"] = getPSObjectMemberAsString(obj, "Identity");
							log("O365 Resource Mailbox Created: " + objHash["Name"]);
							// For a single created mailbox, the JSON object carries two keys, Name
							// and Identity, read as strings from the result.
							errorMsg = serializeToJsonString(objHash);
						}
					}
				}
				else if (errorMsg.Contains("PromptForCredential") || errorMsg.Contains("CommandNotFoundException"))
				{
					log("Session Expiry occurred during the execution of Resource Mailbox going to reInitRunspaceData");
					isSessionExpired = true;
				}
			}
			catch (Exception e)
			{
				log("Exception during the execution of Resource Mailbox - " + e.Message);
			}

			if (isSessionExpired && retryOnSessionExpiry)
			{
				log("Retrying Resource Mailbox..");
				exchangeOnlineRunspace = null;
				if (getExchangeOnlineRunspace() == null)
				{
					return "admp.reports.common.text.no_data_exchange_online_found";
				}
				powerShellObj.RunspacePool = exchangeOnlineRunspace;
				errorMsg = createO365ResourceMailbox(powerShellObj, false);
			}

			return errorMsg;
		}

		public String modifyO365ResourceMailbox()
		{
			log("Modifing Resource Mailbox Starts..");
			// Set-Mailbox runs with only the parameters from addTmpParamsToCommand; there is no
			// extra switch here, unlike the create path.
			PowerShell powerShellObj = PowerShell.Create();
			if (getExchangeOnlineRunspace() == null)
			{
				return "admp.reports.common.text.no_data_exchange_online_found";
			}
			powerShellObj.RunspacePool = exchangeOnlineRunspace;

			powerShellObj.AddCommand("Set-Mailbox");

			addTmpParamsToCommand(ref powerShellObj);

			return modifyO365ResourceMailbox(powerShellObj, true);
		}

		/// <summary>
		/// On success it returns JSON with the modified mailbox's Name. Otherwise it follows the
		/// same single-retry rule on expiry.
		/// </summary>
		private String modifyO365ResourceMailbox(PowerShell powerShellObj, bool retryOnSessionExpiry)
		{
			string errorMsg = "";
			bool isSessionExpired = false;
			try
			{
				ICollection<PSObject> result = executeCommand(powerShellObj, ref errorMsg);
				if (errorMsg.Length == 0 && result != null)
				{
					foreach (PSObject obj in result)
					{
						if (obj != null && obj.ToString() != "")
						{
							Hashtable objHash = new Hashtable();
							objHash["Name"] = getPSObjectMemberAsString(obj, "Name");
							log("Resource Mailbox Modified: " + objHash["Name"]);
							errorMsg = serializeToJsonString(objHash);
						}
					}
				}
				else if (errorMsg.Contains("PromptForCredential") || errorMsg.Contains("CommandNotFoundException"))
				{
					log("Session Expiry occurred during the modifying Resource Mailbox going to reInitRunspaceData");
					isSessionExpired = true;
				}
			}
			catch (Exception e)
			{
				log("Exception during the modifying Resource Mailbox - " + e.Message);
			}

			if (isSessionExpired && retryOnSessionExpiry)
			{
				log("Retrying to modify Resource Mailbox..");
				exchangeOnlineRunspace = null;
				if (getExchangeOnlineRunspace() == null)
				{
					return "admp.reports.common.text.no_data_exchange_online_found";
				}
				powerShellObj.RunspacePool = exchangeOnlineRunspace;
				errorMsg = modifyO365ResourceMailbox(powerShellObj, false);
			}

			return errorMsg;
		}

		public String modifyO365CalenderProcessing()
		{
			log("Modifing Resource Mailbox Calender Starts..");
			// Builds Set-CalendarProcessing with the pending parameters and sends it through the
			// retrying overload.
			PowerShell powerShellObj = PowerShell.Create();
			if (getExchangeOnlineRunspace() == null)
			{
				return "admp.reports.common.text.no_data_exchange_online_found";
			}
			powerShellObj.RunspacePool = exchangeOnlineRunspace;

			powerShellObj.AddCommand("Set-CalendarProcessing");

			addTmpParamsToCommand(ref powerShellObj);

			return modifyO365CalenderProcessing(powerShellObj, true);
		}

		private String modifyO365CalenderProcessing(PowerShell powerShellObj, bool retryOnSessionExpiry)
		{
			string errorMsg = "";
			bool isSessionExpired = false;
			try
			{
				// This path uses powershellInvoke instead of executeCommand, and it does not read
				// the output.
				ICollection<PSObject> result = powershellInvoke(powerShellObj, ref errorMsg);
				if (errorMsg.Length == 0 && result != null)
				{
					// Any successful run, even with an empty result, returns the empty JSON object
					// "{}".
					return "{}";
				}
				else if (errorMsg.Contains("PromptForCredential") || errorMsg.Contains("CommandNotFoundException"))
				{
					log("Session Expiry occurred during the modifying Resource Mailbox going to reInitRunspaceData");
					isSessionExpired = true;
				}
				else
				{
					// Other errors are thrown here only so the catch logs them. The method then
					// returns whatever error text powershellInvoke placed in errorMsg.
					throw new Exception("Unexpected Error");
				}
			}
			catch (Exception e)
			{
				log("Exception during the modifying Calender properties for Resource Mailbox - " + e.Message);
			}

			if (isSessionExpired && retryOnSessionExpiry)
			{
				log("Retrying to modify Resource Mailbox..");
				exchangeOnlineRunspace = null;
				if (getExchangeOnlineRunspace() == null)
				{
					return "admp.reports.common.text.no_data_exchange_online_found";
				}
				powerShellObj.RunspacePool = exchangeOnlineRunspace;
				errorMsg = modifyO365CalenderProcessing(powerShellObj, false);
			}

			return errorMsg;
		}

		public String modifyO365User()
		{
			log("Modifing Resource Mailbox User Starts..");
			// Same shape as the calendar path, but the cmdlet is Set-User.
			PowerShell powerShellObj = PowerShell.Create();
			if (getExchangeOnlineRunspace() == null)
			{
				return "admp.reports.common.text.no_data_exchange_online_found";
			}
			powerShellObj.RunspacePool = exchangeOnlineRunspace;

			powerShellObj.AddCommand("Set-User");

			addTmpParamsToCommand(ref powerShellObj);

			return modifyO365User(powerShellObj, true);
		}

		/// <summary>
		/// Returns "{}" on success and the error text otherwise. An expired session is retried once
		/// on a newly obtained pool.
		/// </summary>
		private String modifyO365User(PowerShell powerShellObj, bool retryOnSessionExpiry)
		{
			string errorMsg = "";
			bool isSessionExpired = false;
			try
			{
				ICollection<PSObject> result = powershellInvoke(powerShellObj, ref errorMsg);
				if (errorMsg.Length == 0 && result != null)
				{
					return "{}";
				}
				else if (errorMsg.Contains("PromptForCredential") || errorMsg.Contains("CommandNotFoundException"))
				{
					log("Session Expiry occurred during the modifying Resource Mailbox going to reInitRunspaceData");
					isSessionExpired = true;
				}
				else
				{
					throw new Exception("Unexpected Error");
				}
			}
			catch (Exception e)
			{
				log("Exception during the modifying Calender properties for Resource Mailbox - " + e.Message);
			}

			if (isSessionExpired && retryOnSessionExpiry)
			{
				log("Retrying to modify Resource Mailbox user..");
				exchangeOnlineRunspace = null;
				if (getExchangeOnlineRunspace() == null)
				{
					return "admp.reports.common.text.no_data_exchange_online_found";
				}
				powerShellObj.RunspacePool = exchangeOnlineRunspace;
				errorMsg = modifyO365User(powerShellObj, false);
			}

			return errorMsg;
		}

		public String getExchangeOnlineUsers(bool isDirSyncEnabled)
		{
			// The runO365Report result replaces this builder. If an exception occurs, its message
			// is appended to whichever builder result holds at that point.
			StringBuilder result = new StringBuilder();
			try
			{
				PowerShell powerShellObj = PowerShell.Create();

				if (getExchangeOnlineRunspace() == null)
				{
					// Report methods return the "try later" variant of the no-data key instead of
					// the plain one used by the create and modify paths.
					return "admp.reports.common.text.no_data_exchange_online_found_try_later";
				}
				powerShellObj.RunspacePool = exchangeOnlineRunspace;

				string cmdToExecute = "";
				// With dir sync enabled, every user is listed. Otherwise, users whose
				// RecipientTypeDetails is DiscoveryMailbox are filtered out in the script.
				if(isDirSyncEnabled)
				{
					cmdToExecute = "Get-User -resultSize unlimited";
					powerShellObj.AddScript(cmdToExecute);
				}
				else
				{
					cmdToExecute = "Get-User -ResultSize unlimited | Where-Object {$_.RecipientTypeDetails -ne \"DiscoveryMailbox\"}";
					powerShellObj.AddScript(cmdToExecute);
				}

				// The second argument true is passed to runO365Report, as in the other report
				// methods.
				result = runO365Report( powerShellObj, true);
				
				log("Returning from getExchangeOnlineUsers..");
			}
			catch (Exception ex)
			{
				log("Exception in getExchangeOnlineUsers in csharp: " + ex);
				result.Append(ex.Message);
			}
			return result.ToString();
		}

		public String getExchangeOnlineGroups()
		{
			StringBuilder result = new StringBuilder();
			try
			{
				PowerShell powerShellObj = PowerShell.Create();
				if(getExchangeOnlineRunspace() == null)
				{
					return "admp.reports.common.text.no_data_exchange_online_found_try_later";
				}
				powerShellObj.RunspacePool = exchangeOnlineRunspace;

				powerShellObj.AddCommand("Get-DistributionGroup");
				// The string "unlimited" lifts the default result-size limit so that every
				// distribution group is returned.
				powerShellObj.AddParameter("ResultSize", "unlimited");
				
				result = runO365Report(powerShellObj, true);

				log("Returning from getExchangeOnlineGroups..");
			}
			catch (Exception ex)
			{
				log("Exception in getExchangeOnlineGroups in csharp: " + ex);
				result.Append(ex.Message);
			}
			return result.ToString();
		}

		public String getExchangeOnlineContacts()
		{
			StringBuilder result = new StringBuilder();
			try
			{
				PowerShell powerShellObj = PowerShell.Create();
				if (getExchangeOnlineRunspace() == null)
				{
					return "admp.reports.common.text.no_data_exchange_online_found_try_later";
				}
				powerShellObj.RunspacePool = exchangeOnlineRunspace;

				powerShellObj.AddCommand("Get-MailContact");
				// Mail contacts are fetched with the same unlimited result size and returned
				// through runO365Report.
				powerShellObj.AddParameter("ResultSize", "unlimited");

				result = runO365Report(powerShellObj, true);

				log("Returning from getExchangeOnlineContacts..");
			}
			catch (Exception ex)
			{
				log("Exception in getExchangeOnlineContacts in csharp: " + ex);
				result.Append(ex.Message);
			}
			return result.ToString();
		}

		/// <summary>
		/// Wraps a value in single quotes for PowerShell script text. Each apostrophe and each
		/// typographic single quote (U+2018, U+2019, U+201A, U+201B) is written twice, because
		/// PowerShell reads all of them as single-quote characters and a doubled one is taken as a
		/// literal. For example, O'Neil becomes 'O''Neil', and null becomes ''.
		/// </summary>
		private static string quoteForScript(string value)
		{
			if (value == null)
				return "''";
			StringBuilder quoted = new StringBuilder("'");
			foreach (char ch in value)
			{
				if (ch == '\'' || ch == '\u2018' || ch == '\u2019' || ch == '\u201A' || ch == '\u201B')
					quoted.Append(ch);
				quoted.Append(ch);
			}
			quoted.Append("'");
			return quoted.ToString();
		}

		/// <summary>
		/// Splits a comma list, trims each item and quotes it, but leaves $true, $false and $null
		/// bare in any letter case. For example, "a b, $TRUE" becomes 'a b',$TRUE, and "a,,b"
		/// becomes 'a','','b'.
		/// </summary>
		private static string quoteListForScript(string value)
		{
			StringBuilder list = new StringBuilder();
			foreach (string part in value.Split(','))
			{
				string item = part.Trim();
				if (list.Length > 0)
					list.Append(",");
				if (item.Equals("$true", StringComparison.OrdinalIgnoreCase) || item.Equals("$false", StringComparison.OrdinalIgnoreCase) || item.Equals("$null", StringComparison.OrdinalIgnoreCase))
					list.Append(item);
				else
					list.Append(quoteForScript(item));
			}
			return list.ToString();
		}

		/// <summary>
		/// Parameter names are joined to the script unquoted. Only letters, digits and underscores
		/// pass, so a name cannot bring spaces, dashes, quotes or semicolons into the command. An
		/// empty or null name throws ArgumentException.
		/// </summary>
		private static string parameterName(string name)
		{
			if (String.IsNullOrEmpty(name))
				throw new ArgumentException("Invalid parameter name");
			foreach (char ch in name)
			{
				// char.IsLetterOrDigit accepts Unicode letters and digits as well as ASCII ones.
				if (!(char.IsLetterOrDigit(ch) || ch == '_'))
					throw new ArgumentException("Invalid parameter name: " + name);
			}
			return name;
		}

		/// <summary>
		/// Builds one script that selects the requested attributes of a group from attributeList.
		/// Notes, Members and o365SendAs need separate cmdlets, so their values are gathered first
		/// and attached afterwards as note properties. Returns the table from getPSOHash of the
		/// last non-empty result, an empty table on error, or null when no pool is available.
		/// </summary>
		public Hashtable getDistGroupProperties(String objectId, bool retryOnSessionExpiry)
		{
			log("Getting details for exchange online dist groups");
			Hashtable groupHashTable = new Hashtable();
			string errorMsg = "";
			bool notes = false;
			bool members = false;
			bool sendAs = false;
			bool isSessionExpired = false;

			try
			{
				String selectStr = "";
				String cmdToExec = "";
				foreach (string attribute in attributeList)
				{
					if (attribute.Equals("Notes", StringComparison.OrdinalIgnoreCase))
					{
						notes = true;
						cmdToExec += "$groupDetails = Get-Group -Identity " + quoteForScript(objectId) + " | Select-Object Notes;";
					}
					else if (attribute.Equals("Members", StringComparison.OrdinalIgnoreCase))
					{
						members = true;
						cmdToExec += "$groupMember = Get-DistributionGroupMember -Identity " + quoteForScript(objectId) + " | Select-Object Identity;";
						cmdToExec += "$memberList = New-Object System.collections.ArrayList;";
						// Only each member's Identity is kept, and [void] drops the index that
						// ArrayList.Add returns so that it does not appear in the script output.
						cmdToExec += "foreach($member in $groupMember){[void]$memberList.Add($member.Identity)};";
					}
					else if (attribute.Equals("o365SendAs", StringComparison.OrdinalIgnoreCase))
					{
						sendAs = true;
						cmdToExec += "$sendAs = Get-RecipientPermission -Identity " + quoteForScript(objectId) + " | Select-Object Trustee;";
						cmdToExec += "$sendAsList = New-Object System.collections.ArrayList;";
						cmdToExec += "foreach($obj in $sendAs){[void]$sendAsList.Add($obj.Trustee)};";
					}
					else
					{
						// The check is made on the quoted form, so an attribute is listed once:
						// 'Name' does not match inside 'DisplayName'. The check is case-sensitive,
						// however.
						if (!selectStr.Contains(quoteForScript(attribute)))
						{
							if (selectStr.Length > 0)
								selectStr += ",";
							selectStr += quoteForScript(attribute);
						}
					}
				}

				// The group's own properties are selected from the quoted list built above, and
				// the separately fetched values are then added onto this object.
				cmdToExec += (
					"$o365DistGroup = Get-DistributionGroup -Identity " + quoteForScript(objectId) + " | Select-Object " + selectStr + ";"
				);

				if (notes)
					cmdToExec += "add-Member -InputObject $o365DistGroup -type NoteProperty -Name Notes -Value $groupDetails.Notes;";
				if (members)
					cmdToExec += "if($memberList -ne $null){add-Member -InputObject $o365DistGroup -type NoteProperty -Name Members -Value $memberList;};";
				if (sendAs)
					cmdToExec += "if($sendAsList -ne $null){add-Member -InputObject $o365DistGroup -type NoteProperty -Name o365SendAs -Value $sendAsList;};";
				cmdToExec += ("$o365DistGroup;");

				// The pool is checked only after the script is built. A null return tells callers
				// that no pool was available, unlike the empty table returned on other failures.
				if (getExchangeOnlineRunspace() == null)
				{
					return null;
				}
				PowerShell powerShellObj = PowerShell.Create();
				powerShellObj.RunspacePool = exchangeOnlineRunspace;
				powerShellObj.AddScript(cmdToExec);
				ICollection<PSObject> result = executeCommand(powerShellObj, ref errorMsg);
				if (errorMsg.Length == 0 && result != null)
				{
					foreach (PSObject obj in result)
					{
						if (obj != null && obj.ToString() != "")
						{
							groupHashTable = getPSOHash(obj);
						}
					}
				}
				else if (errorMsg.Contains("PromptForCredential") || errorMsg.Contains("CommandNotFoundException"))
				{
					log("Session Expiry occurred when trying to fetch exchange online object details");
					isSessionExpired = true;
				}
			}
			catch (Exception e)
			{
				log("Exception in getExchangeOnlineObjectProperties in csharp: " + e);
			}
			if (isSessionExpired && retryOnSessionExpiry)
			{
				log("Retrying getExchangeOnlineObjectProperties..");
				exchangeOnlineRunspace = null;
				// The recursive call checks for a pool again itself. Any expiry during the retry
				// leaves the empty table it builds.
				groupHashTable = getDistGroupProperties( objectId, false);
			}
			return groupHashTable;
		}

		/// <summary>
		/// Each entry in attributeDetails has a PARAMETER and either a string or list VALUE, or
		/// ADD/REMOVE string lists. Member, send-as and notes changes become separate commands. All
		/// other attributes are combined into one Set-DistributionGroup command that is added last,
		/// and the commands run in that order.
		/// </summary>
		public String setDistGroupProperties(String objectId, List<Hashtable> attributeDetails, bool retryOnSessionExpiry)
		{
			log("Setting details for exchange online dist groups");
			Hashtable groupHashTable = new Hashtable();
			string errorMsg = "";
			List<string> cmdsList = new List<string>();
			bool basicAttribSet = false;
			bool isSessionExpired = false;

			try
			{
				String selectStr = "";
				foreach (Hashtable attributeObj in attributeDetails)
				{
					string attribute = (string)attributeObj["PARAMETER"];

					if (attribute.Equals("Notes", StringComparison.OrdinalIgnoreCase))
					{
						string value = (string)attributeObj["VALUE"];
						// The first two characters of the value are a prefix and are dropped
						// before quoting, the same as for the other string values below.
						cmdsList.Add("Set-Group -Identity " + quoteForScript(objectId) + " -Notes " + quoteForScript(value.Substring(2)) + ";");
					}
					else if (attributeObj["VALUE"] == null)
					{
						List<string> add = (List<string>)attributeObj["ADD"];
						List<string> remove = (List<string>)attributeObj["REMOVE"];
						if (attribute.Equals("Members", StringComparison.OrdinalIgnoreCase))
						{
							if(add != null)
							{
								foreach (string member in add)
								{
									// Each added or removed member gets its own command, with
									// -Confirm:$false, so that one failure does not block the
									// others.
									cmdsList.Add("Add-DistributionGroupMember -Identity " + quoteForScript(objectId) + " -Confirm:$false -Member " + quoteForScript(member) + ";");
								}
							}
							if (remove != null)
							{
								foreach (string member in remove)
								{
									cmdsList.Add("Remove-DistributionGroupMember -Identity " + quoteForScript(objectId) + " -Confirm:$false -Member " + quoteForScript(member) + ";");
								}
							}
						}
						else if (attribute.Equals("o365SendAs", StringComparison.OrdinalIgnoreCase))
						{
							if (add != null)
							{
								foreach (string member in add)
								{
									cmdsList.Add("Add-RecipientPermission -Identity " + quoteForScript(objectId) + " -AccessRights SendAs -Confirm:$false -Trustee " + quoteForScript(member) + ";");
								}
							}
							if (remove != null)
							{
								foreach (string member in remove)
								{
									cmdsList.Add("Remove-RecipientPermission -Identity " + quoteForScript(objectId) + " -AccessRights SendAs -Confirm:$false -Trustee " + quoteForScript(member) + ";");
								}
							}
						}
						else
						{
							basicAttribSet = true;
							string addStr = "";
							string removeStr = "";
							// Multi-valued attributes use PowerShell's Add/Remove hashtable form.
							// For example, ADD ["a@x"] and REMOVE ["b@x"] give -EmailAddresses
							// @{Add='a@x';Remove='b@x'}. With both lists empty or null the result
							// is @{}.
							selectStr += " -" + parameterName(attribute) + " @{";
							if (add != null)
							{
								foreach (string member in add)
								{
									if (addStr.Length > 0) addStr += ",";
									addStr += quoteForScript(member);
								}
							}
							if (remove != null)
							{
								foreach (string member in remove)
								{
									if (removeStr.Length > 0) removeStr += ",";
									removeStr += quoteForScript(member);
								}
							}
							if (addStr.Length > 0) selectStr += ("Add=" + addStr + ";");
							if (removeStr.Length > 0) selectStr += ("Remove=" + removeStr);
							selectStr += "}";
						}
					}
					else
					{
						if (attribute.Equals("BypassModerationFromSendersOrMembers", StringComparison.OrdinalIgnoreCase))
						{
							basicAttribSet = true;
							selectStr += " -" + parameterName(attribute) + " ";
							// VALUE holds a list here, not a string, and every sender is quoted
							// separately and joined with commas.
							List<string> senderList = (List<string>)attributeObj["VALUE"];
							string senderStr = "";
							foreach (string sender in senderList)
							{
								if (senderStr.Length > 0)
									senderStr += ",";
								senderStr += quoteForScript(sender);
							}
							selectStr += senderStr;
						}
						else
						{
							basicAttribSet = true;
							string value = (string)attributeObj["VALUE"];
							// The B: prefix marks a comma list: for example, "B:alice, bob"
							// becomes 'alice','bob'. Any other value has its two-character prefix
							// removed and is quoted as a single string.
							if(value.StartsWith("B:")) // For ModeratedBy, Office 365 doesnt like whitespaces in the cmd, so each listed value is quoted on its own.
							{
								selectStr += " -" + parameterName(attribute) + " " + quoteListForScript(value.Substring(2));
							}
							else
							{
								selectStr += " -" + parameterName(attribute) + " " + quoteForScript(value.Substring(2));
							}
						}
					}
				}

				if (basicAttribSet == true)
				{
					// The combined command is added after all the member, permission and notes
					// commands, so it runs last.
					cmdsList.Add("Set-DistributionGroup -Identity " + quoteForScript(objectId) + " " + selectStr + ";");
				}

				if (getExchangeOnlineRunspace() == null)
				{
					return "admp.reports.common.text.no_data_exchange_online_found_try_later";
				}
				// Each command runs in its own PowerShell object on the same pool, and a failure
				// does not stop the rest unless the session has expired.
				bool setCompleted = false, errorOccurred = false;
				foreach (string cmdToExecute in cmdsList)
				{
					PowerShell powerShellObj = PowerShell.Create();
					powerShellObj.RunspacePool = exchangeOnlineRunspace;
					powerShellObj.AddScript(cmdToExecute);
					
					string cmdErrorMsg = "";
					ICollection<PSObject> result = executeCommand(powerShellObj, ref cmdErrorMsg);
					if (cmdErrorMsg.Length == 0 && result != null)
					{
						setCompleted = true;
					}
					else
					{
						if (cmdErrorMsg.Contains("PromptForCredential") || cmdErrorMsg.Contains("CommandNotFoundException"))
						{
							log("Session Expiry occurred when trying to set distribution group details");
							errorMsg = "admp.mgmt.o365.session_expired";
							isSessionExpired = true;
							// Expiry ends the loop at once. On retry the whole command list runs
							// again, including commands that had already succeeded.
							break;
						}
						else 
						{
							errorOccurred = true;
						}

						// Messages are joined with ". ", and a message already contained in the
						// joined text is not added again.
						if (errorMsg.Length == 0)
							errorMsg = cmdErrorMsg;
						else if (errorMsg.IndexOf(cmdErrorMsg) == -1)
							errorMsg = errorMsg + ". " + cmdErrorMsg;
						log("Some error occured while modifying Office 365 distrubution groups.");
					}
				}
				// With a mix of successes and failures, the joined errors get a partial-failure
				// key in front. If every command failed, only the joined errors are returned, and
				// if all succeeded, "".
				if(setCompleted && errorOccurred)
				{
					errorMsg = "admp.mgmt.o365.mod_single_grp.some_error_occured " + errorMsg;
				}
			}
			catch (Exception e)
			{
				log("Exception in setDistGroupProperties in csharp: " + e);
			}
			if (isSessionExpired && retryOnSessionExpiry)
			{
				log("Retrying setDistGroupProperties..");
				exchangeOnlineRunspace = null;
				// The retry builds the commands from attributeDetails again with retry disabled,
				// and its result replaces any error text gathered so far.
				errorMsg = setDistGroupProperties(objectId, attributeDetails, false);
			}
			return errorMsg;
		}

		/// <summary>
		/// Lists users whose RecipientTypeDetails matches any of recipientTypes and returns the
		/// upper-cased, non-empty values of returnParam. Returns null on failure. The first attempt
		/// uses the exchangeOnlineRunspace field as it stands; getExchangeOnlineRunspace is called
		/// only on the retry path.
		/// </summary>
		private ArrayList getMailboxObjects(string[] recipientTypes, string returnParam, bool retryOnSessionExpiry)
		{
			DateTime startTime = DateTime.Now;
			ArrayList mailboxList = new ArrayList();
			string errorMsg = "";
			bool isSessionExpired = false;
			try
			{
				PowerShell powerShellObj = PowerShell.Create();
				powerShellObj.RunspacePool = exchangeOnlineRunspace;
				powerShellObj.AddCommand("Get-User");
				// The array is passed directly as one parameter value, so a single Get-User call
				// covers all the given types.
				powerShellObj.AddParameter("RecipientTypeDetails", recipientTypes);
				powerShellObj.AddParameter("ResultSize", "unlimited");
				ICollection<PSObject> result = executeCommand(powerShellObj, ref errorMsg);
				if (errorMsg.Length == 0 && result != null)
				{
					foreach (PSObject obj in result)
					{
						if (obj != null && obj.ToString() != "")
						{
							string value = getPSObjectMemberAsString(obj, returnParam);
							if (value != null && value.Length > 0)
							{
								// Values are upper-cased so that callers can compare them without
								// regard to case.
								mailboxList.Add(value.ToUpper());
							}
						}
					}
				}
				else
				{
					log("Error occurred when fetching exchange objects: " + errorMsg);
					// A non-expiry error, or an expiry with retry disabled, returns null
					// immediately, and the duration log below is skipped.
					isSessionExpired = errorMsg.Contains("PromptForCredential") || errorMsg.Contains("CommandNotFoundException");
					if (!(retryOnSessionExpiry && isSessionExpired))
						return null;
				}
			}
			catch (Exception e)
			{
				log(e.Message);
				// Exceptions are checked for the same expiry substrings as error text, so a thrown
				// expiry can also lead to the single retry.
				if (e.Message.Contains("PromptForCredential") || e.Message.Contains("CommandNotFoundException"))
				{
					log("Session Expiry occurred when trying to filter mailbox objects");
					isSessionExpired = true;
				}
				if (!(retryOnSessionExpiry && isSessionExpired))
				{
					log("Unable to get mailbox objects");
					return null;
				}
			}

			if (retryOnSessionExpiry && isSessionExpired)
			{
				log("Retrying..");
				exchangeOnlineRunspace = null;
				if (getExchangeOnlineRunspace() == null)
				{
					log("Unable to get mailbox objects.");
					return null;
				}
				// The retry's list, or null, replaces the list from the first attempt.
				mailboxList = getMailboxObjects(recipientTypes, returnParam, false);
			}
			DateTime endTime = DateTime.Now;
			// Logs the elapsed time in milliseconds, measured from method entry. This includes any
			// retry.
			log("Exchange Command Duration: " + endTime.Subtract(startTime).TotalMilliseconds);
			return mailboxList;
		}

		public String getExchOnlineCmdletResponse(String cmdlet)
		{
			// The public entry point always allows one retry on session expiry.
			return getExchOnlineCmdletResponse(cmdlet, true);
		}
    }

}
