# Stand-in for the ActiveDirectory module: Get-ADDomain over the domains of the shared store
# (stubs/Modules/DirectoryStore).
Import-Module (Join-Path $PSScriptRoot '../DirectoryStore')

function Get-ADDomain {
    [CmdletBinding()] param([Parameter(Position = 0)][string] $Identity)
    $domain = Find-StubDomain $Identity
    if (-not $domain) {
        Write-Error -Message "Cannot find an object with identity: '$Identity' under: '$Identity'." -Category ObjectNotFound -ErrorId 'ActiveDirectoryCmdlet:Microsoft.ActiveDirectory.Management.ADIdentityNotFoundException,Microsoft.ActiveDirectory.Management.Commands.GetADDomain'
        return
    }
    [pscustomobject]$domain
}

Export-ModuleMember -Function Get-ADDomain
