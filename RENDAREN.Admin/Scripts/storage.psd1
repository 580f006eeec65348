@{
Name = 'Storage'
Description = 'Checks the free space of every local volume and the health state that Windows reports for each physical disk.'
Space = 'Free space on {0}'
SpaceEvidence = '{0}: {1} GB of {2} GB free ({3} %).'
SpaceNext = 'Free space on the volume: empty the recycle bin, remove old files or move data to another volume.'
Health = 'Disk health'
HealthEvidence = '{0}: health {1}, state {2}.'
HealthNext = 'Back up the data on this disk now and replace the disk.'
}
