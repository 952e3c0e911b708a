@echo off
chcp 65001 > nul
set "LOCAL_VERSION=1.8.0"

:: stand-in service script: only the version line above is read
echo Service menu is not available in this sample release.
pause
