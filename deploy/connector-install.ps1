# LogoConnector.exe'yi Windows servisi olarak kurar ve baslatir (yonetici olarak calistirin).
param([string]$Exe = (Join-Path $PSScriptRoot "LogoConnector.exe"))
sc.exe create NorsatroLogoConnector binPath= "`"$Exe`"" start= auto DisplayName= "Norsatro Logo Connector"
sc.exe start NorsatroLogoConnector
