@{
NotAvailable = 'Not available: this part of the check needs Windows.'
NotAvailableNext = 'Run the check on the Windows computer itself.'
PartFailedNext = 'Run the check again as administrator; if it fails again, check the message above.'
UnknownAction = 'The check has no action {0}.'
}
