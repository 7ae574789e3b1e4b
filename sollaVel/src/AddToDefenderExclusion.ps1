# Adds the folder this script sits in (sollaVel's own) to Windows Defender's exclusions.
# sollaVel runs it elevated from its tray menu.
Add-MpPreference -ExclusionPath $PSScriptRoot
