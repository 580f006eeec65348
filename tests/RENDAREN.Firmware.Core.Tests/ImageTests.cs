/*
 * Runs the image analysis on containers built by ImageInput and checks its report. The report
 * covers volumes, files and sections, HII package lists found in plain and LZMA files, a PE
 * overlay, PFAT blocks and a compressed PFS section, plus the files the analysis writes under the
 * evidence folder. Other tests read those extracted files back to build an HII export, to
 * correlate setup data, a menu table and IFR, and to compare against an external extractor's
 * report. The last test checks the decompressor on a hand-built stream. Each test instance owns a
 * temporary folder, created in the constructor and deleted in Dispose.
 */
using System.Diagnostics;
using System.Text.Json;
using RENDAREN.Firmware.Core.Hii;
using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Sources;
using Xunit;
using static RENDAREN.Firmware.Core.Tests.HiiInput;
using static RENDAREN.Firmware.Core.Tests.ImageInput;

namespace RENDAREN.Firmware.Core.Tests;

public sealed class ImageTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    /// <summary>
    /// xUnit creates the class once per test, so each test gets a fresh folder.
    /// </summary>
    public ImageTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Writes the image under the given name and analyses it into the "evidence" subfolder, whose
    /// "segments" folder holds the extracted files.
    /// </summary>
    private FirmwareImageEvidenceReport Analyze(byte[] image, string name = "image.bin")
    {
        var path = Path.Combine(_dir, name);
        System.IO.File.WriteAllBytes(path, image);
        return FirmwareImageEvidence.Analyze(path, Path.Combine(_dir, "evidence"));
    }

    private string Segments => Path.Combine(_dir, "evidence", "segments");

    [Fact]
    public void Image_evidence_walks_the_volume_and_extracts_hii_from_plain_and_lzma_files()
    {
        var report = Analyze(Image());

        var volume = Assert.Single(report.FirmwareVolumes);
        Assert.Equal([PlainFile, LzmaFile], volume.Files.Select(x => x.Name));
        Assert.Equal(["Raw"], volume.Files[0].Sections.Select(x => x.TypeName));
        // The compressed file lists its GUID-defined section, followed by the two sections
        // expanded from it.
        Assert.Equal(["GuidDefined", "UserInterface", "Raw"], volume.Files[1].Sections.Select(x => x.TypeName));
        Assert.Equal(("LZMA", "Expanded"), (volume.Files[1].Sections[0].Encapsulation, volume.Files[1].Sections[0].ExpansionStatus));
        Assert.Equal(2, report.HiiPackageLists.Count);
        Assert.All(report.HiiPackageLists, x =>
        {
            Assert.Equal((ListGuid, 1, 1), (x.Guid, x.FormPackageCount, x.StringPackageCount));
            Assert.Equal(PackageStream(), System.IO.File.ReadAllBytes(Path.Combine(Segments, x.PackageStreamRelativePath)));
            Assert.Equal((true, 1, 2, 6), (x.Ifr!.Parsed, x.Ifr.FormSetCount, x.Ifr.FormCount, x.Ifr.QuestionCount));
        });
        Assert.Empty(report.HiiPackageStreams);
        // Both copies of the 0x19 section are written out, one from each file.
        Assert.Equal(2, Directory.GetFiles(Segments, "*-19-Raw.bin", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public void Undecodable_and_unknown_encapsulations_are_reported_not_thrown()
    {
        var unknown = new Guid("12345678-0000-0000-0000-000000000000");
        // The first section has the LZMA layout (5 property bytes, an 8-byte size and 3 data
        // bytes) but doesn't decode; the second names a GUID the analysis doesn't know.
        var report = Analyze(Volume(File(PlainFile, 0x07, Sections(
            Section(0x02, [.. Bytes(new Guid("EE4E5898-3914-4259-9D6E-DC7BD79403CF"), 24, 1), 0x5D, 0, 0, 1, 0, 0xFF, 0, 0, 0, 0, 0, 0, 0, 1, 2, 3]),
            Section(0x02, [.. Bytes(unknown, 24, 1), 1, 2, 3, 4])))));

        var sections = Assert.Single(Assert.Single(report.FirmwareVolumes).Files).Sections;
        Assert.Equal([("LZMA", "Failed"), ("Unknown", "Unsupported")], sections.Select(x => (x.Encapsulation, x.ExpansionStatus)));
        Assert.Equal(unknown, sections[1].DefinitionGuid);
    }

    [Fact]
    public void Pe_overlay_is_reported_and_the_volume_in_it_walked()
    {
        var report = Analyze(Pe(Image()));

        // Pe places the overlay after its 0x200-byte section at 0x200, so the overlay starts at
        // 0x400 and spans the whole volume image; there is no certificate.
        Assert.Equal((0x400L, (long)Image().Length, (long?)null), (report.PeOverlay!.Offset, report.PeOverlay.Length, report.PeOverlay.CertificateOffset));
        Assert.Equal(0x400, Assert.Single(report.FirmwareVolumes).Offset);
        Assert.Equal((ushort)0x8664, Assert.Single(report.PeImages).Machine);
        Assert.Equal(2, report.HiiPackageLists.Count);
    }

    [Fact]
    public void Hii_export_from_an_image_holds_its_formset()
    {
        var report = Analyze(Image());
        // Both files give the same list; grouping by GUID and SHA-256 keeps one, so the export
        // holds a single list.
        var lists = report.HiiPackageLists.GroupBy(x => $"{x.Guid:D}:{x.Sha256}").Select(x => x.First())
            .Select(x => new UefiHiiPackageList(x.Guid, System.IO.File.ReadAllBytes(Path.Combine(Segments, x.PackageStreamRelativePath)))).ToArray();
        var export = Path.Combine(_dir, "hii-export.bin");
        UefiHiiExportWriter.WriteFile(export, lists);

        var list = Assert.Single(UefiHiiExportReader.Read(System.IO.File.ReadAllBytes(export)).PackageLists);
        var formSet = Assert.Single(IfrFormPackage.FromPackageStream(list.PackageStream, "export")).FormSet;
        Assert.Equal((ListGuid, FormSetGuid, "Main Set"), (list.Guid, formSet.Guid, formSet.Title));
    }

    [Fact]
    public void Pfat_blocks_and_a_zlib_dell_pfs_in_an_overlay_are_unpacked()
    {
        var fv = Image();
        byte[] Block(IEnumerable<byte> data) => [.. new byte[20], .. Bytes(0u, 0, 0, 4u, (uint)data.Count(), 0u, 0u, 0u), 1, 2, 3, 4, .. data];
        var text = "AMI_BIOS_GUARD\n1 BIOS 2 /Main\n"u8.ToArray();
        // 17 counts the length field, the zero word, the 8-byte tag and the zero byte before the
        // text; the volume is split into two blocks at 0x800.
        var pfat = Analyze([.. Bytes((uint)(17 + text.Length), 0u, "_AMIPFAT"u8.ToArray(), (byte)0, text), .. Block(fv.Take(0x800)), .. Block(fv.Skip(0x800))], "pfat.bin");
        var image = Assert.Single(pfat.AmiPfatImages);
        // The parameter, name and block count come from the text line, and the two blocks rejoin
        // to the full volume length.
        Assert.Equal(("BIOS", "Main", 2, (long)fv.Length, 1, 2), (image.Parameter, image.Name, image.BlockCount, image.Length, image.FirmwareVolumes.Count,
            image.HiiPackageLists.Count));
        Assert.Equal((1, 2), (pfat.FirmwareVolumes.Count, pfat.HiiPackageLists.Count));

        var entry = Bytes(Guid.NewGuid(), 1u, new byte[4], 1, 2, 3, 4, 0UL, (uint)fv.Length, 0u, 0u, 0u, new byte[16], fv);
        var pfs = Bytes("PFS.HDR."u8.ToArray(), 1u, (uint)entry.Length, entry, (uint)entry.Length, 0u, "PFS.FTR."u8.ToArray());
        var zlib = new MemoryStream();
        // A two-byte zlib header goes before raw deflate data; leaveOpen keeps the memory stream
        // usable once the deflate stream closes.
        zlib.Write([0x78, 0x9C], 0, 2);
        using (var deflate = new System.IO.Compression.DeflateStream(zlib, System.IO.Compression.CompressionMode.Compress, true)) deflate.Write(pfs, 0, pfs.Length);
        // A stray zlib header over bad deflate data comes first: it is skipped.
        var report = Analyze(Pe([0, 0x78, 0xDA, 0xFF, 0xFF, 0, 0, .. zlib.ToArray()]), "dell.exe");

        var section = Assert.Single(report.PeOverlay!.DellPfsSections);
        var pfsEntry = Assert.Single(section.Entries);
        Assert.Equal((true, "1.2.3.4", 1, 2), (section.Compressed, pfsEntry.Version, pfsEntry.FirmwareVolumes.Count, pfsEntry.HiiPackageLists.Count));
        Assert.Equal(2, report.HiiPackageLists.Count);
        Assert.Single(FirmwareImageEvidence.CollectNestedHiiPackageStreams(report.DellPfsSections));
    }

    private static readonly Guid MissingFormSet = new("77777777-0000-0000-0000-000000000007");

    /// <summary>
    /// The layout is the subtype GUID, the "$SPF" tag and a 4-byte count, then for each formset its
    /// GUID and two UINT16 zeros.
    /// </summary>
    private static byte[] SetupData(params Guid[] formSets) =>
        [.. AmiSetupDataParser.SubtypeGuid.ToByteArray(), .. "$SPF"u8.ToArray(), .. BitConverter.GetBytes(formSets.Length),
            .. formSets.SelectMany(x => Bytes(x, 0, 0))];

    // A PE whose data holds a 24-byte-stride menu table: the main formset's form 2, then a formset no IFR has; plus one stray GUID.
    private static byte[] MenuPe() => Pe([.. new byte[16], .. Bytes(FormSetGuid, 2, 0, 0u), .. Bytes(MissingFormSet, 1, 0, 0u), .. new byte[40], .. FormSetGuid.ToByteArray(), 9, 0]);

    [Fact]
    public void Ami_menu_report_correlates_setup_data_menu_table_and_ifr()
    {
        var image = Volume(File(PlainFile, 0x02, Section(0x19, PackageStream())),
            File(LzmaFile, 0x02, Section(0x18, SetupData(FormSetGuid, MissingFormSet))),
            File(new Guid("A0000000-0000-0000-0000-000000000003"), 0x07, Section(0x10, MenuPe())));
        var evidence = Analyze(image);
        // The 0x19 section holds a bare package stream without a list header, so it counts as a
        // stream, not a list.
        Assert.Equal((0, 1), (evidence.HiiPackageLists.Count, evidence.HiiPackageStreams.Count));

        var setup = Directory.GetFiles(Segments, "*-18-FreeformSubtypeGuid.bin", SearchOption.AllDirectories).Select(System.IO.File.ReadAllBytes).Single();
        Assert.True(AmiSetupDataParser.LooksLikeSetupData(setup));
        var data = AmiSetupDataParser.TryParse(setup, out _)!;
        var packages = Directory.GetFiles(Segments, "*.packages.bin", SearchOption.AllDirectories)
            .SelectMany(x => IfrFormPackage.FromPackageStream(System.IO.File.ReadAllBytes(x), x)).ToArray();
        // Searches the extracted PE for the setup data's formset GUIDs; the two 24-byte records
        // and the stray GUID make three hits.
        var menu = AmiTseMenuTable.Find(Directory.GetFiles(Segments, "*-10-PE32.bin", SearchOption.AllDirectories).Select(System.IO.File.ReadAllBytes).Single(),
            [.. data.Handles.Select(x => x.FormSetGuid)]);
        Assert.Equal(3, menu.Count);
        Assert.True(AmiTseMenuTable.HasMenuRun(menu, data));

        var report = AmiMenuCorrelator.Correlate(data, menu, packages);
        // Form 2 of the main formset resolves to "Advanced Form". MissingFormSet has no IFR, so
        // its entry stays unresolved with no title.
        Assert.Equal([("Menu", (ushort)2, "Advanced Form"), ("Unresolved", (ushort)1, "")], report.TopLevelMenu.Select(x => (x.Association, x.FormId, x.Title)));
        Assert.Equal((2, 1, 1), (report.Counts["menuEntries"], report.Counts["resolved"], report.Counts["unresolved"]));

        // ami-menu.json as the ami-menu command writes it is what the setup viewer reads its tabs from.
        System.IO.File.WriteAllText(Path.Combine(_dir, AmiMenuFile.FileName),
            JsonSerializer.Serialize(new { report }, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }));
        Assert.Equal([new AmiMenuTabReference(FormSetGuid, 2, "Advanced Form"), new AmiMenuTabReference(MissingFormSet, 1, "")], AmiMenuFile.TryRead(_dir));
    }

    [Fact]
    public void Ami_menu_rules_reject_bad_setup_data_and_stray_guids()
    {
        Assert.Null(AmiSetupDataParser.TryParse(SetupData(FormSetGuid, FormSetGuid), out var repeated));
        Assert.Contains("repeats", repeated);
        // Keeps the 16-byte GUID and 4-byte tag but declares 9 handles with nothing after them.
        Assert.Null(AmiSetupDataParser.TryParse([.. SetupData(FormSetGuid).Take(20), 9, 0, 0, 0], out var count));
        Assert.Contains("count", count);
        Assert.False(AmiSetupDataParser.LooksLikeSetupData(PackageStream()));

        var data = AmiSetupDataParser.TryParse(SetupData(FormSetGuid, MissingFormSet), out _)!;
        // The GUIDs lie over 100 bytes apart, off the 24-byte stride, so they form no run.
        var stray = AmiTseMenuTable.Find([.. new byte[8], .. FormSetGuid.ToByteArray(), 1, 0, .. new byte[100], .. MissingFormSet.ToByteArray(), 1, 0], [FormSetGuid, MissingFormSet]);
        Assert.False(AmiTseMenuTable.HasMenuRun(stray, data));

        // Without a menu table the setup data's handles give the tabs, each at its formset's first form.
        var report = AmiMenuCorrelator.Correlate(data, stray, [.. IfrFormPackage.FromPackageStream(PackageStream(), "p")]);
        // The main formset's first form is 1, "Main". MissingFormSet has no form, hence form 0 and
        // an empty title.
        Assert.Equal([("SetupData", (ushort)1, "Main"), ("Unresolved", (ushort)0, "")], report.TopLevelMenu.Select(x => (x.Association, x.FormId, x.Title)));
    }

    [Fact]
    public void Parser_differential_agrees_with_uefiextract_on_the_same_image()
    {
        var image = Path.Combine(_dir, "image.bin");
        System.IO.File.WriteAllBytes(image, Image());
        // The external extractor writes its report next to the image as image.bin.report.txt.
        var info = new ProcessStartInfo("UEFIExtract", $"\"{image}\" report") { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = _dir };
        using (var process = Process.Start(info)!)
        {
            // Output is drained before waiting so a full pipe can't stall the child process.
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
        }
        var external = UefiExtractReport.Parse(System.IO.File.ReadAllText(image + ".report.txt"), out var valid);
        var ours = ParserDifferential.FromRendaren(FirmwareImageEvidence.Analyze(image, Path.Combine(_dir, "evidence")));

        var comparison = ParserDifferential.Compare(ours, external, "sha", "UEFIExtract", valid);
        Assert.Equal(ParserDifferential.Kinds, comparison.ComparedKinds);
        Assert.Equal((7, 7, 0, 0), (comparison.Counts["matched"], comparison.Counts["external"], comparison.Counts["rendarenOnly"], comparison.Counts["externalOnly"]));

        var missing = ParserDifferential.Compare(ours.Where(x => x.Kind != "Section").ToArray(), external, "sha", "UEFIExtract", valid);
        // Without our section items, 3 still match and 4 are external-only, so 4 of the 7 items
        // are sections.
        Assert.Equal((3, 4), (missing.Counts["matched"], missing.Counts["externalOnly"]));
    }

    // One block by hand: literal codes A=0, B=10, match(3)=11 and a constant position 0, so "AB" + 3 copies of the last byte.
    [Theory]
    [InlineData(false, "0000 0000")]
    [InlineData(true, "00000 00000")]
    public void Efi_and_tiano_decompression_decodes_huffman_blocks(bool tiano, string positions)
    {
        // The two modes differ only in the width of the position-table fields: four bits versus
        // five.
        var bits = ("0000000000000011 00101 000 000 001 00 010 010 100000001 0 000101101 10 11 0 010101001 11 " + positions + " 0 10 11").Replace(" ", "");
        var stream = new byte[(bits.Length + 7) / 8];
        // Packs bits most significant first: bit i goes to byte i / 8 under mask 0x80 >> i % 8.
        for (var i = 0; i < bits.Length; i++) stream[i / 8] |= (byte)(bits[i] == '1' ? 0x80 >> i % 8 : 0);
        // The prefix gives the compressed size and an original size of 5: two literals plus a
        // 3-byte copy of the last byte make "ABBBB".
        Assert.Equal("ABBBB"u8.ToArray(), EfiDecompressor.Decompress([.. Bytes((uint)stream.Length, 5u), .. stream], tiano));
    }
}
