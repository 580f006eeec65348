/*
 * Routes command-line arguments to one of several outcomes. Read-only builds reject write-related
 * switches, CLI requests go to a separate runner, and an unlicensed component only gets a notice.
 * Otherwise the code runs a console validation and audit pipeline, writes a JSON mapping audit, or
 * opens the WinForms setup UI. Switches are found by prefix, and their values are split at the
 * first '='. Each group of related switches is checked together before any work starts. The chosen
 * mapping files and the optional AMI SMM fallback decide which name-value and buffer backends are
 * built, and the mapping audit and the setup form share those backends.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using RENDAREN.UI.WinForms;
using RENDAREN.Firmware.Windows;
using RENDAREN.Firmware.Core.Sources;
using RENDAREN.Firmware.Core.Hii.Setup;
using RendarenUi = RENDAREN.UI.WinForms;

namespace RENDAREN.Firmware
{
static class Program
{
    /// <summary>
    /// WinForms requires a single-threaded apartment, so the attribute must stay on Main. The gates
    /// run in a fixed order: read-only check, language, CLI dispatch, license, argument validation,
    /// then the chosen path.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // The filtered array replaces args, so every later switch check and the setup path lookup
        // see only what FilterArguments returns.
        args = RendarenUi.RendarenApplication.FilterArguments(args);
        // This check runs before CLI dispatch, so it rejects CLI runs as well.
        // "--ami-driver-source=" is matched by prefix because it carries a value. Exit code 2
        // marks the refusal.
        if (FirmwareProductPolicy.IsReadOnlyDistribution &&
            args.Any(x => x.Equals("--enable-writes", StringComparison.OrdinalIgnoreCase) || x.Equals("--preboot-testbed", StringComparison.OrdinalIgnoreCase) || x.Equals("--ami-smm", StringComparison.OrdinalIgnoreCase) || x.Equals("--accept-ami-download-license", StringComparison.OrdinalIgnoreCase) || x.StartsWith("--ami-driver-source=", StringComparison.OrdinalIgnoreCase)))
        {
            Console.Error.WriteLine("This read-only beta does not support firmware writes, AMI driver activation or preboot scheduling.");
            Environment.ExitCode = 2;
            return;
        }
        // Language is applied before both the CLI and UI branches, so both see the same
        // localisation.
        RENDAREN.Theming.ThemeResolver.ApplyLanguage();
        // A CLI request returns FirmwareCli.Run's result as the exit code. It skips the license
        // check and all argument parsing below.
        if (RENDAREN.Cli.CliApplication.IsRequested(args))
        {
            Environment.ExitCode = FirmwareCli.Run(args);
            return;
        }
        // The message box is shown inside an application scope after
        // ApplicationConfiguration.Initialize, and the using block disposes the scope. The exit
        // code is left unchanged.
        if (!RENDAREN.Licensing.LicenseRuntime.CheckCurrentComponent().Allowed)
        {
            using (RendarenUi.RendarenApplication.Start())
            {
                ApplicationConfiguration.Initialize();
                RendarenMessageBox.Show(RENDAREN.Licensing.LicenseRuntime.BlockedMessage("RENDAREN.Firmware"), "RENDAREN.Firmware", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            return;
        }
        // The setup path is the first argument without a leading "--", or null if there is none.
        // For {"--explorer","setup.bin"} it is "setup.bin".
        var setupPath=args.FirstOrDefault(x=>!x.StartsWith("--",StringComparison.Ordinal));
        // Split('=',2) keeps everything after the first '=', so "--offline-hii=a=b" yields "a=b".
        // "--offline-hii=" yields an empty string, which the next line rejects. A bare
        // "--offline-hii" does not match the prefix and stays null.
        var offlineHiiPath=args.FirstOrDefault(x=>x.StartsWith("--offline-hii=",StringComparison.OrdinalIgnoreCase))?.Split('=',2)[1];
        if(offlineHiiPath is not null && string.IsNullOrWhiteSpace(offlineHiiPath)) throw new ArgumentException("--offline-hii requires an offline hii-export.bin path.");
        bool explorer=args.Any(x=>string.Equals(x,"--explorer",StringComparison.OrdinalIgnoreCase));
        bool diagnostics=args.Any(x=>string.Equals(x,"--diagnostics",StringComparison.OrdinalIgnoreCase));
        bool writesRequested=args.Any(x=>string.Equals(x,"--enable-writes",StringComparison.OrdinalIgnoreCase));
        // Requesting writes without the "firmware.write" capability shows the blocked notice and
        // exits before any backend is created.
        if(writesRequested&&!RENDAREN.Licensing.LicenseRuntime.HasCapability("firmware.write"))
        {
            using(RendarenUi.RendarenApplication.Start())
            {
                ApplicationConfiguration.Initialize();
                RendarenMessageBox.Show(RENDAREN.Licensing.LicenseRuntime.BlockedMessage("Firmware Write"),"RENDAREN.Firmware",MessageBoxButtons.OK,MessageBoxIcon.Information);
            }
            return;
        }
        bool prebootRequested=args.Any(x=>string.Equals(x,"--preboot-testbed",StringComparison.OrdinalIgnoreCase));
        bool validateOnly=args.Any(x=>string.Equals(x,"--validate-only",StringComparison.OrdinalIgnoreCase));
        var referenceManifestPath=args.FirstOrDefault(x=>x.StartsWith("--reference-manifest=",StringComparison.OrdinalIgnoreCase))?.Split('=',2)[1];
        var referenceAuditOutput=args.FirstOrDefault(x=>x.StartsWith("--reference-audit-output=",StringComparison.OrdinalIgnoreCase))?.Split('=',2)[1];
        // The reference switches must come as a complete set: either both are absent, or both are
        // non-blank and --validate-only is present. A single reference switch alone throws.
        if((referenceManifestPath is not null||referenceAuditOutput is not null)&&(!validateOnly||string.IsNullOrWhiteSpace(referenceManifestPath)||string.IsNullOrWhiteSpace(referenceAuditOutput)))
            throw new ArgumentException("Reference acceptance requires --validate-only, --reference-manifest and --reference-audit-output.");
        var photoManifestPath=args.FirstOrDefault(x=>x.StartsWith("--photo-manifest=",StringComparison.OrdinalIgnoreCase))?.Split('=',2)[1];
        var photoAuditOutput=args.FirstOrDefault(x=>x.StartsWith("--photo-audit-output=",StringComparison.OrdinalIgnoreCase))?.Split('=',2)[1];
        if((photoManifestPath is not null||photoAuditOutput is not null)&&(!validateOnly||string.IsNullOrWhiteSpace(photoManifestPath)||string.IsNullOrWhiteSpace(photoAuditOutput)))
            throw new ArgumentException("Photo parity audit requires --validate-only, --photo-manifest=<file> and --photo-audit-output=<file>.");
        var valueAuditOutput=args.FirstOrDefault(x=>x.StartsWith("--value-audit-output=",StringComparison.OrdinalIgnoreCase))?.Split('=',2)[1];
        // The value audit depends on a non-blank photo manifest. By the rule above, that also
        // forces a photo audit output.
        if(valueAuditOutput is not null&&(!validateOnly||string.IsNullOrWhiteSpace(valueAuditOutput)||string.IsNullOrWhiteSpace(photoManifestPath)))
            throw new ArgumentException("Read-only runtime value audit requires --validate-only, --photo-manifest=<file> and --value-audit-output=<file>.");
        var candidateVisibilityOutput=args.FirstOrDefault(x=>x.StartsWith("--candidate-visibility-output=",StringComparison.OrdinalIgnoreCase))?.Split('=',2)[1];
        // Candidate visibility needs the value audit output, so it also inherits the photo
        // manifest requirement. This keeps the nested calls below from ever being skipped.
        if(candidateVisibilityOutput is not null&&(!validateOnly||string.IsNullOrWhiteSpace(candidateVisibilityOutput)||string.IsNullOrWhiteSpace(valueAuditOutput)))
            throw new ArgumentException("Candidate visibility audit requires --validate-only and --value-audit-output=<file>.");
        var independentSignalsPath=args.FirstOrDefault(x=>x.StartsWith("--independent-signals=",StringComparison.OrdinalIgnoreCase))?.Split('=',2)[1];
        var corroborationOutput=args.FirstOrDefault(x=>x.StartsWith("--corroboration-output=",StringComparison.OrdinalIgnoreCase))?.Split('=',2)[1];
        // Corroboration likewise needs the value audit, because it evaluates the value report
        // built in that branch.
        if((independentSignalsPath is not null||corroborationOutput is not null)&&(!validateOnly||string.IsNullOrWhiteSpace(independentSignalsPath)||string.IsNullOrWhiteSpace(corroborationOutput)||string.IsNullOrWhiteSpace(valueAuditOutput)))
            throw new ArgumentException("Independent corroboration requires --validate-only, --value-audit-output, --independent-signals=<file> and --corroboration-output=<file>.");
        bool acceptAmiDownloadLicense=args.Any(x=>string.Equals(x,"--accept-ami-download-license",StringComparison.OrdinalIgnoreCase));
        // The value is trimmed, so a whitespace-only path becomes empty. The raw argument is
        // looked up again below because a null here only means the switch is absent.
        var amiDriverSourcePath=args.FirstOrDefault(x=>x.StartsWith("--ami-driver-source=",StringComparison.OrdinalIgnoreCase))?.Split('=',2)[1].Trim();
        if(args.FirstOrDefault(x=>x.StartsWith("--ami-driver-source=",StringComparison.OrdinalIgnoreCase)) is not null&&string.IsNullOrWhiteSpace(amiDriverSourcePath))
            throw new ArgumentException("--ami-driver-source requires an AMI utility ZIP or extracted directory.");
        // Any of the three AMI switches forces the in-process SMM fallback, whatever the BIOS
        // vendor.
        bool amiInProcessSmm=acceptAmiDownloadLicense||amiDriverSourcePath is not null||
            args.Any(x=>string.Equals(x,"--ami-smm",StringComparison.OrdinalIgnoreCase));
        // Validation loads the snapshot with only the offline export path and no backends. It
        // prints counts and the requested audits, then returns before any mapping, AMI or UI
        // setup.
        if(validateOnly)
        {
            var validationSnapshot=SetupSnapshotLoader.Load(setupPath,false,offlineExportPath:offlineHiiPath);
            var validationModel=SetupPresentationModelBuilder.Build(validationSnapshot,true);
            if(referenceManifestPath is not null)
                SetupReferenceAudit.Save(validationSnapshot,validationModel,referenceManifestPath!,referenceAuditOutput!);
            int entries=validationModel.Forms.Sum(x=>x.Entries.Count);
            int questions=validationModel.Forms.Sum(x=>x.Entries.Count(e=>e.Setting.Kind==RENDAREN.Firmware.Core.Machine.SettingKind.Question));
            int references=validationModel.Forms.Sum(x=>x.Entries.Count(e=>e.Setting.Kind==RENDAREN.Firmware.Core.Machine.SettingKind.FormReference));
            // Resolved references are the FormReference entries with a non-null Target. For
            // example, 10 references with 8 targets print references=10 resolvedReferences=8.
            int resolved=validationModel.Forms.Sum(x=>x.Entries.Count(e=>e.Setting.Kind==RENDAREN.Firmware.Core.Machine.SettingKind.FormReference&&e.Target is not null));
            // Page entries are summed over the Pages dictionary, separately from the form entries
            // counted above.
            int pageEntries=validationModel.Pages.Values.Sum(x=>x.Entries.Count);
            Console.WriteLine($"SETUP-VIEWER-VALID packageLists={validationSnapshot.PackageListCount} formSets={validationSnapshot.FormSets.Count} forms={validationModel.Forms.Count} entries={entries} questions={questions} references={references} resolvedReferences={resolved} pages={validationModel.Pages.Count} pageEntries={pageEntries}");
            foreach(var page in validationModel.Pages)Console.WriteLine($"  PAGE {page.Key}: entries={page.Value.Entries.Count}");
            if(photoManifestPath is not null)
            {
                // The manifest loaded here is reused by the value audit, the corroboration and the
                // candidate visibility audit.
                var manifest=SetupPhotoAudit.Load(photoManifestPath);
                var report=SetupPhotoAudit.Evaluate(validationModel,manifest);
                SetupPhotoAudit.Save(report,photoAuditOutput!);
                Console.WriteLine($"SETUP-PHOTO-AUDIT expected={report.Expected} found={report.Found} missing={report.Missing} ambiguous={report.Ambiguous} mismatch={report.Mismatch} unresolvedRefs={report.UnresolvedReferences} unknownVisibility={report.UnknownVisibilityEntries}");
                if(valueAuditOutput is not null)
                {
                    // The value report feeds both corroboration and candidate visibility, so it
                    // must be built before either of them.
                    var valueReport=SetupValueEvidenceAudit.Evaluate(validationModel,manifest);
                    SetupValueEvidenceAudit.Save(valueReport,valueAuditOutput);
                    if(independentSignalsPath is not null)
                    {
                        var independentSnapshot=SetupIndependentCorroboration.Load(independentSignalsPath);
                        var corroboration=SetupIndependentCorroboration.Evaluate(manifest,valueReport,independentSnapshot);
                        SetupIndependentCorroboration.Save(corroboration,corroborationOutput!);
                        Console.WriteLine($"SETUP-INDEPENDENT-CORROBORATION identity={corroboration.MachineIdentityMatches} agrees={corroboration.CandidateAgreements} disagrees={corroboration.CandidateDisagreements} unverifiedOrUnavailable={corroboration.Unavailable}");
                    }
                    Console.WriteLine($"SETUP-VALUE-EVIDENCE expected={valueReport.Expected} live={valueReport.LiveValues} snapshot={valueReport.SnapshotValues} offlineVariableUnverified={valueReport.OfflineVariableObservations} unavailable={valueReport.Unavailable} photoMatches={valueReport.HistoricalMatches} photoDifferences={valueReport.HistoricalDifferences} photoContextUncertain={valueReport.ContextUncertain}");
                    if(candidateVisibilityOutput is not null)
                    {
                        // This runs after the value evidence line is printed, and it takes the
                        // value report as input.
                        var visibilityReport=SetupCandidateVisibilityAudit.Evaluate(validationModel,manifest,valueReport);
                        SetupCandidateVisibilityAudit.Save(visibilityReport,candidateVisibilityOutput);
                        Console.WriteLine($"SETUP-CANDIDATE-VISIBILITY previouslyUnknown={visibilityReport.InitiallyUnknown} candidateResolved={visibilityReport.CandidateResolved} stillUnknown={visibilityReport.StillUnknown} candidateValues={visibilityReport.CandidateQuestionValues}");
                    }
                }
            }
            return;
        }
        // The mapping switches follow the same pattern: the value is trimmed, and a present switch
        // with a blank value throws.
        var mappingProfilePath=args.FirstOrDefault(x=>x.StartsWith("--mapping-profile=",StringComparison.OrdinalIgnoreCase))?.Split('=',2)[1].Trim();
        if(args.FirstOrDefault(x=>x.StartsWith("--mapping-profile=",StringComparison.OrdinalIgnoreCase))is not null&&string.IsNullOrWhiteSpace(mappingProfilePath))throw new ArgumentException("--mapping-profile requires a JSON file path.");
        var nameValueMappingPath=args.FirstOrDefault(x=>x.StartsWith("--name-value-map=",StringComparison.OrdinalIgnoreCase))?.Split('=',2)[1].Trim();
        if(args.FirstOrDefault(x=>x.StartsWith("--name-value-map=",StringComparison.OrdinalIgnoreCase))is not null&&string.IsNullOrWhiteSpace(nameValueMappingPath))throw new ArgumentException("--name-value-map requires a JSON file path.");
        var bufferMappingPath=args.FirstOrDefault(x=>x.StartsWith("--buffer-map=",StringComparison.OrdinalIgnoreCase))?.Split('=',2)[1].Trim();
        if(args.FirstOrDefault(x=>x.StartsWith("--buffer-map=",StringComparison.OrdinalIgnoreCase))is not null&&string.IsNullOrWhiteSpace(bufferMappingPath))throw new ArgumentException("--buffer-map requires a JSON file path.");
        // A profile supplies both mapping kinds itself, so it is exclusive with the separate map
        // files.
        if(mappingProfilePath is not null&&(nameValueMappingPath is not null||bufferMappingPath is not null))throw new ArgumentException("--mapping-profile cannot be combined with --name-value-map or --buffer-map.");
        var mappingAuditOutput=args.FirstOrDefault(x=>x.StartsWith("--mapping-audit-output=",StringComparison.OrdinalIgnoreCase))?.Split('=',2)[1].Trim();
        if(args.FirstOrDefault(x=>x.StartsWith("--mapping-audit-output=",StringComparison.OrdinalIgnoreCase))is not null&&string.IsNullOrWhiteSpace(mappingAuditOutput))throw new ArgumentException("--mapping-audit-output requires a JSON file path.");
        bool mappingAuditStrict=args.Any(x=>string.Equals(x,"--mapping-audit-strict",StringComparison.OrdinalIgnoreCase));
        // Strict mode only changes the exit code of the audit, so it is meaningless without an
        // output file.
        if(mappingAuditStrict&&mappingAuditOutput is null)throw new ArgumentException("--mapping-audit-strict requires --mapping-audit-output=<file>.");
        // Vendor auto-detection only applies outside a mapping audit. With --mapping-audit-output
        // and no AMI switch, the fallback stays off even on AMI firmware.
        bool useAmiFallback=amiInProcessSmm||(mappingAuditOutput is null&&IsAmiFirmware());
        var mappingProfile=mappingProfilePath is null?null:FirmwareMappingProfileFile.Load(mappingProfilePath);
        FirmwareMappingProfileMatch? profileMatch=null;
        if(mappingProfile is not null)
        {
            // The firmware snapshot is read synchronously, and only when a profile exists, so the
            // profile can be matched against this machine.
            var firmwareSnapshot=new WindowsFirmwareDataSource().ReadSystemSnapshotAsync().GetAwaiter().GetResult();
            profileMatch=FirmwareMappingProfileFile.Match(mappingProfile,firmwareSnapshot);
        }
        // Profile mappings take precedence. Otherwise the map file is loaded, or an empty array is
        // used, so Count is always defined below.
        var explicitNameValueMappings=mappingProfile?.NameValueMappings??(nameValueMappingPath is null?Array.Empty<HiiNameValueProviderMapping>():HiiNameValueMappingFile.Load(nameValueMappingPath));
        var explicitBufferMappings=mappingProfile?.BufferMappings??(bufferMappingPath is null?Array.Empty<HiiBufferProviderMapping>():HiiBufferMappingFile.Load(bufferMappingPath));
        bool hasExplicitMappings=explicitNameValueMappings.Count>0||explicitBufferMappings.Count>0;
        // Writes with explicit mappings need a profile that matches this machine. With no explicit
        // mappings this block does not restrict writes.
        if(writesRequested && hasExplicitMappings)
        {
            if(mappingProfile is null)
                throw new InvalidOperationException("Explicit mapping writes require --mapping-profile=<file>; unbound mapping files are read/audit only.");
            if(profileMatch is null||!profileMatch.Matches)
                throw new InvalidOperationException("Mapping profile does not match this machine/BIOS; firmware writes are blocked. "+profileMatch?.Detail);
        }
        var windowsNameValueBackend=WindowsHiiNameValueBackendFactory.CreateDefault();
        // The Windows backend is used directly when there are no name-value mappings, and is
        // wrapped otherwise. The buffer mapping backend also wraps the same Windows name-value
        // backend.
        IHiiNameValueBackend? nameValueBackend=explicitNameValueMappings.Count==0?windowsNameValueBackend:new MappedHiiNameValueBackend(windowsNameValueBackend,explicitNameValueMappings);
        var mappedBackend=explicitBufferMappings.Count==0?null:new MappedHiiBufferBackend(windowsNameValueBackend,explicitBufferMappings);
        AmiSmmHiiBufferBackend? amiBackend=null;
        IHiiBufferBackend? bufferBackend=mappedBackend;
        // The AMI fallback is built only when no buffer mappings were given. Explicit buffer
        // mappings always take the place of the fallback.
        if(mappedBackend is null&&useAmiFallback)
        {
            // The lambda captures this flag. Once a prompt is declined, later calls to the factory
            // throw without prompting again.
            bool license_declined=false;
            var nativeAccess=new WindowsUefiVariableAccess();
            // The system environment privilege is enabled before the runtime backend and probe are
            // built on top of the native access.
            WindowsUefiRuntime.EnableSystemEnvironmentPrivilege();
            var variableProbe=new UefiVariableProbe(nativeAccess);
            var runtimeBackend=new RuntimeHiiBufferBackend(nativeAccess,variableProbe);
            // The delegate passed in picks its driver package in this order. An explicit source
            // comes first, imported as a directory if one exists and as a ZIP otherwise. The
            // cached package comes next. Only then is an official download tried, which needs
            // license acceptance.
            amiBackend=new AmiSmmHiiBufferBackend(()=>{
                if(amiDriverSourcePath is not null)
                    return Directory.Exists(amiDriverSourcePath)
                        ?AmiOfficialDriverPackage.ImportFromDirectory(amiDriverSourcePath)
                        :AmiOfficialDriverPackage.ImportFromZip(amiDriverSourcePath);
                var cachedPackage=AmiOfficialDriverPackage.TryGetCached();
                if(cachedPackage!=null)return cachedPackage;
                bool accepted=acceptAmiDownloadLicense;
                if(!accepted)
                {
                    // During a mapping audit there is no interactive prompt. Without a cached
                    // package or an explicit acceptance, the factory throws.
                    if(mappingAuditOutput is not null)
                        throw new InvalidOperationException("AMI SMM audit fallback needs an already cached/imported AMI driver or explicit --accept-ami-download-license.");
                    if(license_declined||!AmiDownloadLicenseConsent.Prompt())
                    {
                        license_declined=true;
                        throw new InvalidOperationException("AMI download license was not accepted; AMI SMM fallback remains disabled.");
                    }
                    accepted=true;
                }
                return AmiOfficialDriverPackage.AcquireOfficialAsync(accepted).GetAwaiter().GetResult();
            },writesRequested);
            // The runtime backend and the AMI backend are combined here, and the result becomes
            // the buffer backend passed on to the audit or the form.
            bufferBackend=new FallbackHiiBufferBackend(runtimeBackend,amiBackend);
        }
        if(mappingAuditOutput is not null)
        {
            // Unlike validation, the audit loads the snapshot through the configured name-value
            // and buffer backends, so mapped or fallback reads take part.
            var snapshot=SetupSnapshotLoader.Load(setupPath,false,null,null,nameValueBackend,null,null,null,bufferBackend);
            var model=SetupPresentationModelBuilder.Build(snapshot,true);
            var audit=MappingAuditReport.Build(model.Machine,explicitNameValueMappings,explicitBufferMappings);
            // The output path is made absolute so its directory can be created first. A bare file
            // name resolves against the current directory.
            var output=Path.GetFullPath(mappingAuditOutput);
            var directory=Path.GetDirectoryName(output);
            if(!string.IsNullOrWhiteSpace(directory))Directory.CreateDirectory(directory);
            // IsComplete needs a complete audit and, when a profile was given, a matching profile.
            // A null match counts as true. Enums are written as names through
            // JsonStringEnumConverter.
            File.WriteAllText(output,System.Text.Json.JsonSerializer.Serialize(new{snapshot.ExportPath,ProfilePath=mappingProfilePath,ProfileMatch=profileMatch,NameValueMappingsPath=nameValueMappingPath,BufferMappingsPath=bufferMappingPath,GeneratedAt=DateTimeOffset.UtcNow,IsComplete=audit.IsComplete&&(profileMatch?.Matches??true),audit.Coverage,audit.Entries,audit.UnusedMappings},new System.Text.Json.JsonSerializerOptions{WriteIndented=true,Converters={new System.Text.Json.Serialization.JsonStringEnumConverter()}}));
            // Exit code 5 signals an incomplete audit or a mismatched profile, and is set only in
            // strict mode. The JSON is written either way.
            if(mappingAuditStrict&&(!audit.IsComplete||(profileMatch is not null&&!profileMatch.Matches)))Environment.ExitCode=5;
            return;
        }
        // The application scope is disposed in the outer finally, after the AMI backend is
        // disposed in the inner one.
        var app=RendarenUi.RendarenApplication.Start();
        try
        {
            ApplicationConfiguration.Initialize();
            // If the module permission is refused, the method returns, and the outer finally still
            // disposes the scope.
            if(!RendarenUi.RendarenPermissions.DemandModule(null,"rendaren.firmware","RENDAREN.Firmware"))return;
            // Explorer mode opens MainForm with only the setup path. None of the backends built
            // above are passed to it.
            if(explorer){RendarenUi.RendarenApplication.Run(new MainForm(setupPath));return;}
            try{
                // The setup form receives both backends and the offline HII path through its View.
                // The AMI backend is disposed only after Run returns.
                RendarenUi.RendarenApplication.Run(new RetroSetupForm(setupPath,writesRequested,prebootRequested,diagnostics){NameValueBackend=nameValueBackend,BufferBackend=bufferBackend,View={OfflineHiiPath=offlineHiiPath}});
            }
            finally{amiBackend?.Dispose();}
        }
        finally{app?.Dispose();}
    }
    /// <summary>
    /// Returns true when the trimmed BIOS vendor contains "American Megatrends" or equals "AMI",
    /// ignoring case. For example, " AMI " matches, but "AMIBIOS" does not. Non-Windows systems
    /// always return false.
    /// </summary>
    static bool IsAmiFirmware()
    {
        if(!OperatingSystem.IsWindows())return false;
        try
        {
            var vendor=new WindowsFirmwareDataSource().ReadSystemSnapshotAsync().GetAwaiter().GetResult().BiosVendor?.Trim()??string.Empty;
            return vendor.Contains("American Megatrends",StringComparison.OrdinalIgnoreCase)||string.Equals(vendor,"AMI",StringComparison.OrdinalIgnoreCase);
        }
        catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }
}
}
