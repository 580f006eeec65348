@{
Name = 'Domain membership'
Description = 'Checks that a domain member still trusts its domain (secure channel to a domain controller).'
NotJoined = '{0} is in the workgroup {1}, not in a domain.'
SecureChannel = 'Secure channel'
SecureChannelOk = 'The secure channel of {0} to the domain {1} works.'
SecureChannelBroken = 'The secure channel of {0} to the domain {1} is broken: domain sign-ins can fail.'
SecureChannelNext = 'Repair the secure channel with a domain account that may reset the computer account.'
Repair = 'Repair secure channel'
RepairConfirm = 'The computer account password is reset with the account you enter.'
RepairFailed = 'The secure channel could not be repaired.'
}
