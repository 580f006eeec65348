# rendaren.id: security
# rendaren.category: Security
# rendaren.keywords: firewall antivirus Defender
# rendaren.order: 50
# rendaren.health: true
# rendaren.related: firewall

if ($RendarenMode -eq 'Check') {
    Invoke-WindowsPart (T Firewall) {
        foreach ($profile in Get-NetFirewallProfile) {
            Add-Finding -Check (T Firewall) -State $(if ($profile.Enabled) { 'Ok' } else { 'Warning' }) `
                -Evidence (T FirewallEvidence $profile.Name $(if ($profile.Enabled) { T On } else { T Off })) `
                -NextStep $(if ($profile.Enabled) { '' } else { T FirewallNext }) -Facts ([ordered]@{ Profile = $profile.Name; Enabled = $profile.Enabled }) `
                -Code 'firewall-profile'
        }
    }
    Invoke-WindowsPart (T Antivirus) {
        $status = Get-MpComputerStatus
        $problems = @()
        if (-not $status.AntivirusEnabled) { $problems += T AntivirusOff }
        if (-not $status.RealTimeProtectionEnabled) { $problems += T RealTimeOff }
        if ($status.AntivirusSignatureAge -gt 7) { $problems += T SignaturesOld $status.AntivirusSignatureAge }
        Add-Finding -Check (T Antivirus) -State $(if ($problems) { 'Warning' } else { 'Ok' }) `
            -Evidence $(if ($problems) { $problems -join ' ' } else { T AntivirusOk $status.AntivirusSignatureAge }) `
            -NextStep $(if ($problems) { T AntivirusNext } else { '' }) `
            -Facts ([ordered]@{ AntivirusEnabled = $status.AntivirusEnabled; RealTimeProtectionEnabled = $status.RealTimeProtectionEnabled
                AntivirusSignatureAge = $status.AntivirusSignatureAge }) -Code 'defender'
    }
}
