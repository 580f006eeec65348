# rendaren.id: domain
# rendaren.category: Users
# rendaren.keywords: AD trust secure channel
# rendaren.order: 70
# rendaren.health: true

function Repair-SecureChannel([System.Management.Automation.PSCredential]$Credential) {
    if (-not (Test-ComputerSecureChannel -Repair -Credential $Credential)) { throw (T RepairFailed) }
}

if ($RendarenMode -eq 'Check') {
    Invoke-WindowsPart (T Name) {
        $computer = Get-CimInstance Win32_ComputerSystem
        if (-not $computer.PartOfDomain) {
            Add-Finding -Check (T Name) -State NotApplicable -Evidence (T NotJoined $computer.Name $computer.Workgroup) -Code 'not-joined'
            return
        }
        $secure = Test-ComputerSecureChannel
        Add-Finding -Check (T SecureChannel) -State $(if ($secure) { 'Ok' } else { 'Critical' }) `
            -Evidence (T $(if ($secure) { 'SecureChannelOk' } else { 'SecureChannelBroken' }) $computer.Name $computer.Domain) `
            -NextStep $(if ($secure) { '' } else { T SecureChannelNext }) -Facts ([ordered]@{ Computer = $computer.Name; Domain = $computer.Domain }) `
            -Actions $(if (-not $secure) { @(New-Action repair (T Repair) Repair-SecureChannel -Inputs Credential -RequiresAdmin -Confirm (T RepairConfirm)) }) `
            -Code 'secure-channel'
    }
}
