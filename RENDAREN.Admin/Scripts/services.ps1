# rendaren.id: services
# rendaren.category: Administration
# rendaren.keywords: service startup stopped
# rendaren.order: 20
# rendaren.health: true
# rendaren.related: services

function Repair-RetryServiceStart([string]$Name) { Start-Service -Name $Name }

if ($RendarenMode -eq 'Check') {
    Invoke-WindowsPart (T Name) {
        $failures = @{}
        Get-WinEvent -ErrorAction SilentlyContinue -FilterHashtable @{ LogName = 'System'; ProviderName = 'Service Control Manager'
            Id = 7000, 7001, 7009, 7011, 7023, 7024, 7031, 7034; StartTime = (Get-Date).AddDays(-7) } |
            ForEach-Object { $failures[[string]$_.Properties[0].Value] = 1 + [int]$failures[[string]$_.Properties[0].Value] }
        $stopped = @(Get-CimInstance Win32_Service -Filter "StartMode='Auto' AND State<>'Running'" |
            Where-Object { $_.ExitCode -ne 0 -or $failures.ContainsKey($_.DisplayName) })
        foreach ($service in $stopped) {
            $count = [int]$failures[$service.DisplayName]
            Add-Finding -Check $service.DisplayName -State Warning -Evidence (T Stopped $service.DisplayName $service.Name $service.ExitCode $count) `
                -NextStep (T StoppedNext) -Facts ([ordered]@{ ServiceName = $service.Name; StartMode = $service.StartMode; State = $service.State
                    ExitCode = $service.ExitCode; ScmFailures = $count }) `
                -Actions @(New-Action retry (T Retry) Repair-RetryServiceStart @{ Name = $service.Name } -RequiresAdmin) `
                -Target @{ Tool = 'services'; Kind = 'service'; Id = $service.Name; Name = $service.DisplayName } -Code 'service-stopped'
        }
        if ($stopped.Count -eq 0) { Add-Finding -Check (T Name) -State Ok -Evidence (T AllRunning) -Code 'services-running' }
    }
}
