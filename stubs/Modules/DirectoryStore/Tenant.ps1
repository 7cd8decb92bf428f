# The Office 365 tenant of the shared store, as the MSOnline and AzureAD stand-ins both see it:
# look-ups, licence rules and the sign-in check. Each of those two modules dot-sources this file.

function Get-Tenant { (Get-StubStore).tenant }

function Test-TenantConnected([string] $Connect) {
    if (-not (Get-Tenant).Connected) {
        Write-Error -Message "You must call the $Connect cmdlet before calling any other cmdlets." -Category AuthenticationError -ErrorId 'NotConnected'
        return $false
    }
    $true
}

# Signs in with a tenant administrator's credential; a wrong one is refused.
function Connect-Tenant([pscredential] $Credential, [string] $ErrorId) {
    $admin = (Get-Tenant).Admins | Where-Object { $Credential -and $_.UserPrincipalName -eq $Credential.UserName } | Select-Object -First 1
    if (-not $admin -or $Credential.GetNetworkCredential().Password -ne $admin.Password) {
        Write-Error -Message 'Authentication Error: Bad username or password.' -Category AuthenticationError -ErrorId $ErrorId
        return $false
    }
    (Get-Tenant).Connected = $true
    $true
}

function Find-TenantUser([string] $Identity) {
    $users = (Get-Tenant).users
    if ($users.Contains($Identity)) { return $users[$Identity] }
    foreach ($u in $users.Values) { if ($u.UserPrincipalName -eq $Identity) { return $u } }
}

function Find-TenantGroup([string] $Identity) {
    $groups = (Get-Tenant).groups
    if ($groups.Contains($Identity)) { $groups[$Identity] }
}

function Get-TenantSku([string] $Id) {
    foreach ($sku in (Get-Tenant).skus.Values) { if ($sku.AccountSkuId -eq $Id -or $sku.SkuId -eq $Id -or $sku.SkuPartNumber -eq $Id) { return $sku } }
}

function Get-SkuConsumedUnits($Sku) {
    @((Get-Tenant).users.Values | Where-Object { $_.Licenses.AccountSkuId -contains $Sku.AccountSkuId }).Count
}

# Applies licence changes to a user after checking them all: $Add and $Remove hold SKU ids,
# $Disabled maps a SKU id to the service plan names to disable. Returns an error (message, id)
# or nothing when the change was made.
function Set-TenantUserLicense($User, [string[]] $Add, [string[]] $Remove, [hashtable] $Disabled) {
    $held = @($User.Licenses | ForEach-Object { $_.AccountSkuId })
    foreach ($id in @($Add) + @($Remove) + @($Disabled.Keys)) {
        if ($id -and -not (Get-TenantSku $id)) { return "Unable to assign this license because it is invalid. License: $id", 'Microsoft.Online.Administration.Automation.InvalidLicenseConfigurationException' }
    }
    foreach ($id in $Add) {
        $sku = Get-TenantSku $id
        if ($held -contains $sku.AccountSkuId) { return "The license $id is already assigned to this user.", 'Microsoft.Online.Administration.Automation.InvalidLicenseConfigurationException' }
        if (-not $User.UsageLocation) { return 'You must provide a required property: Parameter name: UsageLocation', 'Microsoft.Online.Administration.Automation.RequiredPropertyNotSetException' }
        if ((Get-SkuConsumedUnits $sku) -ge $sku.ActiveUnits) { return "Unable to assign this license because the number of allowed licenses has been exceeded. License: $id", 'Microsoft.Online.Administration.Automation.LicenseQuotaExceededException' }
    }
    foreach ($id in $Remove) {
        if ($held -notcontains (Get-TenantSku $id).AccountSkuId) { return "Unable to remove the license $id because it is not assigned to this user.", 'Microsoft.Online.Administration.Automation.InvalidLicenseConfigurationException' }
    }
    foreach ($id in $Disabled.Keys) {
        $sku = Get-TenantSku $id
        $unknown = @($Disabled[$id] | Where-Object { $_ -notin $sku.ServicePlans.ServiceName })
        if ($unknown) { return "Unable to assign this license because the service plan $($unknown[0]) is not part of it. License: $id", 'Microsoft.Online.Administration.Automation.InvalidLicenseConfigurationException' }
        if ($held -notcontains $sku.AccountSkuId -and $Add -notcontains $id -and $Add -notcontains $sku.AccountSkuId) { return "The license $id is not assigned to this user.", 'Microsoft.Online.Administration.Automation.InvalidLicenseConfigurationException' }
    }
    $licenses = [System.Collections.ArrayList]@($User.Licenses | Where-Object { $_.AccountSkuId -notin @($Remove | ForEach-Object { (Get-TenantSku $_).AccountSkuId }) })
    foreach ($id in $Add) { [void]$licenses.Add([ordered]@{ AccountSkuId = (Get-TenantSku $id).AccountSkuId; DisabledPlans = @() }) }
    foreach ($id in $Disabled.Keys) {
        $skuId = (Get-TenantSku $id).AccountSkuId
        foreach ($license in $licenses) { if ($license.AccountSkuId -eq $skuId) { $license.DisabledPlans = @($Disabled[$id]) } }
    }
    $User.Licenses = @($licenses)
}

# A password the tenant accepts: at least eight characters with three of upper case, lower case,
# digits and symbols.
function Test-StrongPassword([string] $Password) {
    $kinds = @('[A-Z]', '[a-z]', '[0-9]', '[^A-Za-z0-9]' | Where-Object { $Password -cmatch $_ }).Count
    $Password.Length -ge 8 -and $kinds -ge 3
}

function Test-TenantDomain([string] $UserPrincipalName) {
    $domain = $UserPrincipalName.Split('@')[-1]
    @((Get-Tenant).domains | Where-Object { $_.Name -eq $domain -and $_.Status -eq 'Verified' }).Count -gt 0
}
