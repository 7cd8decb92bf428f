# Stand-in for the Exchange 2010 management snap-in (Microsoft.Exchange.Management.PowerShell.E2010):
# the recipient cmdlets over the shared store, New-MoveRequest and Set-ADServerSettings.
Import-Module (Join-Path $PSScriptRoot '../DirectoryStore')
. (Join-Path $PSScriptRoot '../DirectoryStore/ExchangeRecipients.ps1')

function New-MoveRequest {
    [CmdletBinding(SupportsShouldProcess)] param([Parameter(Mandatory)][string] $Identity, [Parameter(Mandatory)][string] $TargetDatabase, [string] $DomainController)
    Move-ExMailbox $Identity $TargetDatabase
}

function Set-ADServerSettings {
    [CmdletBinding()] param([string] $PreferredServer, [string] $PreferredGlobalCatalog, [object] $ViewEntireForest)
    if ($PreferredServer -and $PreferredServer -notlike "*.$((Get-StubStore).domains.Keys | Select-Object -First 1)") {
        Write-Error -Message "Unable to contact the domain controller '$PreferredServer'." -Category ConnectionError; return
    }
    $settings = (Get-StubStore).exchange.serverSettings
    foreach ($name in $PSBoundParameters.Keys) { $settings[$name] = $PSBoundParameters[$name] }
}
