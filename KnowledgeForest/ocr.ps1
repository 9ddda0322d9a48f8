# Reads the text of one image with Windows' own OCR (Windows.Media.Ocr) and writes it as UTF-8.
param(
  [Parameter(Mandatory=$true)][string]$Path,
  [string]$Language='zh-Hans'
)
$ErrorActionPreference='Stop'
[Console]::OutputEncoding=New-Object Text.UTF8Encoding $false
Add-Type -AssemblyName System.Runtime.WindowsRuntime
$null=[Windows.Storage.StorageFile,Windows.Storage,ContentType=WindowsRuntime]
$null=[Windows.Storage.Streams.IRandomAccessStream,Windows.Storage.Streams,ContentType=WindowsRuntime]
$null=[Windows.Graphics.Imaging.BitmapDecoder,Windows.Graphics,ContentType=WindowsRuntime]
$null=[Windows.Media.Ocr.OcrEngine,Windows.Foundation,ContentType=WindowsRuntime]
$null=[Windows.Globalization.Language,Windows.Globalization,ContentType=WindowsRuntime]
$asTask=[System.WindowsRuntimeSystemExtensions].GetMethods()|Where-Object {
  $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1'
}|Select-Object -First 1
function Wait-Operation($operation,[Type]$type) {
  $task=$asTask.MakeGenericMethod($type).Invoke($null,@($operation))
  $task.Wait()|Out-Null
  $task.Result
}
$ocrLanguage=[Windows.Globalization.Language]::new($Language)
if(-not [Windows.Media.Ocr.OcrEngine]::IsLanguageSupported($ocrLanguage)) {
  throw "本机没有安装 OCR 语言 $Language，请在 Windows 设置中添加该语言，或改用视觉识别。"
}
$engine=[Windows.Media.Ocr.OcrEngine]::TryCreateFromLanguage($ocrLanguage)
$file=Wait-Operation ([Windows.Storage.StorageFile]::GetFileFromPathAsync((Resolve-Path -LiteralPath $Path).ProviderPath)) ([Windows.Storage.StorageFile])
$stream=Wait-Operation ($file.OpenAsync([Windows.Storage.FileAccessMode]::Read)) ([Windows.Storage.Streams.IRandomAccessStream])
$decoder=Wait-Operation ([Windows.Graphics.Imaging.BitmapDecoder]::CreateAsync($stream)) ([Windows.Graphics.Imaging.BitmapDecoder])
$bitmap=Wait-Operation ($decoder.GetSoftwareBitmapAsync()) ([Windows.Graphics.Imaging.SoftwareBitmap])
$result=Wait-Operation ($engine.RecognizeAsync($bitmap)) ([Windows.Media.Ocr.OcrResult])
$result.Lines|ForEach-Object { $_.Text }
