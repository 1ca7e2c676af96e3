@echo off
setlocal
rem gardeLia SystemCare: writes a readable mainboard, BIOS, CPU, GPU and problem-device report
rem into the app's reports folder as PC_Driver_Report_yyyyMMdd_HHmmss.txt.
set "REPORTS=%~dp0..\reports"
if not exist "%REPORTS%" mkdir "%REPORTS%"
for /f %%i in ('powershell -NoProfile -Command "Get-Date -Format yyyyMMdd_HHmmss"') do set "STAMP=%%i"
set "REPORT=%REPORTS%\PC_Driver_Report_%STAMP%.txt"

echo Writing %REPORT%
> "%REPORT%" echo gardeLia SystemCare - PC Driver Report
>> "%REPORT%" echo Computer: %COMPUTERNAME%
>> "%REPORT%" echo Generated: %STAMP%

call :section "Mainboard" "Get-CimInstance Win32_BaseBoard | Format-List Manufacturer, Product, Version, SerialNumber"
call :section "BIOS" "Get-CimInstance Win32_BIOS | Format-List Manufacturer, SMBIOSBIOSVersion, ReleaseDate, SerialNumber"
call :section "CPU" "Get-CimInstance Win32_Processor | Format-List Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed"
call :section "GPU" "Get-CimInstance Win32_VideoController | Format-List Name, DriverVersion, DriverDate, PNPDeviceID"
call :section "Problem devices" "Get-CimInstance Win32_PnPEntity -Filter 'ConfigManagerErrorCode <> 0' | Format-List Name, ConfigManagerErrorCode, PNPClass, PNPDeviceID"

echo Report written: %REPORT%
if not defined GARDELIA_NO_PAUSE pause
if exist "%REPORT%" exit /b 0
exit /b 1

:section
echo Collecting %~1 details...
>> "%REPORT%" echo.
>> "%REPORT%" echo === %~1 ===
powershell -NoProfile -Command "%~2 | Out-String -Width 200" >> "%REPORT%" 2>&1
exit /b 0
