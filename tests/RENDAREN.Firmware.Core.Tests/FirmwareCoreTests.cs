/*
 * Exercises the HII pipeline on the package stream from HiiInput. Packages are split, strings and
 * IFR opcodes are parsed, and the opcodes are decoded into typed elements and folded into a setup
 * model of form sets, forms, entries and questions. Later tests feed the model to value sources (a
 * captured config string, an EFI variable snapshot or the in-memory Values class). They check
 * condition evaluation, reachability, bit-field reads and the export round trip.
 */
using System.Text;
using RENDAREN.Firmware.Core.Hii;
using RENDAREN.Firmware.Core.Hii.Ifr;
using RENDAREN.Firmware.Core.Hii.Ifr.Model;
using RENDAREN.Firmware.Core.Hii.Setup;
using RENDAREN.Firmware.Core.Hii.Strings;
using RENDAREN.Firmware.Core.Machine;
using Xunit;
using static RENDAREN.Firmware.Core.Tests.HiiInput;

namespace RENDAREN.Firmware.Core.Tests;

public class FirmwareCoreTests
{
    /// <summary>
    /// A listed id yields its value and true; a missing id yields 0 from the default tuple and
    /// false. If an id is listed twice, the first value wins.
    /// </summary>
    private sealed class Values(params (ushort Id, ulong Value)[] values) : IFirmwareSetupQuestionValueSource
    {
        public bool TryGetQuestionValue(ushort questionId, out ulong value)
        {
            value = values.FirstOrDefault(x => x.Id == questionId).Value;
            return values.Any(x => x.Id == questionId);
        }
    }

    /// <summary>
    /// Chains package split, string parse, IFR parse and decode, and the model build, and fails
    /// unless exactly one form set results.
    /// </summary>
    private static FirmwareSetupFormSet BuildFormSet()
    {
        var packages = HiiPackageListParser.ParsePackages(PackageStream());
        var strings = packages.Where(x => x.Header.Type == HiiPackageType.String).Select(x => HiiStringPackageParser.Parse(x.Data)).ToArray();
        var elements = packages.Where(x => x.Header.Type == HiiPackageType.Forms).SelectMany(x => IfrSemanticDecoder.Decode(IfrParser.Parse(x.Data)));
        return Assert.Single(FirmwareSetupModelBuilder.Build(elements, strings).FormSets);
    }

    [Fact]
    public void Parses_packages_and_strings()
    {
        var packages = HiiPackageListParser.ParsePackages(PackageStream());
        Assert.Equal([HiiPackageType.Strings, HiiPackageType.Forms, HiiPackageType.End], packages.Select(x => x.Header.Type));
        // A header length counts its own 4 bytes, so the next package starts exactly at offset
        // plus length.
        Assert.Equal(packages[0].Header.Length + packages[0].Offset, packages[1].Offset);

        var strings = HiiStringPackageParser.Parse(packages[0].Data);
        Assert.Equal("en-US", strings.Language);
        // Texts is numbered from 1, so "Boot Mode", the fifth entry, is id 5.
        Assert.Equal("Boot Mode", strings.Strings[5]);
        Assert.Equal("Boot Mode", strings.Strings[20]);              // duplicate after a skip of three ids
        Assert.False(strings.Strings.ContainsKey(17));
        Assert.Equal(17, strings.Strings.Count);

        // The 7-byte package declares length 7, but only 5 bytes remain.
        byte[] truncated = [.. Package(0x02, [1, 2, 3]).Take(5)];
        Assert.Throws<InvalidDataException>(() => HiiPackageListParser.ParsePackages(truncated));
        // String blocks start 48 bytes into the body, so 60 bytes keep only the 0x14 type and 11
        // bytes of the first UTF-16 string: no terminator and no END block.
        Assert.Throws<InvalidDataException>(() => HiiStringPackageParser.Parse([.. Strings().Take(60)]));
    }

    [Fact]
    public void Decodes_ifr_into_the_model()
    {
        var opcodes = IfrParser.Parse(Forms());
        var elements = IfrSemanticDecoder.Decode(opcodes);

        Assert.Equal(opcodes.Count, elements.Count);
        Assert.Equal(FormSetGuid, Assert.IsType<IfrFormSet>(elements[0]).Guid);
        Assert.Equal(0x5C, Assert.IsType<IfrUnknownElement>(elements[1]).RawOpcode);
        var efi = Assert.Single(elements.OfType<IfrVarStoreEfi>());
        Assert.Equal(("Extra", (ushort)8, 7u), (efi.Name, efi.Size, efi.Attributes));
        var numeric = Assert.Single(elements.OfType<IfrNumericQuestion>());
        // Depth counts open scopes: the numeric sits in the form set, the form and the
        // SUPPRESS_IF, so its depth is 3.
        Assert.Equal((1UL, 100UL, 1UL, 3), (numeric.Minimum, numeric.Maximum, numeric.Step, numeric.Depth));
        var option = elements.OfType<IfrOneOfOption>().ElementAt(1);
        Assert.Equal(((ushort)8, (ulong?)1, 3), (option.OptionStringId, option.Value.UnsignedValue, option.Depth));
        Assert.Equal((ushort)2, Assert.Single(elements.OfType<IfrReferenceQuestion>()).FormId);
        Assert.Equal(IfrElementType.OrderedList, elements.OfType<IfrQuestion>().Single(x => x.QuestionId == 0x14).QuestionType);
        Assert.Equal(0, elements[^1].Depth);

        Assert.Throws<InvalidDataException>(() => IfrParser.Parse([0x0E, 0x20, 0x00]));
        // The 6-byte opcode parses because its length is consistent, but its 4-byte body can't
        // hold a question header, so decoding fails.
        Assert.Throws<InvalidDataException>(() => IfrSemanticDecoder.Decode(IfrParser.Parse(Op(0x07, false, 1, 2))));
    }

    [Fact]
    public void Builds_the_setup_model_with_prompts_and_options()
    {
        var set = BuildFormSet();
        Assert.Equal(("Main Set", "Set help"), (set.Title, set.Help));
        Assert.Equal([FirmwareSetupVarStoreKind.Classic, FirmwareSetupVarStoreKind.Efi, FirmwareSetupVarStoreKind.NameValue], set.VarStores.Select(x => x.Kind));
        Assert.Equal(["Main", "Advanced Form"], set.Forms.Select(x => x.Title));

        var main = set.Forms[0];
        Assert.Equal([FirmwareSetupEntryKind.Subtitle, FirmwareSetupEntryKind.Question, FirmwareSetupEntryKind.Question, FirmwareSetupEntryKind.Question,
            FirmwareSetupEntryKind.Question, FirmwareSetupEntryKind.OrderedList, FirmwareSetupEntryKind.Question, FirmwareSetupEntryKind.Submenu],
            main.Entries.Select(x => x.Kind));
        Assert.Equal(["OneOf", "Checkbox", "Numeric", "String", "OrderedList", "Date", "Reference"], main.Questions.Select(x => x.Type));

        var oneOf = main.Questions[0];
        Assert.Equal(("Boot Mode", "Boot help", 1), (oneOf.Prompt, oneOf.Help, oneOf.ValueWidth));
        // "On" is the default because the DEFAULT opcode in the ONE_OF scope holds value 1, which
        // is that option's value.
        Assert.Equal([new FirmwareSetupOption("Off", "0", false), new FirmwareSetupOption("On", "1", true)], oneOf.Options);

        var numeric = main.Questions[2];
        // Flags 0x01 select a 16-bit value, so the width is 2; the maximum is the UINT16 100 in
        // the opcode.
        Assert.Equal((2, (ulong?)100), (numeric.ValueWidth, numeric.Maximum));
        var suppress = Assert.Single(numeric.Conditions);
        Assert.Equal("SuppressIf", suppress.Type);
        Assert.Equal(new FirmwareSetupExpressionToken("EqIdVal", 0x10, null, 1), Assert.Single(suppress.Expression));
        Assert.Equal(["GrayOutIf"], main.Questions[3].Conditions.Select(x => x.Type));
        Assert.Empty(main.Questions[4].Conditions);                   // the scopes closed
        Assert.Equal((3, (byte)EfiHiiOrderedListFlags.UniqueSet), (main.Questions[4].MaxContainers, main.Questions[4].Flags));

        var reference = main.Entries[^1];
        Assert.Equal(FirmwareSetupEntryKind.Reference, reference.Kind);
        Assert.Equal(new FirmwareSetupReference(2, null, null, null), reference.Question!.Reference);
        var text = Assert.Single(set.Forms[1].Entries);
        // TextTwo is id 20, which exists only through the duplicate block, so it resolves to the
        // copied "Boot Mode".
        Assert.Equal(("Info", "Boot Mode"), (text.Prompt, text.TextTwo));
    }

    [Fact]
    public void Evaluates_conditions_against_values_from_hii_config()
    {
        static string Hex(byte[] bytes) => Convert.ToHexString(bytes);
        var header = $"GUID={Hex(SetupGuid.ToByteArray())}&NAME={string.Concat("Setup".Select(c => ((int)c).ToString("x4")))}&PATH=0104";
        var config = $"{header}&OFFSET=0&WIDTH=2&VALUE=0001\r\n{header}&ALTCFG=0000&OFFSET=0&WIDTH=2&VALUE=0100";
        var blocks = HiiConfigSnapshotParser.Parse(Encoding.Unicode.GetString(Encoding.Unicode.GetBytes(config))).ToArray();
        // The ALTCFG line is left out, so only the line without it becomes a block.
        var block = Assert.Single(blocks);
        Assert.Equal(("Setup", 0), (block.Name, block.Offset));
        // VALUE=0001 with WIDTH=2 gives [1, 0]: the last byte pair of the string becomes the first
        // array byte.
        Assert.Equal([1, 0], block.Value);

        var set = BuildFormSet();
        var values = new HiiConfigSnapshotQuestionValueSource(set, blocks);
        // Question 0x10 maps to varstore 1 at offset 0 with width 1, so it reads byte 0 of the
        // block, which is 1.
        Assert.True(values.TryGetQuestionValue(0x10, out var bootMode, out var origin));
        Assert.Equal((1UL, FirmwareSetupValueOrigin.Preboot), (bootMode, origin));
        Assert.False(values.TryGetQuestionValue(0x12, out _));      // offset 2 was not captured

        var main = set.Forms[0];
        // SUPPRESS_IF q0x10 == 1 holds because q0x10 reads 1, so only the first flag is set.
        Assert.Equal(new FirmwareSetupQuestionState(true, false, false, false), FirmwareSetupQuestionStateEvaluator.Evaluate(main.Questions[2], values));
        // For GRAY_OUT_IF NOT(q0x11 == 0), q0x11 at offset 1 reads 0, so the comparison is true
        // and NOT makes it false.
        Assert.Equal(new FirmwareSetupQuestionState(false, false, false, false), FirmwareSetupQuestionStateEvaluator.Evaluate(main.Questions[3], values));
        Assert.True(FirmwareSetupQuestionStateEvaluator.Evaluate(main.Questions[3], new Values((0x11, 1))).GrayedOut);
        // Without values, q0x10 can't be read, so the condition counts as unknown rather than
        // false.
        Assert.True(FirmwareSetupQuestionStateEvaluator.Evaluate(main.Questions[2], new Values()).HasUnknownConditions);

        // The reference to form 2 is suppressed by "q0x11 == 0 OR q0x16 == 1": true although q0x16 has no value.
        var navigation = FirmwareSetupNavigation.Analyze(set, values);
        // The result is indexed by form id. Form 2 is reached only through the REF, whose suppress
        // condition holds, so form 2 is Falsy.
        Assert.Equal(FirmwareSetupConditionState.Falsy, navigation[2].Reachability);
        var text = set.Forms[1].Entries[0];
        // The text has no conditions of its own, so hiding comes only from form 2's reachability.
        var visibility = FirmwareSetupNavigation.Combine(FirmwareSetupVisibilityExplainer.Explain(text.Conditions, values), navigation[2]);
        Assert.Equal((VisibilityCategory.Unreachable, true), (visibility.Category, visibility.IsHidden));
        Assert.Equal(FirmwareSetupConditionState.Unknown, FirmwareSetupNavigation.Analyze(set, new Values((0x11, 1)))[2].Reachability);

        var explained = FirmwareSetupVisibilityExplainer.Explain(main.Entries[^1].Conditions, new Values((0x11, 1)));
        var condition = Assert.Single(explained.Conditions);
        Assert.Equal((VisibilityCategory.Unknown, ConditionUnknownCause.MissingValue), (explained.Category, condition.Cause));
        Assert.Equal([new ConditionRead(0x11, 1), new ConditionRead(0x16, null)], condition.Reads);
        var unsupported = new FirmwareSetupCondition("SuppressIf", [new("Uint8", Value: 1), new("ToUpper")]);
        Assert.Equal(ConditionUnknownCause.UnsupportedOpcode, Assert.Single(FirmwareSetupVisibilityExplainer.Explain([unsupported], new Values()).Conditions).Cause);
    }

    [Fact]
    public void Efi_variable_snapshot_gives_question_values()
    {
        byte[] date = [0xEA, 0x07, 12, 18];                             // 2026-12-18
        // Layout: an 8-byte ASCII tag, 1u, the variable GUID, attributes 7, name length 10 (five
        // UTF-16 units, no terminator), data length 8, the name, then 8 data bytes.
        var snapshot = Bytes(Encoding.ASCII.GetBytes("RDNEFIV1"), 1u, ExtraGuid, 7u, 10u, 8u, Encoding.Unicode.GetBytes("Extra"), new byte[] { 2, 1, 0, 0 }, date);
        var blocks = HiiEfiVarSnapshotReader.Read(snapshot);
        Assert.Equal(("Extra", (uint?)7u), (blocks[0].Name, blocks[0].Attributes));

        // Sources are asked in order, and Values answers first for 0x15, so its 1 wins over the
        // snapshot.
        var values = new CompositeFirmwareSetupQuestionValueSource(new Values((0x15, 1)), new HiiConfigSnapshotQuestionValueSource(BuildFormSet(), blocks));
        Assert.True(values.TryGetQuestionValue(0x15, out var first, out var origin));
        Assert.Equal((1UL, FirmwareSetupValueOrigin.Derived), (first, origin));
        Assert.True(new HiiConfigSnapshotQuestionValueSource(BuildFormSet(), blocks).TryGetQuestionValue(0x15, out var packed));
        // Question 0x15 is the DATE at offset 4 of varstore 2, so the last four data bytes form
        // one 32-bit value.
        Assert.Equal(BitConverter.ToUInt32(date, 0), packed);
        Assert.Throws<InvalidDataException>(() => HiiEfiVarSnapshotReader.Read([.. snapshot.Take(snapshot.Length - 1)]));
    }

    [Fact]
    public void Bit_varstore_questions_read_their_bits()
    {
        // Varstore 1 is 2 bytes. Inside the 0x5F scope with BitVarStoreGuid, varstore info is a
        // bit offset: 9 for the checkbox and 10 for the numeric. The three Ends close that scope,
        // the form and the form set.
        byte[] forms = [.. Op(0x0E, true, FormSetGuid, 1, 2, (byte)0), .. Op(0x24, false, SetupGuid, 1, 2, "Setup"), .. Op(0x01, true, 1, 3),
            .. Op(0x5F, true, IfrSemanticDecoder.BitVarStoreGuid),
            .. Op(0x06, false, Q(9, 0x20, 1, 9), (byte)0),
            .. Op(0x07, false, Q(10, 0x21, 1, 10), (byte)3, 0u, 7u, 1u),  // 3 bits; 32-bit minimum, maximum, step
            .. End, .. End, .. End];
        var set = Assert.Single(FirmwareSetupModelBuilder.Build(IfrSemanticDecoder.Decode(IfrParser.Parse(forms)), []).FormSets);
        var numeric = set.Forms[0].Questions[1];
        Assert.Equal((true, (int?)3, (int?)1, (ulong?)7), (numeric.IsBitField, numeric.BitWidth, numeric.ValueWidth, numeric.Maximum));

        // Byte 1 is 0b0001_1010. Bit 9 is its bit 1, which is set, and bits 10 to 12 are its bits
        // 2 to 4, giving 0b110 = 6.
        var values = new HiiConfigSnapshotQuestionValueSource(set, [new HiiConfigSnapshotBlock(SetupGuid, "Setup", null, 0, [0x00, 0b0001_1010])]);
        Assert.True(values.TryGetQuestionValue(0x20, out var checkbox));
        Assert.True(values.TryGetQuestionValue(0x21, out var number));
        Assert.Equal((1UL, 6UL), (checkbox, number));
    }

    [Fact]
    public void Writes_and_reads_back_an_export()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "hii-export.bin");
        try
        {
            UefiHiiExportWriter.WriteFile(path, [new UefiHiiPackageList(FormSetGuid, PackageStream()), new UefiHiiPackageList(SetupGuid, Package(0xDF, []))]);
            var bytes = File.ReadAllBytes(path);
            var export = UefiHiiExportReader.Read(bytes);
            Assert.Equal([FormSetGuid, SetupGuid], export.PackageLists.Select(x => x.Guid));
            Assert.Equal(PackageStream(), export.PackageLists[0].PackageStream);
            Assert.Equal(bytes.Length - 12, export.Payload.Length);

            // Offset 28 is just past the 12-byte header and the first list's 16-byte GUID.
            bytes[12 + 16] = 0xFF;                                       // first list claims more bytes than the payload holds
            Assert.Throws<InvalidDataException>(() => UefiHiiExportReader.Read(bytes));
            Assert.Throws<InvalidDataException>(() => UefiHiiExportReader.Read(PackageStream()));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(path)!, true);
        }
    }
}
