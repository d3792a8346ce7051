# Makes the installed kiosk the Windows shell. The current shell is saved as OriginalShell so
# Remove-KioskLockdown.ps1 can restore it. Run elevated (the kiosk starts it with runas).
$ErrorActionPreference = 'Stop'

$winlogonKey = 'HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon'
$bioGateKey = 'HKLM:\SOFTWARE\AldeRo\BioGate'
$kioskPath = Join-Path $env:ProgramFiles 'AldeRo\BioGate\norravan-sys.exe'

$currentShell = (Get-ItemProperty -Path $winlogonKey -Name Shell -ErrorAction SilentlyContinue).Shell
if (-not (Test-Path $bioGateKey)) {
    New-Item -Path $bioGateKey -Force | Out-Null
}

if ($currentShell -and $currentShell.Trim('"') -ne $kioskPath) {
    Set-ItemProperty -Path $bioGateKey -Name OriginalShell -Value $currentShell
}

Set-ItemProperty -Path $winlogonKey -Name Shell -Value $kioskPath
Write-Output "Kiosk shell set to $kioskPath"
