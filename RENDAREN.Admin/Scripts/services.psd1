@{
Name = 'Stopped services'
Description = 'Finds automatic services that are not running and failed to start, with the service control errors of the last 7 days.'
Stopped = '{0} ({1}) starts automatically but is not running. Exit code {2}; {3} service control errors in the last 7 days.'
StoppedNext = 'Start the service again; if it stops again, read its events in the System log.'
Retry = 'Start again'
AllRunning = 'Every automatic service that failed is running again, or none failed.'
}
