# Installs 拾枝集 for the current Windows user: copies the program into a per-user folder and adds
# the Start-menu shortcut. Setup runs it in the folder where it extracted the payload.
$ErrorActionPreference='Stop'
$target=Join-Path $env:LOCALAPPDATA 'Programs\Twigfolio'
New-Item -ItemType Directory -Force -Path $target|Out-Null
foreach($file in 'Twigfolio.exe','ocr.ps1','README.md') {
  Copy-Item -LiteralPath (Join-Path $PSScriptRoot $file) -Destination $target -Force
}
$shortcut=(New-Object -ComObject WScript.Shell).CreateShortcut((Join-Path ([Environment]::GetFolderPath('Programs')) '拾枝集.lnk'))
$shortcut.TargetPath=Join-Path $target 'Twigfolio.exe'
$shortcut.WorkingDirectory=$target
$shortcut.Save()
