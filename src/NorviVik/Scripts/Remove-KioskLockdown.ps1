# Restores the Windows shell saved by Configure-KioskLockdown.ps1 (explorer.exe when none was
# saved) and starts Explorer for the current session. Run elevated.
$ErrorActionPreference = 'Stop'

$winlogonKey = 'HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon'
$bioGateKey = 'HKLM:\SOFTWARE\AldeRo\BioGate'

$originalShell = (Get-ItemProperty -Path $bioGateKey -Name OriginalShell -ErrorAction SilentlyContinue).OriginalShell
if (-not $originalShell) {
    $originalShell = 'explorer.exe'
}

Set-ItemProperty -Path $winlogonKey -Name Shell -Value $originalShell
Start-Process explorer.exe
Write-Output "Windows shell restored to $originalShell"
