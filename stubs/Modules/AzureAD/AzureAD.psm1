# Stand-in for the AzureAD module: the same Office 365 tenant of the shared store
# (stubs/Modules/DirectoryStore) as MSOnline, seen through the AzureAD cmdlets that 002 calls. The
# objects that 002 reads by reflection or creates by name are CLR classes with List<T> collections.
Import-Module (Join-Path $PSScriptRoot '../DirectoryStore')
. (Join-Path $PSScriptRoot '../DirectoryStore/Tenant.ps1')

if (-not ('Microsoft.Open.AzureAD.Model.AssignedLicense' -as [type])) {
    Add-Type -TypeDefinition @'
using System.Collections.Generic;
namespace Microsoft.Open.AzureAD.Model {
    public class PasswordProfile {
        public string Password { get; set; }
        public bool? ForceChangePasswordNextLogin { get; set; }
    }
    public class AssignedLicense {
        public string SkuId { get; set; }
        public List<string> DisabledPlans { get; set; } = new List<string>();
    }
    public class AssignedLicenses {
        public List<AssignedLicense> AddLicenses { get; set; } = new List<AssignedLicense>();
        public List<string> RemoveLicenses { get; set; } = new List<string>();
    }
    public class LicenseUnitsDetail {
        public int Enabled { get; set; }
        public int Suspended { get; set; }
        public int Warning { get; set; }
    }
    public class ServicePlanInfo {
        public string ServicePlanName { get; set; }
        public string ServicePlanId { get; set; }
        public string AppliesTo { get; set; }
        public string ProvisioningStatus { get; set; }
    }
    public class SubscribedSku {
        public string ObjectId { get; set; }
        public string SkuId { get; set; }
        public string SkuPartNumber { get; set; }
        public int ConsumedUnits { get; set; }
        public string AppliesTo { get; set; }
        public LicenseUnitsDetail PrepaidUnits { get; set; }
        public List<ServicePlanInfo> ServicePlans { get; set; } = new List<ServicePlanInfo>();
    }
}
'@
}

function Test-AzureADConnected { Test-TenantConnected Connect-AzureAD }

function Find-AzureADUser([string] $ObjectId) {
    $user = Find-TenantUser $ObjectId
    if (-not $user) { Write-Error -Message "Error occurred while executing GetUser. Message: Resource '$ObjectId' does not exist or one of its queried reference-property objects are not present." -Category ObjectNotFound -ErrorId 'Request_ResourceNotFound' }
    $user
}

function ConvertTo-AzureADUser($User) {
    $licenses = [System.Collections.Generic.List[Microsoft.Open.AzureAD.Model.AssignedLicense]]::new()
    foreach ($held in $User.Licenses) {
        $sku = Get-TenantSku $held.AccountSkuId
        $license = [Microsoft.Open.AzureAD.Model.AssignedLicense]@{ SkuId = $sku.SkuId }
        foreach ($plan in $sku.ServicePlans) { if ($held.DisabledPlans -contains $plan.ServiceName) { $license.DisabledPlans.Add($plan.ServicePlanId) } }
        $licenses.Add($license)
    }
    [pscustomobject]@{ ObjectId = $User.ObjectId; ObjectType = 'User'; UserPrincipalName = $User.UserPrincipalName; DisplayName = $User.DisplayName
        GivenName = $User.FirstName; Surname = $User.LastName; ImmutableId = $User.ImmutableId; UsageLocation = $User.UsageLocation; JobTitle = $User.Title
        Department = $User.Department; Mail = $User.UserPrincipalName; AccountEnabled = -not $User.BlockCredential; PasswordPolicies = $User.PasswordPolicies
        AssignedLicenses = $licenses }
}

function Connect-AzureAD {
    [CmdletBinding()] param([pscredential] $Credential, [string] $AzureEnvironment)
    if ($AzureEnvironment -and $AzureEnvironment -notin 'AzureCloud', 'AzureChinaCloud', 'AzureGermanyCloud', 'AzureUSGovernment') {
        Write-Error -Message "Unknown Azure environment '$AzureEnvironment'." -Category InvalidArgument; return
    }
    if (Connect-Tenant $Credential 'AuthenticationError') { [pscustomobject]@{ Account = $Credential.UserName; TenantDomain = (Get-Tenant).domains[0].Name } }
}

function Get-AzureADTenantDetail {
    [CmdletBinding()] param()
    if (-not (Test-AzureADConnected)) { return }
    [pscustomobject]@{ DisplayName = (Get-Tenant).Name; DirSyncEnabled = [bool](Get-Tenant).DirectorySynchronizationEnabled }
}

function Get-AzureADUser {
    [CmdletBinding()] param([string] $ObjectId, [object] $All)
    if (-not (Test-AzureADConnected)) { return }
    if ($PSBoundParameters.ContainsKey('ObjectId')) { $user = Find-AzureADUser $ObjectId; if ($user) { ConvertTo-AzureADUser $user }; return }
    foreach ($user in @((Get-Tenant).users.Values)) { ConvertTo-AzureADUser $user }
}

# New-AzureADUser's parameters under the store's names.
$script:userFields = @{ GivenName = 'FirstName'; Surname = 'LastName'; JobTitle = 'Title'; Mobile = 'MobilePhone'; TelephoneNumber = 'PhoneNumber'
    FacsimileTelephoneNumber = 'Fax'; PhysicalDeliveryOfficeName = 'Office' }

function New-AzureADUser {
    [CmdletBinding()] param([Parameter(Mandatory)][string] $DisplayName, [Parameter(Mandatory)][string] $UserPrincipalName, [Parameter(Mandatory)][string] $MailNickName,
        [Parameter(Mandatory)][bool] $AccountEnabled, [Parameter(Mandatory)][Microsoft.Open.AzureAD.Model.PasswordProfile] $PasswordProfile, [string] $GivenName,
        [string] $Surname, [string] $UsageLocation, [string] $ImmutableId, [string] $JobTitle, [string] $Department, [string] $TelephoneNumber, [string] $Mobile,
        [string] $FacsimileTelephoneNumber, [string] $PhysicalDeliveryOfficeName, [string] $City, [string] $Country, [string] $PostalCode, [string] $State,
        [string] $StreetAddress, [string] $PasswordPolicies)
    if (-not (Test-AzureADConnected)) { return }
    if (Find-TenantUser $UserPrincipalName) { Write-Error -Message "Another object with the same value for property userPrincipalName already exists." -Category InvalidArgument -ErrorId 'Request_BadRequest'; return }
    if (-not (Test-TenantDomain $UserPrincipalName)) { Write-Error -Message "The domain portion of the userPrincipalName property is invalid." -Category InvalidArgument -ErrorId 'Request_BadRequest'; return }
    if (-not (Test-StrongPassword $PasswordProfile.Password)) { Write-Error -Message 'The specified password does not comply with password complexity requirements.' -Category InvalidArgument -ErrorId 'Microsoft.Online.Administration.Automation.InvalidPasswordWeakException'; return }
    $user = [ordered]@{ ObjectId = [guid]::NewGuid().ToString(); Licenses = @(); Password = $PasswordProfile.Password
        ForceChangePassword = [bool]$PasswordProfile.ForceChangePasswordNextLogin; BlockCredential = -not $AccountEnabled }
    foreach ($name in $PSBoundParameters.Keys) {
        if ($name -notin 'PasswordProfile', 'AccountEnabled') { $user[$(if ($script:userFields[$name]) { $script:userFields[$name] } else { $name })] = $PSBoundParameters[$name] }
    }
    (Get-Tenant).users[$user.ObjectId] = $user
    ConvertTo-AzureADUser $user
}

function Set-AzureADUser {
    [CmdletBinding()] param([Parameter(Mandatory)][string] $ObjectId, [string] $UsageLocation, [string] $PasswordPolicies, [object] $AccountEnabled, [string] $DisplayName)
    if (-not (Test-AzureADConnected)) { return }
    $user = Find-AzureADUser $ObjectId
    if (-not $user) { return }
    if ($PasswordPolicies -and $PasswordPolicies -notin 'None', 'DisablePasswordExpiration', 'DisableStrongPassword', 'DisablePasswordExpiration, DisableStrongPassword') {
        Write-Error -Message "Invalid value specified for property 'passwordPolicies' of resource 'User'." -Category InvalidArgument -ErrorId 'Request_BadRequest'; return
    }
    foreach ($name in $PSBoundParameters.Keys) { if ($name -ne 'ObjectId') { $user[$name] = $PSBoundParameters[$name] } }
    if ($PSBoundParameters.ContainsKey('PasswordPolicies')) { $user.PasswordNeverExpires = $PasswordPolicies -like '*DisablePasswordExpiration*' }
}

function Set-AzureADUserPassword {
    [CmdletBinding()] param([Parameter(Mandatory)][string] $ObjectId, [Parameter(Mandatory)][object] $Password, [object] $ForceChangePasswordNextLogin)
    if (-not (Test-AzureADConnected)) { return }
    $user = Find-AzureADUser $ObjectId
    if (-not $user) { return }
    $plain = if ($Password -is [securestring]) { [pscredential]::new('x', $Password).GetNetworkCredential().Password } else { "$Password" }
    if (-not (Test-StrongPassword $plain)) { Write-Error -Message 'The specified password does not comply with password complexity requirements.' -Category InvalidArgument -ErrorId 'Microsoft.Online.Administration.Automation.InvalidPasswordWeakException'; return }
    $user.Password = $plain
    $user.ForceChangePassword = [bool]$ForceChangePasswordNextLogin
}

function Remove-AzureADUser {
    [CmdletBinding()] param([Parameter(Mandatory)][string] $ObjectId)
    if (-not (Test-AzureADConnected)) { return }
    $user = Find-AzureADUser $ObjectId
    if (-not $user) { return }
    (Get-Tenant).users.Remove($user.ObjectId)
    foreach ($group in (Get-Tenant).groups.Values) { $group.Members = @($group.Members | Where-Object { $_ -ne $user.ObjectId }) }
}

# AddLicenses holds licences to add, or held ones to give other disabled plans (service plan ids).
function Set-AzureADUserLicense {
    [CmdletBinding()] param([Parameter(Mandatory)][string] $ObjectId, [Parameter(Mandatory)][Microsoft.Open.AzureAD.Model.AssignedLicenses] $AssignedLicenses)
    if (-not (Test-AzureADConnected)) { return }
    $user = Find-AzureADUser $ObjectId
    if (-not $user) { return }
    $add = @(); $disabled = @{}
    foreach ($license in $AssignedLicenses.AddLicenses) {
        $sku = Get-TenantSku $license.SkuId
        if (-not $sku) { Write-Error -Message "License $($license.SkuId) does not correspond to a valid company License." -Category InvalidArgument -ErrorId 'Microsoft.Online.Administration.Automation.InvalidLicenseConfigurationException'; return }
        if ($user.Licenses.AccountSkuId -notcontains $sku.AccountSkuId) { $add += $sku.AccountSkuId }
        $disabled[$sku.AccountSkuId] = @($sku.ServicePlans | Where-Object { $license.DisabledPlans -contains $_.ServicePlanId } | ForEach-Object { $_.ServiceName })
        if (@($license.DisabledPlans).Count -gt @($disabled[$sku.AccountSkuId]).Count) { Write-Error -Message "Invalid service plan in license $($license.SkuId)." -Category InvalidArgument -ErrorId 'Microsoft.Online.Administration.Automation.InvalidLicenseConfigurationException'; return }
    }
    $remove = @($AssignedLicenses.RemoveLicenses | Where-Object { $_ })
    $failure = Set-TenantUserLicense $user $add $remove $disabled
    if ($failure) { Write-Error -Message $failure[0] -Category InvalidOperation -ErrorId $failure[1]; return }
    ConvertTo-AzureADUser $user
}

function Get-AzureADContact {
    [CmdletBinding()] param([object] $All)
    if (-not (Test-AzureADConnected)) { return }
    foreach ($contact in (Get-Tenant).contacts.Values) {
        [pscustomobject]@{ ObjectId = $contact.ObjectId; ObjectType = 'Contact'; DisplayName = $contact.DisplayName; Mail = $contact.EmailAddress; GivenName = $contact.FirstName; Surname = $contact.LastName }
    }
}

function ConvertTo-AzureADGroup($Group) {
    [pscustomobject]@{ ObjectId = $Group.ObjectId; ObjectType = 'Group'; DisplayName = $Group.DisplayName; Mail = $Group.EmailAddress
        SecurityEnabled = $Group.GroupType -ne 'DistributionList'; MailEnabled = $Group.GroupType -ne 'Security' }
}

function Get-AzureADGroup {
    [CmdletBinding()] param([object] $All, [string] $Filter, [string] $ObjectId)
    if (-not (Test-AzureADConnected)) { return }
    if ($Filter -and $Filter -notmatch '^\s*SecurityEnabled eq (true|false)\s*$') { Write-Error -Message "Invalid filter clause: $Filter" -Category InvalidArgument -ErrorId 'Request_BadRequest'; return }
    foreach ($group in (Get-Tenant).groups.Values) {
        $out = ConvertTo-AzureADGroup $group
        if ((-not $ObjectId -or $group.ObjectId -eq $ObjectId) -and (-not $Filter -or "$($out.SecurityEnabled)" -eq $Matches[1])) { $out }
    }
}

function Get-AzureADGroupMember {
    [CmdletBinding()] param([Parameter(Mandatory)][string] $ObjectId, [object] $All)
    if (-not (Test-AzureADConnected)) { return }
    $group = Find-TenantGroup $ObjectId
    if (-not $group) { Write-Error -Message "Resource '$ObjectId' does not exist." -Category ObjectNotFound -ErrorId 'Request_ResourceNotFound'; return }
    foreach ($id in $group.Members) {
        $user = Find-TenantUser $id
        if ($user) { ConvertTo-AzureADUser $user } else { ConvertTo-AzureADGroup (Find-TenantGroup $id) }
    }
}

function Add-AzureADGroupMember {
    [CmdletBinding()] param([Parameter(Mandatory)][string] $ObjectId, [Parameter(Mandatory)][string] $RefObjectId)
    if (-not (Test-AzureADConnected)) { return }
    $group = Find-TenantGroup $ObjectId
    if (-not $group) { Write-Error -Message "Resource '$ObjectId' does not exist." -Category ObjectNotFound -ErrorId 'Request_ResourceNotFound'; return }
    if (-not (Find-AzureADUser $RefObjectId)) { return }
    if ($group.Members -contains $RefObjectId) { Write-Error -Message 'One or more added object references already exist for the following modified properties: members.' -Category InvalidOperation -ErrorId 'Request_BadRequest'; return }
    $group.Members = @($group.Members) + $RefObjectId
}

function Get-AzureADSubscribedSku {
    [CmdletBinding()] param()
    if (-not (Test-AzureADConnected)) { return }
    foreach ($sku in (Get-Tenant).skus.Values) {
        $units = [Microsoft.Open.AzureAD.Model.LicenseUnitsDetail]@{ Enabled = $sku.ActiveUnits; Suspended = $sku.SuspendedUnits; Warning = $sku.WarningUnits }
        $out = [Microsoft.Open.AzureAD.Model.SubscribedSku]@{ ObjectId = "$($sku.AccountObjectId)_$($sku.SkuId)"; SkuId = $sku.SkuId; SkuPartNumber = $sku.SkuPartNumber
            ConsumedUnits = (Get-SkuConsumedUnits $sku); AppliesTo = $sku.TargetClass; PrepaidUnits = $units }
        foreach ($plan in $sku.ServicePlans) {
            $out.ServicePlans.Add([Microsoft.Open.AzureAD.Model.ServicePlanInfo]@{ ServicePlanName = $plan.ServiceName; ServicePlanId = $plan.ServicePlanId; AppliesTo = $plan.TargetClass; ProvisioningStatus = 'Success' })
        }
        $out
    }
}

function Get-AzureADDomain {
    [CmdletBinding()] param()
    if (-not (Test-AzureADConnected)) { return }
    foreach ($domain in (Get-Tenant).domains) {
        $services = [System.Collections.Generic.List[string]]::new()
        foreach ($service in $domain.Capabilities -split ',\s*') { if ($service -and $service -ne 'None') { $services.Add($service) } }
        [pscustomobject]@{ Name = $domain.Name; AuthenticationType = $domain.Authentication; IsDefault = $domain.IsDefault; IsInitial = $domain.IsInitial
            IsVerified = $domain.Status -eq 'Verified'; SupportedServices = $services }
    }
}
