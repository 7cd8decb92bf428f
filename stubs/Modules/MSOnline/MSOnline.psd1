@{
    RootModule = 'MSOnline.psm1'
    ModuleVersion = '1.0'
    FunctionsToExport = @('Connect-MsolService', 'Get-MsolCompanyInformation', 'Get-MsolUser', 'Get-MsolContact', 'Get-MsolGroup', 'Get-MsolGroupMember', 'Add-MsolGroupMember', 'Get-MsolAccountSku', 'Get-MsolDomain', 'New-MsolLicenseOptions', 'New-MsolUser', 'Set-MsolUser', 'Set-MsolUserPassword', 'Set-MsolUserLicense', 'Remove-MsolUser')
}
