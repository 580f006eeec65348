# rendaren.id: update
# rendaren.category: System
# rendaren.keywords: Windows Update patches reboot hotfix
# rendaren.order: 80
# rendaren.health: true
# rendaren.related: windows-update

if ($RendarenMode -eq 'Check') {
    Invoke-WindowsPart (T Name) {
        $last = Get-HotFix | Where-Object InstalledOn | Sort-Object InstalledOn -Descending | Select-Object -First 1
        $age = if ($last) { [int]((Get-Date) - $last.InstalledOn).TotalDays } else { -1 }
        Add-Finding -Check (T LastUpdate) -State $(if ($age -ge 0 -and $age -le 60) { 'Ok' } else { 'Warning' }) `
            -Evidence $(if ($last) { T LastUpdateEvidence $last.HotFixID $last.InstalledOn.ToShortDateString() $age } else { T NoUpdate }) `
            -NextStep $(if ($age -ge 0 -and $age -le 60) { '' } else { T LastUpdateNext }) -OccurredAt $last.InstalledOn -Code 'last-update'
        $reboot = Test-Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired'
        Add-Finding -Check (T Reboot) -State $(if ($reboot) { 'Warning' } else { 'Ok' }) -Evidence (T $(if ($reboot) { 'RebootPending' } else { 'NoReboot' })) `
            -NextStep $(if ($reboot) { T RebootNext } else { '' }) -Code 'reboot-pending'
        $service = Get-Service wuauserv
        if ($service.StartType -eq 'Disabled') {
            Add-Finding -Check (T Service) -State Warning -Evidence (T ServiceDisabled) -NextStep (T ServiceNext) -Code 'update-service-disabled'
        }
    }
}
