/*
 * Turns a support request into a document of named text fields and a manifest. CaptureAsync
 * records the target, any finding and its evidence and, when allowed, a live object snapshot,
 * passing every value through Add, where SupportPrivacy tags it as credential, identity or
 * technical. Select runs later on the same draft and keeps only the keys the caller names, never
 * credentials. Fields and Sources are shared mutable lists that both steps read.
 */
using RENDAREN.Contracts;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace RENDAREN.App;

internal sealed record SupportManifest(string Format,int SchemaVersion,string RendarenVersion,DateTimeOffset CreatedAt,string ObjectType,string ObjectFingerprint,bool ImportedContext,IReadOnlyList<SupportSource> Sources,int OmittedFields,string EvidenceSha256,string HtmlSha256){
    public string ComputerContext{get;init;}="unknown";
    public string? Computer{get;init;}
}
internal sealed record SupportDocument(SupportManifest Manifest,IReadOnlyDictionary<string,string> Fields);
internal sealed class SupportDraft(SupportRequest request){
    internal SupportRequest Request{get;}=request;
    internal List<SupportField> Fields{get;}=[];
    internal List<SupportSource> Sources{get;}=[];
    /// <summary>
    /// Identity-flagged values are target ids, names, sources, computers and subjects. A live
    /// inspection runs only when no snapshot was supplied, the request is not imported and the
    /// target machine is this one; its outcome is recorded as a reason string, not thrown.
    /// </summary>
    internal static async Task<SupportDraft> CaptureAsync(SupportRequest request,IReadOnlyList<IRendarenObjectProvider> providers,CancellationToken token=default){
        SupportDraft d=new(request);
        d.Add("context.objectId",request.Target.Id,true);
        d.Add("context.objectName",request.Target.Name,true);
        d.Add("context.source",request.Target.Source,true);
        DiagnosticFinding? f=request.Finding;
        if(f is not null){
            d.Sources.Add(new SupportSource("finding","RENDAREN.DiagnosticFinding/1",VersionOf(typeof(DiagnosticFinding)),f.LastChecked,"captured",null));
            d.Add("finding.kind",f.Kind,false);d.Add("finding.module",f.SourceModule,false);d.Add("finding.provider",f.SourceProvider,false);
            d.Add("finding.title",f.Title,false);d.Add("finding.explanation",f.Explanation,false);d.Add("finding.computer",f.Computer,true);
            // The last argument marks enum text as safe, which Add keeps only if the value is
            // classified technical.
            d.Add("finding.severity",f.Severity.ToString(),false,true);d.Add("finding.state",f.State.ToString(),false,true);
            d.Add("finding.confidence",f.Confidence.ToString(),false,true);d.Add("finding.repairEligibility",f.RepairEligibility.ToString(),false,true);
            d.Add("finding.suspectedCause",f.SuspectedCause,false);d.Add("finding.confirmedCause",f.ConfirmedCause,false);
            // The counter advances only for non-null items, so indices have no gaps: evidence [a,
            // null, b] yields evidence.0 and evidence.1.
            int n=0; foreach(DiagnosticEvidence e in f.Evidence??[]) if(e is not null){string p=$"finding.evidence.{n++}";d.Add($"{p}.source",e.Source,false);d.Add($"{p}.subject",e.Subject,true);d.Add($"{p}.observation",e.Observation,false);d.Add($"{p}.observedAt",e.ObservedAt.ToString("O"),false,true);}
        }
        RendarenObjectSnapshot? snapshot=request.Snapshot;DateTimeOffset? capturedAt=null;string? reason=null;
        IRendarenObjectProvider? provider=providers.FirstOrDefault(p=>p.TypeId.Equals(request.Target.Type,StringComparison.OrdinalIgnoreCase));
        // Chosen before inspection, so a snapshot obtained from the provider carries the provider
        // assembly's version.
        string version=snapshot is not null?VersionOf(typeof(RendarenObjectSnapshot)):provider is null?"unknown":VersionOf(provider.GetType());
        if(snapshot is null && !request.Imported){
            // The finding's computer takes precedence over the target source; any other machine
            // name skips inspection.
            if(!string.Equals(request.Finding?.Computer??request.Target.Source,Environment.MachineName,StringComparison.OrdinalIgnoreCase))reason="local-target-not-confirmed";
            else if(provider is null)reason="provider-not-available";
            else try{snapshot=await Task.Run(()=>provider.Inspect(request.Target),token).WaitAsync(TimeSpan.FromSeconds(20),token).ConfigureAwait(false);capturedAt=DateTimeOffset.UtcNow;if(snapshot is null)reason="object-not-available";}
            catch(OperationCanceledException){throw;}catch(Exception ex) when(ex is not OutOfMemoryException){reason=ex is TimeoutException?"provider-timeout":"provider-failed";}
        } else if(snapshot is null)reason="offline-context-no-live-collection";
        // Applies to supplied snapshots too: a type or id differing by ordinal comparison drops
        // the snapshot entirely.
        if(snapshot is not null && (snapshot.Reference.Type!=request.Target.Type || snapshot.Reference.Id!=request.Target.Id)){snapshot=null;reason="provider-target-mismatch";}
        // A supplied snapshot has no capture time, so its reason becomes
        // "capture-time-not-provided".
        d.Sources.Add(new SupportSource("object","RENDAREN.ObjectSnapshot/1",version,capturedAt,snapshot is null?"missing":"captured",snapshot is not null && capturedAt is null?"capture-time-not-provided":reason));
        // The index keeps repeated group and name pairs distinct, for example
        // object.properties.0.disk.size and object.properties.1.disk.size.
        if(snapshot is not null){int i=0;foreach(RendarenObjectProperty p in snapshot.Properties){string key=$"object.properties.{i++}.{p.Group}.{p.Name}";d.Add(key,p.Value,false);}
            i=0;foreach(RendarenObjectRelation r in snapshot.Relations){string p=$"object.relations.{i++}";d.Add($"{p}.kind",r.Kind,false);d.Add($"{p}.type",r.Target.Type,false);d.Add($"{p}.id",r.Target.Id,true);d.Add($"{p}.name",r.Target.Name,true);d.Add($"{p}.source",r.Target.Source,true);}
        }
        token.ThrowIfCancellationRequested();return d;
    }
    /// <summary>
    /// Null or empty values are skipped. Limits are checked before adding, so one oversized value
    /// aborts the whole capture. Credential fields are kept with a placeholder value so they still
    /// count toward the omitted total.
    /// </summary>
    private void Add(string key,string value,bool identity=false,bool safe=false){if(string.IsNullOrEmpty(value))return;if(Fields.Count>=SupportPackage.MaximumFields || value.Length>SupportPackage.MaximumFieldLength)throw new InvalidDataException(Strings.Support_TooLarge);var kind=SupportPrivacy.Classify(key,value,identity);Fields.Add(new SupportField(key,kind==SupportFieldKind.Credential?Strings.Support_CredentialOmitted:value,kind,safe&&kind==SupportFieldKind.Technical));}
    internal SupportDocument Select(IEnumerable<string> includedKeys){
        HashSet<string> selection=includedKeys.ToHashSet(StringComparer.Ordinal);
        // Credential fields are excluded even when their key is requested.
        Dictionary<string,string> selected=Fields.Where(f=>selection.Contains(f.Key) && f.Kind!=SupportFieldKind.Credential).ToDictionary(f=>f.Key,f=>f.Value,StringComparer.Ordinal);
        string? computer=Request.Finding?.Computer;
        // The snapshot's source is used only when it names this machine.
        if(computer is null && Request.Snapshot?.Reference.Source.Equals(Environment.MachineName,StringComparison.OrdinalIgnoreCase)==true)computer=Request.Snapshot.Reference.Source;
        // Example: the finding computer is another machine name and the request is not imported,
        // which gives "remote".
        string context=Request.Imported?"imported":string.IsNullOrEmpty(computer)?"unknown":computer.Equals(Environment.MachineName,StringComparison.OrdinalIgnoreCase)?"local":"remote";
        // A machine name reaches the manifest only if the caller selected finding.computer, or
        // kept a context.source equal to it.
        string? confirmed=selected.GetValueOrDefault("finding.computer") is {} c?c:computer is not null && selected.GetValueOrDefault("context.source")==computer?computer:null;
        // The fingerprint hashes type, id and computer (or source) joined by NUL characters.
        // OmittedFields counts every unselected field, credentials included.
        SupportManifest manifest=new("RENDAREN.Support",1,VersionOf(typeof(SupportDraft)),DateTimeOffset.UtcNow,SafeKind(Request.Target.Type),SupportPackage.Hash(Encoding.UTF8.GetBytes(Request.Target.Type+"\0"+Request.Target.Id+"\0"+(Request.Finding?.Computer??Request.Target.Source))),Request.Imported,Sources.ToArray(),Fields.Count-selected.Count,"",""){ComputerContext=context,Computer=confirmed};
        return new SupportDocument(manifest,selected);
    }
    /// <summary>
    /// Case-sensitive, so "Service" or a 65-character name becomes "object".
    /// </summary>
    private static string SafeKind(string kind){ return Regex.IsMatch(kind,"^[a-z][a-z0-9.-]{0,63}$",RegexOptions.CultureInvariant)?kind:"object"; }
    private static string VersionOf(Type type){return type.Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion??type.Assembly.GetName().Version?.ToString()??"unknown";}
}
internal static class SupportPrivacy{
    private static readonly Regex Credential=new("password|passwd|passwort|pwd|secret|token|credential|authorization|private.?key|api.?key|connection.?string|zugangsdaten|schl[üu]ssel",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant,TimeSpan.FromSeconds(1));
    private static readonly Regex Material=new(@"-----BEGIN .*PRIVATE KEY-----|\bBearer\s+\S+|\beyJ[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+|(?:password|passwd|pwd|secret|token|api[_-]?key)\s*[:=]\s*\S+|://[^\s/:]+:[^\s/@]+@",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant,TimeSpan.FromSeconds(1));
    /// <summary>
    /// Besides key words, values holding a dotted IPv4-like number, a drive path or a UNC prefix
    /// count as identity.
    /// </summary>
    private static readonly Regex Identity=new(@"computer|hostname|username|benutzer|identity|address|adresse|account|user.?name|serial|command.?line|path|pfad|\b(?:\d{1,3}\.){3}\d{1,3}\b|[a-z]:\\|\\\\",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant,TimeSpan.FromSeconds(1));
    /// <summary>
    /// Credential outranks identity: a key or value matching the credential patterns wins even when
    /// identity is flagged. Each pattern has a one-second match timeout, past which the regex
    /// throws.
    /// </summary>
    internal static SupportFieldKind Classify(string key,string value,bool identity=false)=>Credential.IsMatch(key)||Material.IsMatch(value)?SupportFieldKind.Credential:identity||Identity.IsMatch(key)||Identity.IsMatch(value)?SupportFieldKind.Identity:SupportFieldKind.Technical;
}
