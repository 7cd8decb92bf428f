@{
    RootModule = 'Lync.psm1'
    ModuleVersion = '1.0'
    FunctionsToExport = @('Get-CsPool', 'Enable-CsUser', 'Set-CsUser', 'Disable-CsUser', 'Get-CsVoicePolicy', 'Get-CsConferencingPolicy', 'Grant-CsVoicePolicy', 'Grant-CsConferencingPolicy')
}
