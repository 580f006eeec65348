# rendaren.id: startup
# rendaren.category: Administration
# rendaren.keywords: autostart scheduled tasks
# rendaren.order: 60
# rendaren.health: true
# rendaren.related: startup-manager

function Repair-RemoveStartupEntry([string]$Hive, [string]$Key, [string]$ValueName, [string]$Command, [string]$Target) {
    $root = if ($Hive -eq 'LocalMachine') { 'HKLM:' } else { 'HKCU:' }
    if ((Test-Path -LiteralPath $Target) -or (Get-ItemProperty -LiteralPath "$root\$Key").$ValueName -ne $Command) { throw (T Changed) }
    Remove-ItemProperty -LiteralPath "$root\$Key" -Name $ValueName
}

# The program file of a command line: the quoted part, or the text up to the first .exe.
function Get-CommandTarget([string]$Command) {
    $expanded = [Environment]::ExpandEnvironmentVariables($Command).Trim()
    if ($expanded.StartsWith('"')) { return $expanded.Substring(1).Split('"')[0] }
    $end = $expanded.IndexOf('.exe', [StringComparison]::OrdinalIgnoreCase)
    if ($end -gt 0) { return $expanded.Substring(0, $end + 4) }
    $expanded.Split(' ')[0]
}

if ($RendarenMode -eq 'Check') {
    Invoke-WindowsPart (T RunKeys) {
        $key = 'Software\Microsoft\Windows\CurrentVersion\Run'
        $missing = 0
        foreach ($hive in 'LocalMachine', 'CurrentUser') {
            $root = [Microsoft.Win32.RegistryKey]::OpenBaseKey($hive, 'Registry64')
            $run = $root.OpenSubKey($key)
            if (-not $run) { continue }
            foreach ($name in $run.GetValueNames()) {
                $command = [string]$run.GetValue($name, $null, 'DoNotExpandEnvironmentNames')
                $target = Get-CommandTarget $command
                if (-not $target -or -not [System.IO.Path]::IsPathRooted($target) -or (Test-Path -LiteralPath $target)) { continue }
                $missing++
                Add-Finding -Check $name -State Warning -Evidence (T MissingTarget $name $target $hive) -NextStep (T MissingTargetNext) `
                    -Facts ([ordered]@{ Hive = $hive; Key = $key; ValueName = $name; Command = $command; Target = $target }) `
                    -Actions @(New-Action remove (T Remove) Repair-RemoveStartupEntry ([ordered]@{ Hive = $hive; Key = $key; ValueName = $name
                        Command = $command; Target = $target }) -RequiresAdmin:($hive -eq 'LocalMachine') -Confirm (T RemoveConfirm $name)) `
                    -Code 'startup-missing-target'
            }
            $run.Close()
        }
        if ($missing -eq 0) { Add-Finding -Check (T RunKeys) -State Ok -Evidence (T RunKeysOk) -Code 'startup-ok' }
    }
    Invoke-WindowsPart (T Tasks) {
        $failed = 0
        foreach ($task in Get-ScheduledTask | Where-Object { $_.State -ne 'Disabled' }) {
            $info = $task | Get-ScheduledTaskInfo -ErrorAction SilentlyContinue
            # 0 = success, 267009/267011 = running / never run.
            if (-not $info -or $info.LastTaskResult -in 0, 267009, 267011) { continue }
            $failed++
            Add-Finding -Check "$($task.TaskPath)$($task.TaskName)" -State Warning `
                -Evidence (T TaskFailed $task.TaskName $info.LastRunTime ('0x{0:X8}' -f $info.LastTaskResult)) -NextStep (T TaskNext) `
                -OccurredAt $info.LastRunTime -Facts ([ordered]@{ TaskPath = $task.TaskPath; TaskName = $task.TaskName; LastTaskResult = $info.LastTaskResult }) `
                -Code 'task-failed'
        }
        if ($failed -eq 0) { Add-Finding -Check (T Tasks) -State Ok -Evidence (T TasksOk) -Code 'tasks-ok' }
    }
}
