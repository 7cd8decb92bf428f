@{
    RootModule = 'AzureAD.psm1'
    ModuleVersion = '1.0'
    FunctionsToExport = @('Connect-AzureAD', 'Get-AzureADTenantDetail', 'Get-AzureADUser', 'New-AzureADUser', 'Set-AzureADUser', 'Set-AzureADUserPassword', 'Remove-AzureADUser', 'Set-AzureADUserLicense', 'Get-AzureADContact', 'Get-AzureADGroup', 'Get-AzureADGroupMember', 'Add-AzureADGroupMember', 'Get-AzureADSubscribedSku', 'Get-AzureADDomain')
}
