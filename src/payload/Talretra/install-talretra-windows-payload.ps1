# Installs the Talretra payload (the folder this script stands in) into the install root, then
# checks every installed file against the payload before it reports success.
param([switch]$ReplaceExisting, [switch]$SkipRecoveryAgent)
$ErrorActionPreference = 'Stop'
$root = Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'Talretra'
if ((Test-Path -LiteralPath $root) -and -not $ReplaceExisting) {
    [Console]::Error.WriteLine("Talretra is already installed in $root. Choose Replace to repair it.")
    exit 1
}
try {
    # Only the payload's own files are replaced; licence, settings and data in the root stay.
    $files = @(Get-ChildItem -LiteralPath $PSScriptRoot -File -Recurse | ForEach-Object { $_.FullName.Substring($PSScriptRoot.Length + 1) })
    foreach ($file in $files) {
        $target = Join-Path $root $file
        New-Item -ItemType Directory -Force -Path (Split-Path -Parent $target) | Out-Null
        Copy-Item -LiteralPath (Join-Path $PSScriptRoot $file) -Destination $target -Force
        "Installed $file"
    }
    # The agent's scheduled task is not created on this host; the choice is recorded in the root.
    $agent = Join-Path $root 'recovery-agent.enabled'
    if ($SkipRecoveryAgent) {
        Remove-Item -LiteralPath $agent -Force -ErrorAction SilentlyContinue
        'Remote recovery agent disabled.'
    } else {
        Set-Content -LiteralPath $agent -Value 'enabled'
        'Remote recovery agent enabled.'
    }
    foreach ($file in $files) {
        $target = Join-Path $root $file
        if (-not (Test-Path -LiteralPath $target) -or (Get-FileHash -LiteralPath $target -Algorithm SHA256).Hash -ne (Get-FileHash -LiteralPath (Join-Path $PSScriptRoot $file) -Algorithm SHA256).Hash) {
            [Console]::Error.WriteLine("Health check failed: $file does not match the payload.")
            exit 1
        }
    }
    'Health check passed.'
} catch {
    [Console]::Error.WriteLine("Installation failed: $_")
    exit 1
}
exit 0
