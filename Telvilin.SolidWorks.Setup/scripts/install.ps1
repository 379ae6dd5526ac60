# Registers TELVILIN.SolidWorks.dll for COM from the package folder, which stays in place, and
# registers SwAddin with SOLIDWORKS as an add-in loaded at start-up. Running it again updates both.
param(
    [Parameter(Mandatory = $true)][string]$Directory,
    [ValidateSet('en', 'zh-CN')][string]$Language = 'en'
)
. (Join-Path $PSScriptRoot 'installer-common.ps1')
try {
    Invoke-RegAsm @('/codebase', '/silent')
    New-Item -Path $AddinKey -Force | Out-Null
    Set-ItemProperty -Path $AddinKey -Name '(default)' -Value 1 -Type DWord
    Set-ItemProperty -Path $AddinKey -Name 'Title' -Value (Say 'Title') -Type String
    Set-ItemProperty -Path $AddinKey -Name 'Description' -Value (Say 'Description') -Type String
    Set-ItemProperty -Path $AddinKey -Name 'Icon Path' -Value (Join-Path $Directory 'TELVILIN.SolidWorks.png') -Type String
    New-Item -Path $StartupKey -Force | Out-Null
    Set-ItemProperty -Path $StartupKey -Name '(default)' -Value 1 -Type DWord
    exit 0
}
catch { Fail (Say 'Failed' $_.Exception.Message) }
