# Shared by install.ps1 and uninstall.ps1, which dot-source it after their param block.
# Windows PowerShell 5.1, run by the Setup as administrator. On failure a script writes the reason,
# in the chosen language, to standard error and exits 1; on success it exits 0.
$ErrorActionPreference = 'Stop'
[Console]::OutputEncoding = [System.Text.Encoding]::UTF8

# SwAddin's Guid; SOLIDWORKS lists the add-in under it.
$AddinGuid = '{2D76A5D8-9A90-4B3F-B6A5-B8480632A179}'
$AddinKey = "HKLM:\SOFTWARE\SolidWorks\Addins\$AddinGuid"
$StartupKey = "HKCU:\Software\SolidWorks\AddInsStartup\$AddinGuid"
$AddinDll = Join-Path $Directory 'TELVILIN.SolidWorks.dll'

$Messages = @{
    'en' = @{
        Missing = 'Missing file: {0}'
        RegAsm = 'The .NET Framework 4 registration tool was not found: {0}'
        Register = 'COM registration of TELVILIN.SolidWorks.dll failed (exit code {0}): {1}'
        Failed = 'The operation failed: {0}'
        Title = 'TELVILIN for SOLIDWORKS'
        Description = 'Cloud model library: browse, import and upload STEP models.'
    }
    'zh-CN' = @{
        Missing = '缺少文件：{0}'
        RegAsm = '未找到 .NET Framework 4 注册工具：{0}'
        Register = 'TELVILIN.SolidWorks.dll 的 COM 注册失败（退出码 {0}）：{1}'
        Failed = '操作失败：{0}'
        Title = 'TELVILIN for SOLIDWORKS'
        Description = '云端模型库：浏览、导入和上传 STEP 模型。'
    }
}

function Say([string]$Key, [object[]]$Values = @()) { [string]::Format($Messages[$Language][$Key], $Values) }

function Fail([string]$Text) {
    [Console]::Error.WriteLine($Text)
    exit 1
}

# Runs the 64-bit RegAsm of .NET Framework 4 on the add-in DLL, with /codebase since the DLL stays
# in the package folder.
function Invoke-RegAsm([string[]]$Switches) {
    if (-not (Test-Path -LiteralPath $AddinDll)) { Fail (Say 'Missing' $AddinDll) }
    $regasm = Join-Path $env:WINDIR 'Microsoft.NET\Framework64\v4.0.30319\RegAsm.exe'
    if (-not (Test-Path -LiteralPath $regasm)) { Fail (Say 'RegAsm' $regasm) }
    # RegAsm's standard error must not stop the script before its exit code is read.
    $ErrorActionPreference = 'Continue'
    $output = & $regasm $AddinDll @Switches 2>&1
    if ($LASTEXITCODE -ne 0) { Fail (Say 'Register' $LASTEXITCODE, (($output | Out-String).Trim())) }
}
