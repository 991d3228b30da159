# Removes Talretra: deletes the install root with its licence, settings, databases and logs.
param([switch]$RemoveDriver)
$root = Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'Talretra'
try {
    if (Test-Path -LiteralPath $root) { Remove-Item -LiteralPath $root -Recurse -Force -ErrorAction Stop }
    "Removed $root"
    # The payload places no audio driver on this host, so there is none to remove.
    if ($RemoveDriver) { 'No Talretra audio driver is installed.' }
} catch {
    [Console]::Error.WriteLine("Cannot delete ${root}: $_")
    exit 1
}
exit 0
