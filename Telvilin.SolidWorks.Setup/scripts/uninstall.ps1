# Removes SwAddin's SOLIDWORKS add-in registration and the COM registration of
# TELVILIN.SolidWorks.dll. config.json and the local access data are kept.
param(
    [Parameter(Mandatory = $true)][string]$Directory,
    [ValidateSet('en', 'zh-CN')][string]$Language = 'en'
)
. (Join-Path $PSScriptRoot 'installer-common.ps1')
try {
    foreach ($key in @($AddinKey, $StartupKey)) {
        if (Test-Path -LiteralPath $key) { Remove-Item -LiteralPath $key -Recurse -Force }
    }
    Invoke-RegAsm @('/unregister', '/silent')
    exit 0
}
catch { Fail (Say 'Failed' $_.Exception.Message) }
