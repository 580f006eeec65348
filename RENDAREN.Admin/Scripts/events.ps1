# rendaren.id: events
# rendaren.category: Administration
# rendaren.keywords: crash error event log
# rendaren.order: 10
# rendaren.health: true
# rendaren.related: events

function Repair-RetryEventServiceStart([string]$Name) { Start-Service -Name $Name }
function Repair-StartEventKnownService([string]$Name, [string]$Provider) { Start-Service -Name $Name }
function Repair-StartEventSpooler { Start-Service -Name Spooler }
function Repair-EnableEventMinidumps {
    $key = 'HKLM:\SYSTEM\CurrentControlSet\Control\CrashControl'
    Set-ItemProperty $key CrashDumpEnabled 3 -Type DWord
    Set-ItemProperty $key MinidumpDir '%SystemRoot%\Minidump' -Type ExpandString
    Set-ItemProperty $key LogEvent 1 -Type DWord
}

if ($RendarenMode -eq 'Check') {
    Invoke-WindowsPart (T Name) {
        $since = (Get-Date).AddDays(-7)
        $events = @(Get-WinEvent -ErrorAction SilentlyContinue -FilterHashtable @{
            LogName = 'System', 'Application', 'Microsoft-Windows-PrintService/Admin'; Level = 1, 2; StartTime = $since } -MaxEvents 200)
        $known = @{ 'Microsoft-Windows-Search' = 'WSearch'; 'Microsoft-Windows-WLAN-AutoConfig' = 'WlanSvc'; 'Microsoft-Windows-TerminalServices-RemoteConnectionManager' = 'TermService' }
        foreach ($event in $events) {
            $actions = @()
            $provider = $event.ProviderName
            if ($provider -eq 'Service Control Manager' -and $event.Id -in 7000, 7001, 7009, 7011, 7023, 7024, 7031, 7034) {
                $service = Get-Service -DisplayName ([string]$event.Properties[0].Value) -ErrorAction SilentlyContinue | Select-Object -First 1
                if ($service -and $service.Status -eq 'Stopped' -and $service.StartType -eq 'Automatic') {
                    $actions += New-Action retry (T RetryService $service.DisplayName) Repair-RetryEventServiceStart @{ Name = $service.Name } -RequiresAdmin
                }
            }
            elseif ($known.ContainsKey($provider)) {
                $service = Get-Service -Name $known[$provider] -ErrorAction SilentlyContinue
                if ($service -and $service.Status -eq 'Stopped') {
                    $actions += New-Action start (T StartService $service.DisplayName) Repair-StartEventKnownService @{ Name = $service.Name; Provider = $provider } -RequiresAdmin
                }
            }
            elseif ($provider -eq 'Microsoft-Windows-PrintService' -and $event.Id -in 372, 6161 -and (Get-Service Spooler).Status -eq 'Stopped') {
                $actions += New-Action spooler (T StartSpooler) Repair-StartEventSpooler -RequiresAdmin
            }
            elseif (($event.Id -eq 1001 -or $provider -in 'Microsoft-Windows-WER-SystemErrorReporting', 'BugCheck') -and
                (Get-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Control\CrashControl').CrashDumpEnabled -eq 0) {
                $actions += New-Action minidumps (T EnableMinidumps) Repair-EnableEventMinidumps -RequiresAdmin -Confirm (T EnableMinidumpsConfirm)
            }
            Add-Finding -Check $provider -State $(if ($event.Level -eq 1) { 'Critical' } else { 'Error' }) -Evidence $event.Message `
                -NextStep $(if ($actions) { T ActionNext } else { T EventNext }) -OccurredAt $event.TimeCreated -Source $provider `
                -EventId $event.Id -LogName $event.LogName -Actions $actions -Code "event-$($event.Id)"
        }
        if ($events.Count -eq 0) { Add-Finding -Check (T Name) -State Ok -Evidence (T NoEvents) -Code 'no-events' }
    }
}
