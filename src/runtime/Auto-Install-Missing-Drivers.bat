@echo off
setlocal
rem gardeLia SystemCare: installs local INF drivers from runtime\DriverPacks, then driver updates
rem from Windows Update, then rescans devices. Started elevated; logs into the app's reports
rem folder as Driver_AutoInstall_yyyyMMdd_HHmmss.log.
set "REPORTS=%~dp0..\reports"
set "PACKS=%~dp0DriverPacks"
if not exist "%REPORTS%" mkdir "%REPORTS%"
for /f %%i in ('powershell -NoProfile -Command "Get-Date -Format yyyyMMdd_HHmmss"') do set "STAMP=%%i"
set "LOG=%REPORTS%\Driver_AutoInstall_%STAMP%.log"

call :log "Driver auto install started on %COMPUTERNAME%"
if not exist "%PACKS%\" goto windowsupdate
call :log "Installing local INF drivers from %PACKS%"
pnputil /add-driver "%PACKS%\*.inf" /subdirs /install >> "%LOG%" 2>&1

:windowsupdate
call :log "Searching Windows Update for driver updates"
powershell -NoProfile -ExecutionPolicy Bypass -Command "$session = New-Object -ComObject Microsoft.Update.Session; $found = $session.CreateUpdateSearcher().Search('IsInstalled=0 and Type=''Driver''').Updates; 'Driver updates found: ' + $found.Count; if ($found.Count -gt 0) { $downloader = $session.CreateUpdateDownloader(); $downloader.Updates = $found; $downloader.Download() | Out-Null; $installer = $session.CreateUpdateInstaller(); $installer.Updates = $found; 'Install result code: ' + $installer.Install().ResultCode }" >> "%LOG%" 2>&1

call :log "Rescanning devices"
pnputil /scan-devices >> "%LOG%" 2>&1
call :log "Driver auto install finished. Log: %LOG%"
if not defined GARDELIA_NO_PAUSE pause
exit /b 0

:log
echo %~1
>> "%LOG%" echo [%DATE% %TIME%] %~1
exit /b 0
