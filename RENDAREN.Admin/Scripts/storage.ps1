# rendaren.id: storage
# rendaren.category: System
# rendaren.keywords: disk volume health space
# rendaren.order: 30
# rendaren.health: true
# rendaren.related: disk

if ($RendarenMode -eq 'Check') {
    foreach ($drive in [System.IO.DriveInfo]::GetDrives()) {
        if (-not $drive.IsReady -or $drive.DriveType -notin 'Fixed', 'Removable' -or $drive.TotalSize -eq 0) { continue }
        $percent = [math]::Round(100.0 * $drive.AvailableFreeSpace / $drive.TotalSize, 1)
        $state = if ($percent -lt 5) { 'Critical' } elseif ($percent -lt 10) { 'Warning' } else { 'Ok' }
        Add-Finding -Check (T Space $drive.Name) -State $state `
            -Evidence (T SpaceEvidence $drive.Name ([math]::Round($drive.AvailableFreeSpace / 1GB, 1)) ([math]::Round($drive.TotalSize / 1GB, 1)) $percent) `
            -NextStep $(if ($state -eq 'Ok') { '' } else { T SpaceNext }) `
            -Facts ([ordered]@{ Volume = $drive.Name; Format = $drive.DriveFormat; FreeBytes = $drive.AvailableFreeSpace; TotalBytes = $drive.TotalSize; FreePercent = $percent }) `
            -Code 'volume-space'
    }
    Invoke-WindowsPart (T Health) {
        foreach ($disk in Get-PhysicalDisk) {
            $healthy = $disk.HealthStatus -eq 'Healthy'
            Add-Finding -Check (T Health) -State $(if ($healthy) { 'Ok' } else { 'Critical' }) `
                -Evidence (T HealthEvidence $disk.FriendlyName $disk.HealthStatus ($disk.OperationalStatus -join ', ')) `
                -NextStep $(if ($healthy) { '' } else { T HealthNext }) `
                -Facts ([ordered]@{ Disk = $disk.FriendlyName; MediaType = $disk.MediaType; HealthStatus = $disk.HealthStatus }) -Code 'disk-health'
        }
    }
}
