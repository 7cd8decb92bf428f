@{
    RootModule = 'Microsoft.Exchange.Management.PowerShell.E2010.psm1'
    ModuleVersion = '1.0'
    FunctionsToExport = @('Enable-Mailbox', 'Disable-Mailbox', 'Remove-Mailbox', 'Enable-MailUser', 'Enable-MailContact', 'Enable-DistributionGroup', 'Add-MailboxPermission', 'Remove-MailboxPermission', 'Get-MailboxPermission', 'Get-EmailAddressPolicy', 'Update-EmailAddressPolicy', 'Update-Recipient', 'Set-Mailbox', 'Set-MailUser', 'Set-DistributionGroup', 'Set-MailContact', 'Enable-UMMailbox', 'New-MoveRequest', 'Set-ADServerSettings')
}
