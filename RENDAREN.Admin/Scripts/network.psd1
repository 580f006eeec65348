@{
Name = 'Network configuration'
Description = 'Checks every connected network adapter for an IP address, a default gateway and DNS servers.'
Adapters = 'Network adapters'
NoAdapter = 'No network adapter is connected.'
NoAdapterNext = 'Connect a cable or a wireless network and check the adapter in Device Manager.'
AdapterEvidence = '{0}: addresses {1}; gateway {2}; DNS {3}.'
NoAddress = 'The adapter has no IP address.'
NoGateway = 'The adapter has no default gateway.'
NoDns = 'The adapter has no DNS server.'
AdapterNext = 'Check the adapter settings or the DHCP server of the network.'
}
