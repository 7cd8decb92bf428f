@{
    RootModule = 'DirectoryStore.psm1'
    ModuleVersion = '1.0'
    FunctionsToExport = @('Get-StubStore', 'Find-StubUser', 'Find-StubDomain')
}
