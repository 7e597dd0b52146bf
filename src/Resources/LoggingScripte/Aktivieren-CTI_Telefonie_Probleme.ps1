# Schaltet das Diagnose-Logging für CTI-Telefonie ein ("Aktiv") oder aus ("Aus")
param([string]$Status)

# Zugangsdaten aus der Anmeldung von LogBuddy (die Platzhalter ersetzt LogBuddy vor dem Start)
$passwort = ConvertTo-SecureString '##XPPASS##' -AsPlainText -Force
$anmeldung = New-Object System.Management.Automation.PSCredential('##XPUSER##', $passwort)

$wert = if ($Status -eq 'Aktiv') { 1 } else { 0 }
Invoke-Command -ComputerName localhost -Credential $anmeldung -ArgumentList $wert -ScriptBlock {
    param($wert)
    Set-ItemProperty -Path 'HKLM:\SOFTWARE\CALBEREL' -Name 'DiagnoseCTI' -Value $wert -Type DWord
}
Write-Output "CTI-Telefonie Logging: $Status"
