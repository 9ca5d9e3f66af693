namespace BraviNia.Shared;

/// <summary>
/// The PowerShell a technician runs, through the Scripts tool, on a machine that is still one version behind,
/// to bring it up to the newest release and so make that machine update itself from now on.
///
/// It fetches the newest client, checks that it and every file it unpacks are signed by us, and starts the
/// agent's apply step detached. Every file is checked before the first one is written, so a refusal leaves the
/// machine exactly as it was.
///
/// It is reached from the Scripts tool, so it runs as SYSTEM.
/// </summary>
public static class UpdateByHand
{
    public static string Script(string serverHttp) =>
        $@"# Brings this machine's support software up to date, so that it updates itself from now on.
# Auto-update's one update by hand (2026-10-16). Run by the Scripts tool, as SYSTEM.
$ErrorActionPreference = 'Stop'
$server = '{serverHttp.Trim().TrimEnd('/').Replace("'", "''")}'
$publisher = '{UpdateTrust.Publisher.Replace("'", "''")}'
$work = Join-Path $env:ProgramData 'BraviNia-Update'
New-Item -ItemType Directory -Force -Path $work | Out-Null
$file = Join-Path $work 'BraviNia.Client.exe'

function Ours($path) {{
    $s = Get-AuthenticodeSignature -LiteralPath $path
    if ($s.Status -ne 'Valid') {{ return ""$([IO.Path]::GetFileName($path)) is not validly signed ($($s.Status))"" }}
    $subject = $s.SignerCertificate.Subject
    if ($subject -notmatch ""(^|, )O=$([regex]::Escape($publisher))(,|$)"" -or $subject -notmatch '(^|, )C=ZA(,|$)') {{
        return ""$([IO.Path]::GetFileName($path)) is signed by $subject, not by us""
    }}
    return ''
}}

Write-Output ""Downloading the latest release from $server ...""
try {{ [Net.ServicePointManager]::SecurityProtocol = [Net.ServicePointManager]::SecurityProtocol -bor [Net.SecurityProtocolType]::Tls12 }} catch {{ }}
Invoke-WebRequest -Uri ""$server/update/client.exe"" -OutFile $file -UseBasicParsing
$why = Ours $file
if ($why) {{ Write-Output ""REFUSED: $why. Nothing was changed.""; exit 1 }}
$version = (Get-Item -LiteralPath $file).VersionInfo.FileVersion
Write-Output ""Release $version, signed by us.""

$svc = Get-ItemProperty -LiteralPath 'HKLM:\SYSTEM\CurrentControlSet\Services\BraviNiaAgent' -ErrorAction SilentlyContinue
if (-not $svc) {{ Write-Output 'This machine has no background service to update: reinstall the support client on it instead.'; exit 1 }}
$dir = Split-Path -Parent ($svc.ImagePath.Trim().Trim('""'))

$files = Join-Path $work ""files-$version""
if (Test-Path -LiteralPath $files) {{ Remove-Item -LiteralPath $files -Recurse -Force }}
& $file --unpack $files | Out-Null
if (-not (Test-Path -LiteralPath (Join-Path $files 'BraviNia.Agent.exe'))) {{ Write-Output 'The release could not be unpacked. Nothing was changed.'; exit 1 }}
Copy-Item -LiteralPath $file -Destination (Join-Path $files 'BraviNia.Client.exe') -Force
foreach ($f in @(Get-ChildItem -LiteralPath $files -Filter *.exe) + @(Get-ChildItem -LiteralPath $files -Filter *.ps1) + @(Get-ChildItem -LiteralPath (Join-Path $files 'healthcheck') -Filter *.ps1 -ErrorAction SilentlyContinue)) {{
    $why = Ours $f.FullName
    if ($why) {{ Write-Output ""REFUSED: $why. Nothing was changed.""; exit 1 }}
}}
Write-Output ""Every file checked. Installing into $dir - this session will drop for a moment while the service restarts.""
Start-Process -FilePath (Join-Path $files 'BraviNia.Agent.exe') -ArgumentList @('--apply-update', ""`""$dir`"""", ""`""$files`"""", $version) -WindowStyle Hidden
Write-Output 'Started. If the new service does not come back within five minutes, the old one is put back by itself.'";
}
