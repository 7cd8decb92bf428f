# Stand-in for the Exchange 2007 management snap-in (Microsoft.Exchange.Management.PowerShell.Admin):
# the recipient cmdlets over the shared store, Move-Mailbox, and the session's AD settings object.
Import-Module (Join-Path $PSScriptRoot '../DirectoryStore')
. (Join-Path $PSScriptRoot '../DirectoryStore/ExchangeRecipients.ps1')

if (-not ('Microsoft.Exchange.Data.Directory.AdminSessionADSettings' -as [type])) {
    Add-Type -TypeDefinition @'
namespace Microsoft.Exchange.Data.Directory {
    public class AdminSessionADSettings {
        public static readonly AdminSessionADSettings Instance = new AdminSessionADSettings();
        public bool ViewEntireForest = true;
        public string PreferredDomainControllers;
        public string PreferredGlobalCatalog;
    }
}
'@
}

function Move-Mailbox {
    [CmdletBinding(SupportsShouldProcess)] param([Parameter(Mandatory)][string] $Identity, [Parameter(Mandatory)][string] $TargetDatabase, [string] $DomainController)
    Move-ExMailbox $Identity $TargetDatabase
}
