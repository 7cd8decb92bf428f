# Stand-in for the directory behind the vendor modules (a forest, its Exchange and Lync data, an
# Office 365 tenant): one store for the whole process, shared by every runspace, seeded from
# directory.json beside this file. The stand-in modules in stubs/Modules import it.
if (-not ('StubDirectory' -as [type])) {
    Add-Type -TypeDefinition 'public static class StubDirectory { public static System.Collections.IDictionary Data; public static readonly object Lock = new object(); }'
}
[System.Threading.Monitor]::Enter([StubDirectory]::Lock)
try {
    if ($null -eq [StubDirectory]::Data) {
        [StubDirectory]::Data = Get-Content -Raw -Path (Join-Path $PSScriptRoot 'directory.json') | ConvertFrom-Json -AsHashtable
    }
} finally { [System.Threading.Monitor]::Exit([StubDirectory]::Lock) }

function Get-StubStore { [StubDirectory]::Data }

# A user (or contact or group, by $Kind) by key, sAMAccountName, DOMAIN\name, user principal name,
# name, distinguished name, GUID, or the alias or SMTP address of its Exchange recipient.
function Find-StubUser([string] $Identity, [string] $Kind = 'users') {
    $store = [StubDirectory]::Data
    if (-not $Identity) { return $null }
    $name = $Identity
    if ($name.Contains('\')) { $name = $name.Split('\')[-1] }
    foreach ($key in @($store[$Kind].Keys)) {
        $u = $store[$Kind][$key]
        $mail = $u.Mailbox, $u.MailUser, $u.MailContact, $u.DistributionGroup | Where-Object { $_ } | Select-Object -First 1
        if ($key -eq $name -or $u.UserPrincipalName -eq $Identity -or $u.Name -eq $Identity -or $u.DisplayName -eq $Identity -or
            $u.ObjectGuid -eq $Identity -or $u.DistinguishedName -eq $Identity -or ($mail -and ($mail.Alias -eq $Identity -or $mail.PrimarySmtpAddress -eq $Identity))) {
            return $u
        }
    }
    $null
}

# The domain whose DNS name or NetBIOS name is given.
function Find-StubDomain([string] $Identity) {
    $store = [StubDirectory]::Data
    foreach ($key in @($store.domains.Keys)) {
        if ($key -eq $Identity -or $store.domains[$key].NetBIOSName -eq $Identity) { return $store.domains[$key] }
    }
    $null
}

Export-ModuleMember -Function Get-StubStore, Find-StubUser, Find-StubDomain
