# rendaren.id: network
# rendaren.category: Network
# rendaren.keywords: IP DNS gateway route
# rendaren.order: 40
# rendaren.health: true
# rendaren.related: network

if ($RendarenMode -eq 'Check') {
    $adapters = @([System.Net.NetworkInformation.NetworkInterface]::GetAllNetworkInterfaces() | Where-Object {
        $_.OperationalStatus -eq 'Up' -and $_.NetworkInterfaceType -ne 'Loopback' })
    if ($adapters.Count -eq 0) {
        Add-Finding -Check (T Adapters) -State Warning -Evidence (T NoAdapter) -NextStep (T NoAdapterNext) -Code 'no-adapter'
    }
    foreach ($adapter in $adapters) {
        $ip = $adapter.GetIPProperties()
        $addresses = @($ip.UnicastAddresses | Where-Object { -not $_.Address.IsIPv6LinkLocal } | ForEach-Object { $_.Address.ToString() })
        $gateways = @($ip.GatewayAddresses | ForEach-Object { $_.Address.ToString() } | Where-Object { $_ -notin '0.0.0.0', '::' })
        $dns = @($ip.DnsAddresses | ForEach-Object { $_.ToString() })
        $missing = @()
        if ($addresses.Count -eq 0) { $missing += T NoAddress }
        if ($gateways.Count -eq 0) { $missing += T NoGateway }
        if ($dns.Count -eq 0) { $missing += T NoDns }
        Add-Finding -Check $adapter.Name -State $(if ($missing) { 'Warning' } else { 'Ok' }) `
            -Evidence ((T AdapterEvidence $adapter.Name ($addresses -join ', ') ($gateways -join ', ') ($dns -join ', ')) + ' ' + ($missing -join ' ')).Trim() `
            -NextStep $(if ($missing) { T AdapterNext } else { '' }) `
            -Facts ([ordered]@{ Adapter = $adapter.Name; Addresses = $addresses -join ', '; Gateways = $gateways -join ', '; DnsServers = $dns -join ', ' }) `
            -Code 'adapter-config'
    }
}
