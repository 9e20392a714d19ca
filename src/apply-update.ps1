# 退出 AutoCAD 后由 HostUpdater.LaunchApplierIfPending 启动：等本进程结束，备份加载包目录，
# 换成暂存的新包；失败时从备份恢复。Windows PowerShell 5.1 与 PowerShell 7 通用。
param(
    [int]$RevitPid,
    [string]$Staging,
    [string]$Target,
    [string]$Version,
    [string]$Log,
    [string]$Backup,
    [string]$Pending
)
$ErrorActionPreference = 'Stop'

function Write-Log([string]$Message) {
    New-Item -ItemType Directory -Force -Path (Split-Path -Parent $Log) | Out-Null
    Add-Content -LiteralPath $Log -Value "$(Get-Date -Format 'yyyy-MM-dd HH:mm:ss') $Message" -Encoding UTF8
}

# 把 From 目录下的全部内容换进 To 目录（To 原有的内容全部删掉）。
function Set-FolderContent([string]$From, [string]$To) {
    $items = Get-ChildItem -LiteralPath $From -Force
    Get-ChildItem -LiteralPath $To -Force | Remove-Item -Recurse -Force
    $items | Copy-Item -Destination $To -Recurse -Force
}

Write-Log "开始安装 v$Version：$Staging -> $Target"
Wait-Process -Id $RevitPid -ErrorAction SilentlyContinue

$backedUp = $false
try {
    if (Test-Path -LiteralPath $Backup) { Remove-Item -LiteralPath $Backup -Recurse -Force }
    Copy-Item -LiteralPath $Target -Destination $Backup -Recurse
    $backedUp = $true
    Set-FolderContent $Staging $Target
    Remove-Item -LiteralPath $Pending -Force -ErrorAction SilentlyContinue
    Remove-Item -LiteralPath $Staging -Recurse -Force
    Write-Log "v$Version 安装完成"
}
catch {
    # 先恢复再记日志，最后一行总是“安装完成”或“安装失败”。
    $msg = $_.Exception.Message
    if ($backedUp) {
        try { Set-FolderContent $Backup $Target; $msg += "（已从备份恢复原加载包）" }
        catch { $msg += "（从备份恢复也失败：$($_.Exception.Message)）" }
    }
    Write-Log "安装失败：$msg"
    exit 1
}
