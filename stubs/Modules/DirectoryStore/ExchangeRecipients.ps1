# Stand-in for the recipient cmdlets that the Exchange 2007 (Admin) and 2010 (E2010) snap-ins
# share, over the forest of the shared store; each of those two modules dot-sources this file.

# A user, contact or group ($Kind), as Find-StubUser finds it; an unknown one is an error.
function Get-ExRecipient([string] $Identity, [string[]] $Kind = @('users', 'contacts', 'groups')) {
    foreach ($k in $Kind) {
        $recipient = Find-StubUser $Identity $k
        if ($recipient) { return $recipient }
    }
    Write-Error -Message "The operation couldn't be performed because object '$Identity' couldn't be found on '$([Environment]::MachineName)'." -Category ObjectNotFound -ErrorId 'ManagementObjectNotFoundException'
}

function Get-ExMailbox([string] $Identity) {
    $user = Get-ExRecipient $Identity users
    if (-not $user) { return }
    if (-not $user.Mailbox) { Write-Error -Message "'$Identity' is not a mailbox user." -Category InvalidArgument; return }
    $user
}

function Test-ExDatabase([string] $Database) {
    if ($Database -and $Database -notin (Get-StubStore).exchange.databases) {
        Write-Error -Message "Couldn't find database `"$Database`"." -Category ObjectNotFound; return $false
    }
    $true
}

function Test-ExMailEnabled($Recipient, [string] $Identity) {
    if ($Recipient.Mailbox -or $Recipient.MailUser -or $Recipient.MailContact -or $Recipient.DistributionGroup) {
        Write-Error -Message "The recipient '$Identity' is already mail-enabled." -Category InvalidOperation; return $true
    }
    $false
}

function Get-ExOutput($Recipient, $Mail) { [pscustomobject]@{ Name = $Recipient.Name; DisplayName = $Recipient.Name; Alias = $Mail.Alias; PrimarySmtpAddress = $Mail.PrimarySmtpAddress } }

function Enable-Mailbox {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory)][string] $Identity, [string] $Database, [string] $Alias, [string] $DomainController, [object] $Archive, [string] $ArchiveDatabase)
    $user = Get-ExRecipient $Identity users
    if (-not $user) { return }
    if ($PSBoundParameters.ContainsKey('Archive') -and $Archive -ne $false) {
        if (-not $user.Mailbox) { Write-Error -Message "'$Identity' is not a mailbox user." -Category InvalidArgument; return }
        if ($user.Mailbox.ArchiveDatabase) { Write-Error -Message "The mailbox '$Identity' already has an archive." -Category InvalidOperation; return }
        if (-not (Test-ExDatabase $ArchiveDatabase)) { return }
        $user.Mailbox.ArchiveDatabase = if ($ArchiveDatabase) { $ArchiveDatabase } else { $user.Mailbox.Database }
        return Get-ExOutput $user $user.Mailbox
    }
    if (Test-ExMailEnabled $user $Identity) { return }
    if (-not (Test-ExDatabase $Database)) { return }
    if (-not $Alias) { $Alias = $user.SamAccountName }
    $user.Mailbox = [ordered]@{ Alias = $Alias; Database = $(if ($Database) { $Database } else { (Get-StubStore).exchange.databases[0] })
        PrimarySmtpAddress = "$Alias@$((Get-StubStore).domains.Keys | Select-Object -First 1)"; HiddenFromAddressListsEnabled = $false; Permissions = @() }
    Get-ExOutput $user $user.Mailbox
}

function Disable-Mailbox {
    [CmdletBinding(SupportsShouldProcess)] param([Parameter(Mandatory)][string] $Identity, [string] $DomainController)
    $user = Get-ExMailbox $Identity
    if (-not $user) { return }
    (Get-StubStore).exchange.disconnected += , $user.Mailbox
    $user.Remove('Mailbox')
}

function Remove-Mailbox {
    [CmdletBinding(SupportsShouldProcess)] param([Parameter(Mandatory)][string] $Identity, [string] $DomainController, [object] $Permanent)
    $user = Get-ExMailbox $Identity
    if (-not $user) { return }
    $store = Get-StubStore
    if ($Permanent -ne $true) { $store.exchange.disconnected += , $user.Mailbox }
    $store.users.Remove($user.SamAccountName)
}

function Enable-MailUser {
    [CmdletBinding()] param([Parameter(Mandatory)][string] $Identity, [string] $Alias, [Parameter(Mandatory)][string] $ExternalEmailAddress, [string] $DomainController)
    $user = Get-ExRecipient $Identity users
    if (-not $user -or (Test-ExMailEnabled $user $Identity)) { return }
    $user.MailUser = [ordered]@{ Alias = $Alias; ExternalEmailAddress = $ExternalEmailAddress; PrimarySmtpAddress = $ExternalEmailAddress; HiddenFromAddressListsEnabled = $false }
    Get-ExOutput $user $user.MailUser
}

function Enable-MailContact {
    [CmdletBinding()] param([Parameter(Mandatory)][string] $Identity, [string] $Alias, [Parameter(Mandatory)][string] $ExternalEmailAddress, [string] $DomainController)
    $contact = Get-ExRecipient $Identity contacts
    if (-not $contact -or (Test-ExMailEnabled $contact $Identity)) { return }
    $contact.MailContact = [ordered]@{ Alias = $Alias; ExternalEmailAddress = $ExternalEmailAddress; PrimarySmtpAddress = $ExternalEmailAddress; HiddenFromAddressListsEnabled = $false }
    Get-ExOutput $contact $contact.MailContact
}

function Enable-DistributionGroup {
    [CmdletBinding()] param([Parameter(Mandatory)][string] $Identity, [string] $Alias, [string] $DomainController)
    $group = Get-ExRecipient $Identity groups
    if (-not $group -or (Test-ExMailEnabled $group $Identity)) { return }
    if ($group.GroupScope -ne 'Universal') { Write-Error -Message "Only universal groups can be mail-enabled." -Category InvalidArgument; return }
    $group.DistributionGroup = [ordered]@{ Alias = $Alias; PrimarySmtpAddress = "$Alias@$((Get-StubStore).domains.Keys | Select-Object -First 1)"; HiddenFromAddressListsEnabled = $false }
    Get-ExOutput $group $group.DistributionGroup
}

function Get-ExPermissionUser([string] $User) {
    if ($User -in 'S-1-5-10', 'NT AUTHORITY\SELF', 'SELF') { return 'NT AUTHORITY\SELF' }
    $principal = Get-ExRecipient $User users, groups
    if ($principal) { "$((Get-StubStore).domains.Values[0].NetBIOSName)\$(if ($principal.SamAccountName) { $principal.SamAccountName } else { $principal.Name })" }
}

function Add-MailboxPermission {
    [CmdletBinding()] param([Parameter(Mandatory)][string] $Identity, [Parameter(Mandatory)][string] $User, [Parameter(Mandatory)][object] $AccessRights,
        [object] $Deny, [string] $InheritanceType = 'All', [string] $DomainController)
    $mailbox = Get-ExMailbox $Identity
    $who = Get-ExPermissionUser $User
    if (-not $mailbox -or -not $who) { return }
    $isDeny = $PSBoundParameters.ContainsKey('Deny') -and $Deny -ne $false
    $entry = [ordered]@{ User = $who; AccessRights = "$AccessRights"; Deny = $isDeny; InheritanceType = $InheritanceType }
    $mailbox.Mailbox.Permissions = @($mailbox.Mailbox.Permissions | Where-Object { -not ($_.User -eq $who -and $_.AccessRights -eq "$AccessRights" -and $_.Deny -eq $isDeny) }) + $entry
    [pscustomobject]$entry
}

function Remove-MailboxPermission {
    [CmdletBinding(SupportsShouldProcess)] param([Parameter(Mandatory)][string] $Identity, [Parameter(Mandatory)][string] $User, [Parameter(Mandatory)][object] $AccessRights,
        [object] $Deny, [string] $DomainController)
    $mailbox = Get-ExMailbox $Identity
    $who = Get-ExPermissionUser $User
    if (-not $mailbox -or -not $who) { return }
    $isDeny = $PSBoundParameters.ContainsKey('Deny') -and $Deny -ne $false
    $kept = @($mailbox.Mailbox.Permissions | Where-Object { -not ($_.User -eq $who -and $_.AccessRights -eq "$AccessRights" -and $_.Deny -eq $isDeny) })
    if ($kept.Count -eq @($mailbox.Mailbox.Permissions).Count) {
        Write-Error -Message "Can't remove the access control entry on the object '$Identity' for account '$User' because the ACE doesn't exist on the object." -Category InvalidOperation; return
    }
    $mailbox.Mailbox.Permissions = $kept
}

function Get-MailboxPermission {
    [CmdletBinding()] param([Parameter(Mandatory)][string] $Identity, [string] $User)
    $mailbox = Get-ExMailbox $Identity
    if (-not $mailbox) { return }
    $who = if ($User) { Get-ExPermissionUser $User }
    $self = [ordered]@{ User = 'NT AUTHORITY\SELF'; AccessRights = 'FullAccess, ReadPermission'; Deny = $false; InheritanceType = 'All' }
    foreach ($entry in @($self) + @($mailbox.Mailbox.Permissions)) {
        if (-not $User -or $entry.User -eq $who) { $row = [pscustomobject]$entry; $row | Add-Member Identity $mailbox.Name; $row | Add-Member IsValid $true; $row }
    }
}

function Get-EmailAddressPolicy {
    [CmdletBinding()] param([string] $Identity)
    foreach ($policy in (Get-StubStore).exchange.policies.Values) {
        if (-not $Identity -or $policy.Name -eq $Identity) { [pscustomobject]$policy }
    }
}

function Update-EmailAddressPolicy {
    [CmdletBinding()] param([Parameter(Mandatory)][string] $Identity, [string] $DomainController)
    $policy = (Get-StubStore).exchange.policies[$Identity]
    if (-not $policy) { Write-Error -Message "The email address policy `"$Identity`" wasn't found." -Category ObjectNotFound; return }
    $policy.AppliedCount = 1 + $policy.AppliedCount
}

function Update-Recipient {
    [CmdletBinding()] param([Parameter(Mandatory)][string] $Identity, [string] $DomainController)
    $recipient = Get-ExRecipient $Identity
    if (-not $recipient) { return }
    $mail = $recipient.Mailbox, $recipient.MailUser, $recipient.MailContact, $recipient.DistributionGroup | Where-Object { $_ } | Select-Object -First 1
    if (-not $mail) { Write-Error -Message "The recipient '$Identity' is not mail-enabled." -Category InvalidOperation; return }
    $mail.RecipientUpdated = $true
}

# Set-Mailbox, Set-MailUser, Set-DistributionGroup and Set-MailContact: address-list visibility.
function Set-ExRecipient([string] $Kind, [string] $Part, [hashtable] $Bound) {
    $recipient = Get-ExRecipient $Bound.Identity $Kind
    if (-not $recipient) { return }
    if (-not $recipient[$Part]) { Write-Error -Message "'$($Bound.Identity)' is not a $Part." -Category InvalidArgument; return }
    if ($Bound.ContainsKey('HiddenFromAddressListsEnabled')) { $recipient[$Part].HiddenFromAddressListsEnabled = [bool]$Bound.HiddenFromAddressListsEnabled }
}
function Set-Mailbox { [CmdletBinding()] param([Parameter(Mandatory)][string] $Identity, [bool] $HiddenFromAddressListsEnabled, [object] $IgnoreDefaultScope, [string] $DomainController) Set-ExRecipient users Mailbox $PSBoundParameters }
function Set-MailUser { [CmdletBinding()] param([Parameter(Mandatory)][string] $Identity, [bool] $HiddenFromAddressListsEnabled, [object] $IgnoreDefaultScope, [string] $DomainController) Set-ExRecipient users MailUser $PSBoundParameters }
function Set-DistributionGroup { [CmdletBinding()] param([Parameter(Mandatory)][string] $Identity, [bool] $HiddenFromAddressListsEnabled, [object] $IgnoreDefaultScope, [string] $DomainController) Set-ExRecipient groups DistributionGroup $PSBoundParameters }
function Set-MailContact { [CmdletBinding()] param([Parameter(Mandatory)][string] $Identity, [bool] $HiddenFromAddressListsEnabled, [object] $IgnoreDefaultScope, [string] $DomainController) Set-ExRecipient contacts MailContact $PSBoundParameters }

# Move-Mailbox (2007) and New-MoveRequest (2010): the mailbox moves to the target database.
function Move-ExMailbox([string] $Identity, [string] $TargetDatabase) {
    $user = Get-ExMailbox $Identity
    if (-not $user -or -not (Test-ExDatabase $TargetDatabase)) { return }
    if ($user.Mailbox.Database -eq $TargetDatabase) { Write-Error -Message "The mailbox '$Identity' is already in database '$TargetDatabase'." -Category InvalidOperation; return }
    (Get-StubStore).exchange.moves += , [ordered]@{ Identity = $user.Name; SourceDatabase = $user.Mailbox.Database; TargetDatabase = $TargetDatabase }
    $user.Mailbox.Database = $TargetDatabase
    Get-ExOutput $user $user.Mailbox
}

function Enable-UMMailbox {
    [CmdletBinding()] param([Parameter(Mandatory)][string] $Identity, [Parameter(Mandatory)][string] $UMMailboxPolicy, [string] $Extensions, [string] $PIN,
        [bool] $PINExpired, [string] $SIPResourceIdentifier, [object] $IgnoreDefaultScope)
    $user = Get-ExMailbox $Identity
    if (-not $user) { return }
    if ($UMMailboxPolicy -notin (Get-StubStore).exchange.umPolicies) { Write-Error -Message "The UM mailbox policy `"$UMMailboxPolicy`" wasn't found." -Category ObjectNotFound; return }
    if ($user.Mailbox.UM) { Write-Error -Message "The mailbox '$Identity' is already enabled for Unified Messaging." -Category InvalidOperation; return }
    if ($Extensions -notmatch '^\d+$') { Write-Error -Message "The extension `"$Extensions`" is not valid." -Category InvalidArgument; return }
    $user.Mailbox.UM = [ordered]@{ UMMailboxPolicy = $UMMailboxPolicy; Extensions = $Extensions; PINExpired = $PINExpired; SIPResourceIdentifier = $SIPResourceIdentifier }
}
