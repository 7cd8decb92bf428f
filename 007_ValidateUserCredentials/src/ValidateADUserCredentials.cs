/*
 * Validates a user name and password against a domain and returns the result as text: "True",
 * "False", or "unknown" if the domain check throws. Each result and any exception message is
 * appended to a timestamped log file, and any error while logging is ignored.
 */
using System;
using System.IO;
using System.DirectoryServices.AccountManagement;

namespace ValidateUserCredentials
{
    
    public class ValidateADUserCredentials
    {
        public string Validate(string domainName, string userName, string password)
        {
            
            string isValid = string.Empty;
            try
            {
                using (PrincipalContext context = new PrincipalContext(ContextType.Domain, domainName))
                {
                    // bool.ToString yields "True" or "False".
                    isValid = context.ValidateCredentials(userName, password).ToString();
                }
            }
            catch (Exception ex)
            {
                log(ex.Message);
                isValid = "unknown";
            }
            log("Result from Managed code=" + isValid);
            return isValid;
        }

        public void log(string message)
        {
            StreamWriter sw = null;
            try
            {
                // The relative path resolves against the current working directory; AppendText
                // creates the file but not the logs folder.
                sw = System.IO.File.AppendText("..\\logs\\serverout0.txt");
                sw.WriteLine(DateTime.Now + ":" + message);
            }
            catch (Exception)
            {
            }
            finally
            {
                if (sw != null)
                    sw.Close();
            }
        }
    }
}
