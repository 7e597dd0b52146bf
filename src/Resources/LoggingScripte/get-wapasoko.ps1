# Liest die Wählparameter des Servers aus der Registry und schreibt sie nach C:\temp,
# von wo LogBuddy sie in das Log-Archiv übernimmt
$passwort = ConvertTo-SecureString '##XPPASS##' -AsPlainText -Force
$anmeldung = New-Object System.Management.Automation.PSCredential('##XPUSER##', $passwort)

New-Item -ItemType Directory -Path 'C:\temp' -Force | Out-Null
Invoke-Command -ComputerName localhost -Credential $anmeldung -ScriptBlock {
    Get-ChildItem -Path 'HKLM:\SOFTWARE\CALBEREL' -Recurse |
        Where-Object { $_.PSChildName -eq 'DialParams' } |
        ForEach-Object { Get-ItemProperty -Path $_.PSPath | Out-String }
} | Out-File -FilePath 'C:\temp\CALBEREL_DialParams.txt' -Encoding UTF8
Write-Output "Wählparameter geschrieben: C:\temp\CALBEREL_DialParams.txt"
