@echo off
chcp 65001 > nul
:: 65001 - UTF-8

cd /d "%~dp0"
set "BIN=%~dp0bin\"
set "LISTS=%~dp0lists\"

start "bypass: %~n0" /min "%BIN%winws.exe" --wf-tcp=80,443,%GameFilterTCP% --wf-udp=443,%GameFilterUDP% ^
--filter-udp=443 --hostlist="%LISTS%list-general.txt" --hostlist-exclude="%LISTS%list-exclude.txt" --ipset-exclude="%LISTS%ipset-exclude.txt" --dpi-desync=fake --dpi-desync-repeats=11 --dpi-desync-fake-quic="%BIN%quic_initial_example.bin" --new ^
--filter-tcp=80,443 --hostlist="%LISTS%list-general-user.txt" --hostlist-exclude="%LISTS%list-exclude-user.txt" --dpi-desync=fake,fakedsplit --dpi-desync-autottl=5 --dpi-desync-fooling=ts --dpi-desync-fake-tls="%BIN%tls_clienthello_example.bin" --new ^
--filter-udp=%GameFilterUDP% --ipset="%LISTS%ipset-all.txt" --ipset-exclude="%LISTS%ipset-exclude-user.txt" --dpi-desync=fake --dpi-desync-repeats=10 --dpi-desync-fake-unknown-udp="%BIN%ACTIVE_GAME_UDP.bin" --dpi-desync-cutoff=n3
