# Renders every page of a PDF to a 300 dpi PNG in OutputFolder with pdftoppm and prints each
# page's full path, one per line, in page order. On failure the reason goes to stderr, exit 1.
param([string]$InputPath, [string]$OutputFolder)

$errors = & pdftoppm -r 300 -png $InputPath (Join-Path $OutputFolder 'page') 2>&1
if ($LASTEXITCODE -ne 0) {
    $reason = ($errors | Out-String).Trim()
    if (-not $reason) { $reason = "pdftoppm failed with exit code $LASTEXITCODE." }
    [Console]::Error.WriteLine($reason)
    exit 1
}
# pdftoppm names pages page-1.png or page-01.png (padded to the page count); sort by the number.
Get-ChildItem -LiteralPath $OutputFolder -Filter 'page-*.png' |
    Sort-Object { [int]($_.BaseName -replace '^page-', '') } |
    ForEach-Object { $_.FullName }
