# Shared by every check: the findings list, the finding and action helpers and the action dispatcher.
# The runner prepends $RendarenMode ('Check' or 'Action') and $RendarenRecipeId, then $RendarenText and the check.
$ErrorActionPreference = 'Stop'
$findings = New-Object System.Collections.Generic.List[object]
$RendarenOnWindows = $PSVersionTable.PSEdition -eq 'Desktop' -or $IsWindows

# A text of the check's .psd1, formatted with the given arguments.
function T([string]$Key) {
    $text = $RendarenText[$Key]
    if ($null -eq $text) { $text = $Key }
    if ($args.Count -gt 0) { $text = $text -f $args }
    $text
}

function Add-Finding {
    param([string]$Check, [string]$State, [string]$Evidence, [string]$NextStep = '', [System.Collections.IDictionary]$Facts,
        $OccurredAt, [string]$Source, $EventId, [string]$LogName, [object[]]$Actions, [string[]]$Related,
        [System.Collections.IDictionary]$Target, [string]$TechnicalDetails, [string]$Code)
    $recipe = if ($RendarenCurrentCheckId) { $RendarenCurrentCheckId } else { $RendarenRecipeId }
    $finding = [ordered]@{ Check = $Check; State = $State; Evidence = $Evidence; NextStep = $NextStep; RecipeId = $recipe }
    if ($Facts) {
        $values = [ordered]@{}
        foreach ($key in $Facts.Keys) { $values[[string]$key] = [string]$Facts[$key] }
        $finding.Facts = $values
    }
    if ($OccurredAt) { $finding.OccurredAt = ([datetime]$OccurredAt).ToUniversalTime().ToString('o') }
    if ($Source) { $finding.Source = $Source }
    if ($null -ne $EventId) { $finding.EventId = [int]$EventId }
    if ($LogName) { $finding.LogName = $LogName }
    if ($Actions) { $finding.Actions = @($Actions) }
    if ($Related) { $finding.Related = @($Related) }
    if ($Target) { $finding.Target = $Target }
    if ($TechnicalDetails) { $finding.TechnicalDetails = $TechnicalDetails }
    if ($Code) { $finding.Code = $Code }
    $findings.Add([pscustomobject]$finding)
}

# An action button of a finding; it calls the Repair-* function of the same check with these arguments.
function New-Action {
    param([string]$Id, [string]$Label, [string]$Function, [System.Collections.IDictionary]$Arguments, [string[]]$Inputs,
        [switch]$RequiresAdmin, [string]$Confirm)
    $values = [ordered]@{}
    if ($Arguments) { foreach ($key in $Arguments.Keys) { $values[[string]$key] = [string]$Arguments[$key] } }
    $action = [ordered]@{ Id = $Id; Label = $Label; Function = $Function; Arguments = $values; RequiresAdmin = [bool]$RequiresAdmin }
    if ($Inputs) { $action.Inputs = @($Inputs) }
    if ($Confirm) { $action.Confirm = $Confirm }
    [pscustomobject]$action
}

# Runs a part of a check that needs Windows; elsewhere, or when it fails, the part is reported as not checked.
function Invoke-WindowsPart([string]$Check, [scriptblock]$Body) {
    if (-not $RendarenOnWindows) {
        Add-Finding -Check $Check -State NotChecked -Evidence (T NotAvailable) -NextStep (T NotAvailableNext) -Code 'not-available'
        return
    }
    try { & $Body }
    catch { Add-Finding -Check $Check -State NotChecked -Evidence $_.Exception.Message -NextStep (T PartFailedNext) -Code 'part-failed' }
}

# Action mode: $RendarenInput holds {Function, Arguments, Credentials{Name: {UserName, Password}}}.
function Invoke-RendarenAction {
    $request = $RendarenInput | ConvertFrom-Json
    if ($request.Function -notmatch '^Repair-[A-Za-z0-9]+$' -or -not (Get-Command $request.Function -CommandType Function -ErrorAction SilentlyContinue)) {
        throw (T UnknownAction $request.Function)
    }
    $parameters = @{}
    if ($request.Arguments) { foreach ($p in $request.Arguments.PSObject.Properties) { $parameters[$p.Name] = [string]$p.Value } }
    if ($request.Credentials) {
        foreach ($p in $request.Credentials.PSObject.Properties) {
            $secret = ConvertTo-SecureString $p.Value.Password -AsPlainText -Force
            $parameters[$p.Name] = New-Object System.Management.Automation.PSCredential($p.Value.UserName, $secret)
        }
    }
    & $request.Function @parameters
}
