# Reads a copy of JustKaraoke's collections database for JustKaraokeRepository.RunBridge, which
# puts the two paths in place of the markers below and runs this in 32-bit Windows PowerShell.
# The database is opened read-only through the 32-bit Jet or ACE OLE DB provider. The export is
# UTF-8, one row a line, fields separated by tabs:
#   S  title  artist  year  path
#   H  singer  title  artist  year  key  multiplex(1/0)  path
# JustKaraoke's table and column names are not part of this project: the names below are the
# ones this script expects, and the only place to change them.
$SongTable = 'Songs'
$SongColumns = 'Title', 'Artist', 'Year', 'FilePath'
$RequestTable = 'Requests'
$RequestColumns = 'Singer', 'Title', 'Artist', 'Year', 'KeyChange', 'Multiplex', 'FilePath'
try {
    $ErrorActionPreference = 'Stop'
    $databasePath = __DATABASE_PATH__
    $outputPath = __OUTPUT_PATH__
    $connection = $null
    foreach ($provider in 'Microsoft.Jet.OLEDB.4.0', 'Microsoft.ACE.OLEDB.12.0') {
        try {
            $connection = New-Object System.Data.OleDb.OleDbConnection "Provider=$provider;Data Source=$databasePath;Mode=Read"
            $connection.Open()
            break
        } catch { $connection = $null; $openError = $_.Exception }
    }
    if ($null -eq $connection) { throw $openError }
    $writer = New-Object System.IO.StreamWriter($outputPath, $false, (New-Object System.Text.UTF8Encoding($false)))
    # Writes one row per record; a tab or line break inside a value becomes a space so each row
    # stays one line, and a Yes/No value becomes 1 or 0.
    function Write-Rows($kind, $table, $columns) {
        $command = $connection.CreateCommand()
        $command.CommandText = 'SELECT ' + (($columns | ForEach-Object { "[$_]" }) -join ', ') + " FROM [$table]"
        $reader = $command.ExecuteReader()
        while ($reader.Read()) {
            $fields = @($kind)
            for ($i = 0; $i -lt $reader.FieldCount; $i++) {
                $value = $reader.GetValue($i)
                if ($value -is [bool]) { $value = [int]$value }
                $fields += ([string]$value) -replace "[`t`r`n]", ' '
            }
            $writer.WriteLine($fields -join "`t")
        }
        $reader.Close()
    }
    Write-Rows 'S' $SongTable $SongColumns
    Write-Rows 'H' $RequestTable $RequestColumns
    $writer.Close()
    $connection.Close()
} catch {
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}
