# Stand-in for the Lync Server module: pools, policies and users' Lync settings, kept in the
# shared store of stubs/Modules/DirectoryStore.
Import-Module (Join-Path $PSScriptRoot '../DirectoryStore')

function Get-LyncUser([string] $Identity) {
    $user = Find-StubUser $Identity
    if (-not $user) { Write-Error -Message "Management object not found for identity `"$Identity`"." -ErrorId 'Identity' -Category ObjectNotFound }
    $user
}

function Get-CsPool {
    [CmdletBinding()] param([string] $Identity)
    foreach ($pool in (Get-StubStore).lync.pools.Values) {
        if (-not $Identity -or $pool.Identity -eq $Identity) { [pscustomobject]$pool }
    }
}

function Enable-CsUser {
    [CmdletBinding()] param([Parameter(Mandatory)][string] $Identity, [string] $RegistrarPool, [string] $SipAddress, [string] $DomainController)
    $user = Get-LyncUser $Identity
    if (-not $user) { return }
    if ($user.Lync) { Write-Error "User `"$Identity`" is already enabled for Lync Server."; return }
    if (-not (Get-StubStore).lync.pools.Contains($RegistrarPool)) { Write-Error "Pool `"$RegistrarPool`" was not found."; return }
    if ($SipAddress -notmatch '^sip:[^@\s]+@[^@\s]+$') { Write-Error "SIP address `"$SipAddress`" is not valid."; return }
    $user.Lync = [ordered]@{ Enabled = $true; SipAddress = $SipAddress; RegistrarPool = $RegistrarPool }
}

function Set-CsUser {
    [CmdletBinding()] param([Parameter(Mandatory)][string] $Identity, [object] $Enabled, [string] $SipAddress, [string] $DomainController,
        [object] $EnterpriseVoiceEnabled, [object] $RemoteCallControlTelephonyEnabled, [object] $AudioVideoDisabled, [string] $LineURI, [string] $LineServerURI)
    $user = Get-LyncUser $Identity
    if (-not $user) { return }
    if (-not $user.Lync) { Write-Error "User `"$Identity`" is not enabled for Lync Server."; return }
    foreach ($name in $PSBoundParameters.Keys) {
        if ($name -notin 'Identity', 'DomainController') { $user.Lync[$name] = $PSBoundParameters[$name] }
    }
}

function Disable-CsUser {
    [CmdletBinding()] param([Parameter(Mandatory)][string] $Identity, [string] $DomainController)
    $user = Get-LyncUser $Identity
    if (-not $user) { return }
    if (-not $user.Lync) { Write-Error "User `"$Identity`" is not enabled for Lync Server."; return }
    $user.Remove('Lync')
}

function Get-LyncPolicy([string] $Type, [string] $Filter) {
    foreach ($name in (Get-StubStore).lync.policies[$Type]) {
        if (-not $Filter -or $name -like $Filter) { [pscustomobject]@{ Identity = $name } }
    }
}

function Grant-LyncPolicy([string] $Type, [string] $Identity, [string] $PolicyName) {
    $user = Get-LyncUser $Identity
    if (-not $user) { return }
    if (-not $user.Lync) { Write-Error "User `"$Identity`" is not enabled for Lync Server."; return }
    $PolicyName = $PolicyName -replace '^Tag:', ''
    if ($PolicyName -and ("Tag:$PolicyName" -notin (Get-StubStore).lync.policies[$Type])) { Write-Error "Cannot find policy `"$PolicyName`" of type $Type."; return }
    $user.Lync["${Type}Policy"] = $PolicyName
}

function Get-CsVoicePolicy { [CmdletBinding()] param([string] $Filter) Get-LyncPolicy Voice $Filter }
function Get-CsConferencingPolicy { [CmdletBinding()] param([string] $Filter) Get-LyncPolicy Conferencing $Filter }
function Grant-CsVoicePolicy {
    [CmdletBinding()] param([Parameter(Mandatory)][string] $Identity, [AllowNull()][string] $PolicyName, [string] $DomainController)
    Grant-LyncPolicy Voice $Identity $PolicyName
}
function Grant-CsConferencingPolicy {
    [CmdletBinding()] param([Parameter(Mandatory)][string] $Identity, [AllowNull()][string] $PolicyName, [string] $DomainController)
    Grant-LyncPolicy Conferencing $Identity $PolicyName
}

Export-ModuleMember -Function Get-CsPool, Enable-CsUser, Set-CsUser, Disable-CsUser, Get-CsVoicePolicy, Get-CsConferencingPolicy, Grant-CsVoicePolicy, Grant-CsConferencingPolicy
