@{
Name = 'Event log errors'
Description = 'Lists critical and error events of the System, Application and print logs of the last 7 days and offers a repair where one is known.'
NoEvents = 'No critical or error events in the last 7 days.'
EventNext = 'Read the event text; look the event ID up if the message is not clear.'
ActionNext = 'A repair is offered for this event; run it, then check again.'
RetryService = 'Start {0} again'
StartService = 'Start {0}'
StartSpooler = 'Start the print spooler'
EnableMinidumps = 'Enable minidumps'
EnableMinidumpsConfirm = 'Windows will write a small memory dump after the next crash.'
}
