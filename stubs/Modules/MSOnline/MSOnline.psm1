# Stand-in for the MSOnline module: the Office 365 tenant of the shared store
# (stubs/Modules/DirectoryStore), behind Connect-MsolService and the cmdlets that 002, 003 and 008
# call. The objects that the parts read by reflection are CLR classes with List<T> collections.
Import-Module (Join-Path $PSScriptRoot '../DirectoryStore')
. (Join-Path $PSScriptRoot '../DirectoryStore/Tenant.ps1')

if (-not ('Microsoft.Online.Administration.UserLicense' -as [type])) {
    Add-Type -TypeDefinition @'
using System;
using System.Collections.Generic;
namespace Microsoft.Online.Administration {
    public class ServicePlan {
        public string ServiceName { get; set; }
        public Guid ServicePlanId { get; set; }
        public string ServiceType { get; set; }
        public string TargetClass { get; set; }
    }
    // ProvisioningStatus: 1 provisioned, 2 disabled.
    public class ServiceStatus {
        public ServicePlan ServicePlan { get; set; }
        public int ProvisioningStatus { get; set; }
    }
    public class UserLicense {
        public string AccountSkuId { get; set; }
        public List<ServiceStatus> ServiceStatus { get; set; } = new List<ServiceStatus>();
    }
    public class AccountSku {
        public Guid AccountObjectId { get; set; }
        public string AccountName { get; set; }
        public string AccountSkuId { get; set; }
        public string SkuPartNumber { get; set; }
        public int ActiveUnits { get; set; }
        public int ConsumedUnits { get; set; }
        public int WarningUnits { get; set; }
        public int SuspendedUnits { get; set; }
        public int LockedOutUnits { get; set; }
        public string TargetClass { get; set; }
        public List<ServiceStatus> ServiceStatus { get; set; } = new List<ServiceStatus>();
        public override string ToString() { return AccountSkuId; }
    }
    public class LicenseOption {
        public string AccountSkuId { get; set; }
        public List<string> DisabledServicePlans { get; set; } = new List<string>();
        public override string ToString() { return AccountSkuId; }
    }
}
'@
}

function New-MsolServiceStatus($Plan, [bool] $Disabled) {
    $servicePlan = [Microsoft.Online.Administration.ServicePlan]@{ ServiceName = $Plan.ServiceName; ServicePlanId = $Plan.ServicePlanId; ServiceType = $Plan.ServiceType; TargetClass = $Plan.TargetClass }
    [Microsoft.Online.Administration.ServiceStatus]@{ ServicePlan = $servicePlan; ProvisioningStatus = $(if ($Disabled) { 2 } else { 1 }) }
}

function ConvertTo-MsolUser($User) {
    $licenses = [System.Collections.Generic.List[Microsoft.Online.Administration.UserLicense]]::new()
    foreach ($held in $User.Licenses) {
        $license = [Microsoft.Online.Administration.UserLicense]@{ AccountSkuId = $held.AccountSkuId }
        foreach ($plan in (Get-TenantSku $held.AccountSkuId).ServicePlans) { $license.ServiceStatus.Add((New-MsolServiceStatus $plan ($held.DisabledPlans -contains $plan.ServiceName))) }
        $licenses.Add($license)
    }
    $out = [ordered]@{}
    foreach ($key in $User.Keys) { if ($key -notin 'Password', 'Licenses') { $out[$key] = $User[$key] } }
    $out.ObjectId = [guid]$User.ObjectId
    $out.IsLicensed = $licenses.Count -gt 0
    $out.Licenses = $licenses
    [pscustomobject]$out
}

function Connect-MsolService {
    [CmdletBinding()] param([pscredential] $Credential, [string] $AzureEnvironment)
    if ($AzureEnvironment -and $AzureEnvironment -notin 'AzureCloud', 'AzureChinaCloud', 'AzureGermanyCloud', 'USGovernment') {
        Write-Error -Message "Unknown Azure environment '$AzureEnvironment'." -Category InvalidArgument; return
    }
    $null = Connect-Tenant $Credential '0x80048862'
}

function Get-MsolCompanyInformation {
    [CmdletBinding()] param()
    if (-not (Test-TenantConnected Connect-MsolService)) { return }
    [pscustomobject]@{ DisplayName = (Get-Tenant).Name; DirectorySynchronizationEnabled = [bool](Get-Tenant).DirectorySynchronizationEnabled }
}

function Get-MsolUser {
    [CmdletBinding()] param([switch] $All, [string] $UserPrincipalName, [string] $ObjectId)
    if (-not (Test-TenantConnected Connect-MsolService)) { return }
    if ($PSBoundParameters.ContainsKey('UserPrincipalName') -or $PSBoundParameters.ContainsKey('ObjectId')) {
        $user = Find-TenantUser $(if ($ObjectId) { $ObjectId } else { $UserPrincipalName })
        if (-not $user -or ($UserPrincipalName -and $user.UserPrincipalName -ne $UserPrincipalName)) {
            Write-Error -Message 'User Not Found.' -Category ObjectNotFound -ErrorId 'Microsoft.Online.Administration.Automation.UserNotFoundException'; return
        }
        return ConvertTo-MsolUser $user
    }
    foreach ($user in @((Get-Tenant).users.Values)) { ConvertTo-MsolUser $user }
}

function Get-MsolContact {
    [CmdletBinding()] param([switch] $All)
    if (-not (Test-TenantConnected Connect-MsolService)) { return }
    foreach ($contact in (Get-Tenant).contacts.Values) { $c = [pscustomobject]$contact; $c.ObjectId = [guid]$c.ObjectId; $c }
}

function Get-MsolGroup {
    [CmdletBinding()] param([switch] $All, [ValidateSet('DistributionList', 'Security', 'MailEnabledSecurity')][string] $GroupType)
    if (-not (Test-TenantConnected Connect-MsolService)) { return }
    foreach ($group in (Get-Tenant).groups.Values) {
        if (-not $GroupType -or $group.GroupType -eq $GroupType) {
            [pscustomobject]@{ ObjectId = [guid]$group.ObjectId; DisplayName = $group.DisplayName; GroupType = $group.GroupType; EmailAddress = $group.EmailAddress }
        }
    }
}

function Get-MsolGroupMember {
    [CmdletBinding()] param([switch] $All, [Parameter(Mandatory)][string] $GroupObjectId)
    if (-not (Test-TenantConnected Connect-MsolService)) { return }
    $group = Find-TenantGroup $GroupObjectId
    if (-not $group) { Write-Error -Message "Group $GroupObjectId not found." -Category ObjectNotFound -ErrorId 'Microsoft.Online.Administration.Automation.GroupNotFoundException'; return }
    foreach ($id in $group.Members) {
        $user = Find-TenantUser $id
        if ($user) { [pscustomobject]@{ GroupMemberType = 'User'; ObjectId = [guid]$id; DisplayName = $user.DisplayName; EmailAddress = $user.UserPrincipalName } }
        else { [pscustomobject]@{ GroupMemberType = 'Group'; ObjectId = [guid]$id; DisplayName = (Find-TenantGroup $id).DisplayName; EmailAddress = (Find-TenantGroup $id).EmailAddress } }
    }
}

function Add-MsolGroupMember {
    [CmdletBinding()] param([Parameter(Mandatory)][string] $GroupObjectId, [Parameter(Mandatory)][string] $GroupMemberObjectId, [string] $GroupMemberType = 'User')
    if (-not (Test-TenantConnected Connect-MsolService)) { return }
    $group = Find-TenantGroup $GroupObjectId
    if (-not $group) { Write-Error -Message "Group $GroupObjectId not found." -Category ObjectNotFound -ErrorId 'Microsoft.Online.Administration.Automation.GroupNotFoundException'; return }
    if (-not (Find-TenantUser $GroupMemberObjectId)) { Write-Error -Message "User $GroupMemberObjectId not found." -Category ObjectNotFound -ErrorId 'Microsoft.Online.Administration.Automation.UserNotFoundException'; return }
    if ($group.Members -contains $GroupMemberObjectId) { Write-Error -Message 'The member you are trying to add is already a member of this group.' -Category InvalidOperation -ErrorId 'Microsoft.Online.Administration.Automation.AlreadyExistsException'; return }
    $group.Members = @($group.Members) + $GroupMemberObjectId
}

function Get-MsolAccountSku {
    [CmdletBinding()] param()
    if (-not (Test-TenantConnected Connect-MsolService)) { return }
    foreach ($sku in (Get-Tenant).skus.Values) {
        $out = [Microsoft.Online.Administration.AccountSku]@{ AccountObjectId = $sku.AccountObjectId; AccountName = $sku.AccountSkuId.Split(':')[0]; AccountSkuId = $sku.AccountSkuId
            SkuPartNumber = $sku.SkuPartNumber; ActiveUnits = $sku.ActiveUnits; ConsumedUnits = (Get-SkuConsumedUnits $sku); WarningUnits = $sku.WarningUnits
            SuspendedUnits = $sku.SuspendedUnits; LockedOutUnits = $sku.LockedOutUnits; TargetClass = $sku.TargetClass }
        foreach ($plan in $sku.ServicePlans) { $out.ServiceStatus.Add((New-MsolServiceStatus $plan $false)) }
        $out
    }
}

function Get-MsolDomain {
    [CmdletBinding()] param()
    if (-not (Test-TenantConnected Connect-MsolService)) { return }
    foreach ($domain in (Get-Tenant).domains) { [pscustomobject]$domain }
}

function New-MsolLicenseOptions {
    [CmdletBinding()] param([Parameter(Mandatory)][string] $AccountSkuId, [string[]] $DisabledPlans)
    $sku = Get-TenantSku $AccountSkuId
    if (-not $sku) { Write-Error -Message "Invalid AccountSkuId $AccountSkuId." -Category InvalidArgument -ErrorId 'Microsoft.Online.Administration.Automation.InvalidLicenseConfigurationException'; return }
    $unknown = @($DisabledPlans | Where-Object { $_ -notin $sku.ServicePlans.ServiceName })
    if ($unknown) { Write-Error -Message "Invalid service plan $($unknown[0])." -Category InvalidArgument -ErrorId 'Microsoft.Online.Administration.Automation.InvalidLicenseConfigurationException'; return }
    $option = [Microsoft.Online.Administration.LicenseOption]@{ AccountSkuId = $sku.AccountSkuId }
    foreach ($plan in $DisabledPlans) { $option.DisabledServicePlans.Add($plan) }
    $option
}

# The licence options as the store keeps them: SKU id -> disabled plan names.
function Get-DisabledPlans($LicenseOptions) {
    $disabled = @{}
    foreach ($option in $LicenseOptions) { $disabled[$option.AccountSkuId] = @($option.DisabledServicePlans) }
    $disabled
}

function New-MsolUser {
    [CmdletBinding()] param([Parameter(Mandatory)][string] $UserPrincipalName, [Parameter(Mandatory)][string] $DisplayName, [string] $FirstName, [string] $LastName,
        [string] $Password, [string] $UsageLocation, [string] $ImmutableId, [string] $Department, [string] $Title, [string] $City, [string] $Country, [string] $Office,
        [string] $PhoneNumber, [string] $MobilePhone, [string] $Fax, [string] $StreetAddress, [string] $PostalCode, [string] $State, [object] $ForceChangePassword,
        [object] $PasswordNeverExpires, [object] $BlockCredential, [string[]] $LicenseAssignment, [object[]] $LicenseOptions)
    if (-not (Test-TenantConnected Connect-MsolService)) { return }
    if (Find-TenantUser $UserPrincipalName) { Write-Error -Message "A user with the user principal name $UserPrincipalName already exists." -Category InvalidArgument -ErrorId 'Microsoft.Online.Administration.Automation.UserAlreadyExistsException'; return }
    if (-not (Test-TenantDomain $UserPrincipalName)) { Write-Error -Message "The domain of $UserPrincipalName is not a verified domain of this tenant." -Category InvalidArgument -ErrorId 'Microsoft.Online.Administration.Automation.InvalidUserPrincipalNameException'; return }
    if ($Password -and -not (Test-StrongPassword $Password)) { Write-Error -Message 'The password does not meet the strength requirements.' -Category InvalidArgument -ErrorId 'Microsoft.Online.Administration.Automation.InvalidPasswordWeakException'; return }
    $user = [ordered]@{ ObjectId = [guid]::NewGuid().ToString(); Licenses = @(); Password = $(if ($Password) { $Password } else { 'Gen!' + [guid]::NewGuid().ToString('N').Substring(0, 8) }) }
    foreach ($name in $PSBoundParameters.Keys) {
        if ($name -notin 'Password', 'LicenseAssignment', 'LicenseOptions') { $user[$name] = $PSBoundParameters[$name] }
    }
    $failure = Set-TenantUserLicense $user $LicenseAssignment @() (Get-DisabledPlans $LicenseOptions)
    if ($failure) { Write-Error -Message $failure[0] -Category InvalidOperation -ErrorId $failure[1]; return }
    (Get-Tenant).users[$user.ObjectId] = $user
    $out = ConvertTo-MsolUser $user
    $out | Add-Member Password $user.Password
    $out
}

function Get-MsolTargetUser([string] $UserPrincipalName, [string] $ObjectId) {
    if (-not (Test-TenantConnected Connect-MsolService)) { return }
    $user = Find-TenantUser $(if ($ObjectId) { $ObjectId } else { $UserPrincipalName })
    if (-not $user) { Write-Error -Message 'User Not Found.' -Category ObjectNotFound -ErrorId 'Microsoft.Online.Administration.Automation.UserNotFoundException' }
    $user
}

function Set-MsolUser {
    [CmdletBinding()] param([string] $UserPrincipalName, [string] $ObjectId, [object] $PasswordNeverExpires, [string] $UsageLocation, [object] $BlockCredential,
        [string] $DisplayName, [string] $Department, [string] $Title)
    $user = Get-MsolTargetUser $UserPrincipalName $ObjectId
    if (-not $user) { return }
    if ($PSBoundParameters.ContainsKey('UsageLocation') -and $UsageLocation -notmatch '^[A-Z]{2}$') { Write-Error -Message "Invalid value for parameter. Parameter Name: UsageLocation." -Category InvalidArgument -ErrorId 'Microsoft.Online.Administration.Automation.PropertyValidationException'; return }
    foreach ($name in $PSBoundParameters.Keys) { if ($name -notin 'UserPrincipalName', 'ObjectId') { $user[$name] = $PSBoundParameters[$name] } }
}

function Set-MsolUserPassword {
    [CmdletBinding()] param([string] $UserPrincipalName, [string] $ObjectId, [string] $NewPassword, [object] $ForceChangePassword)
    $user = Get-MsolTargetUser $UserPrincipalName $ObjectId
    if (-not $user) { return }
    if (-not (Test-StrongPassword $NewPassword)) { Write-Error -Message 'The password does not meet the strength requirements.' -Category InvalidArgument -ErrorId 'Microsoft.Online.Administration.Automation.InvalidPasswordWeakException'; return }
    $user.Password = $NewPassword
    $user.ForceChangePassword = [bool]$ForceChangePassword
}

function Set-MsolUserLicense {
    [CmdletBinding()] param([string] $UserPrincipalName, [string] $ObjectId, [string[]] $AddLicenses, [string[]] $RemoveLicenses, [object[]] $LicenseOptions)
    $user = Get-MsolTargetUser $UserPrincipalName $ObjectId
    if (-not $user) { return }
    $failure = Set-TenantUserLicense $user $AddLicenses $RemoveLicenses (Get-DisabledPlans $LicenseOptions)
    if ($failure) { Write-Error -Message $failure[0] -Category InvalidOperation -ErrorId $failure[1] }
}

function Remove-MsolUser {
    [CmdletBinding(SupportsShouldProcess)] param([string] $UserPrincipalName, [string] $ObjectId, [switch] $Force)
    $user = Get-MsolTargetUser $UserPrincipalName $ObjectId
    if (-not $user) { return }
    (Get-Tenant).users.Remove($user.ObjectId)
    foreach ($group in (Get-Tenant).groups.Values) { $group.Members = @($group.Members | Where-Object { $_ -ne $user.ObjectId }) }
}
