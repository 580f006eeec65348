/*
 * Turns a flat, depth-annotated list of decoded IFR elements into form sets, forms, entries and
 * questions in one forward pass. Nesting comes from depth: an element opens a scope when the next
 * element is deeper, and an End at the same depth closes it. Local state holds the current form
 * set, the current form, the pending question, the active visibility conditions and the
 * bit-varstore depth. The Close helpers flush that state innermost first, so a new form set or
 * form also closes whatever was still open. String ids become text through the local Text lookup,
 * which prefers an English package.
 */
using System.Globalization;
using RENDAREN.Firmware.Core.Hii.Ifr;
using RENDAREN.Firmware.Core.Hii.Ifr.Model;
using RENDAREN.Firmware.Core.Hii.Strings;

namespace RENDAREN.Firmware.Core.Hii.Setup;

/// <summary>Builds form sets, forms, entries and questions from decoded IFR, with prompts and options resolved from the string packages.</summary>
public static class FirmwareSetupModelBuilder
{
    /// <summary>
    /// Conditions of these types go on a depth stack and are copied onto every entry they enclose.
    /// Any other condition type is treated as a validation of the pending question.
    /// </summary>
    private static readonly HashSet<string> VisibilityTypes = ["SuppressIf", "GrayOutIf", "DisableIf"];

    /// <summary>
    /// An element outside the scope it needs is skipped, not rejected. Examples are a form outside
    /// a form set or a question outside a form.
    /// </summary>
    public static FirmwareSetupModel Build(IEnumerable<IfrElement> elements, IReadOnlyList<HiiStringPackage> strings)
    {
        // The list is materialized once because the loop looks one element ahead and moves i past
        // expression elements.
        var list = elements as IReadOnlyList<IfrElement> ?? elements.ToArray();
        // The first package whose language starts with "en" (case-insensitive) is preferred. With
        // no such package the first one is used, and with no packages the value is null.
        var language = strings.FirstOrDefault(x => x.Language.StartsWith("en", StringComparison.OrdinalIgnoreCase)) ?? strings.FirstOrDefault();
        string Text(ushort id)
        {
            // Id 0 gives empty text. Any other id is looked up in the preferred package first,
            // then in every package in list order, so a string missing in English falls back to
            // another language. An id found nowhere also gives empty text.
            if (id != 0)
                foreach (var package in language is null ? strings : strings.Prepend(language))
                    if (package.Strings.TryGetValue(id, out var text)) return text;
            return "";
        }

        var formSets = new List<FirmwareSetupFormSet>();
        IfrFormSet? set = null;
        List<FirmwareSetupForm> forms = [];
        List<FirmwareSetupVarStore> stores = [];
        IfrForm? form = null;
        List<FirmwareSetupEntry> entries = [];
        List<FirmwareSetupQuestion> questions = [];
        // Each active visibility condition is paired with the depth of the element that opened it,
        // so an End can pop exactly the conditions it closes.
        var conditions = new List<(int Depth, FirmwareSetupCondition Condition)>();
        // This is the question whose options, defaults and validations are still being collected.
        // Its entry is already in the list as a placeholder.
        Pending? question = null;
        // Holds the depth of the enclosing bit-varstore GUID scope, or -1 outside one. Questions
        // closed while it is set are built as bit fields.
        var bitDepth = -1;

        // Returns a copy, so later pushes and pops don't change conditions already attached to an
        // entry.
        FirmwareSetupCondition[] Active() => [.. conditions.Select(x => x.Condition)];
        void CloseQuestion()
        {
            if (question is null) return;
            var q = question.Build(Text, bitDepth >= 0);
            // For a name/value store, VarStoreInfo is a string id that names the value, and that
            // id is resolved here.
            if (stores.FirstOrDefault(x => x.VarStoreId == q.VarStoreId)?.Kind == FirmwareSetupVarStoreKind.NameValue) q = q with { NameValueName = Text(q.VarStoreInfo) };
            // Replaces the placeholder entry at the index taken when the question opened; the
            // entry now carries the finished question.
            entries[question.EntryIndex] = entries[question.EntryIndex] with { Question = q };
            questions.Add(q);
            question = null;
        }
        void CloseForm()
        {
            CloseQuestion();
            // The form keeps the current entries and questions lists. The form case then assigns
            // fresh lists, so these stay with this form.
            if (form is not null) forms.Add(new FirmwareSetupForm(form.FormId, Text(form.TitleStringId), entries, questions));
            form = null;
            // Conditions don't carry across forms, so the stack is emptied even if an End never
            // arrived.
            conditions.Clear();
        }
        void CloseFormSet()
        {
            CloseForm();
            if (set is not null) formSets.Add(new FirmwareSetupFormSet(set.Guid, Text(set.TitleStringId), Text(set.HelpStringId), forms, stores));
            set = null;
        }

        for (var i = 0; i < list.Count; i++)
        {
            var element = list[i];
            // For example, a question at depth 3 followed by an option at depth 4 opens a scope.
            var scope = i + 1 < list.Count && list[i + 1].Depth > element.Depth;
            switch (element)
            {
                case IfrFormSet formSet:
                    CloseFormSet();
                    (set, forms, stores) = (formSet, [], []);
                    break;
                case IfrForm f when set is not null:
                    CloseForm();
                    (form, entries, questions) = (f, [], []);
                    break;
                case IfrVarStore v when set is not null:
                    stores.Add(new FirmwareSetupVarStore(FirmwareSetupVarStoreKind.Classic, v.Name, v.Guid, v.VarStoreId) { Size = v.Size });
                    break;
                case IfrVarStoreEfi v when set is not null:
                    stores.Add(new FirmwareSetupVarStore(FirmwareSetupVarStoreKind.Efi, v.Name, v.Guid, v.VarStoreId) { Size = v.Size, Attributes = v.Attributes });
                    break;
                case IfrVarStoreNameValue v when set is not null:
                    stores.Add(new FirmwareSetupVarStore(FirmwareSetupVarStoreKind.NameValue, null, v.Guid, v.VarStoreId));
                    break;
                // Only the outermost bit-varstore GUID scope is recorded. A nested one leaves
                // bitDepth unchanged, and one with no children is ignored.
                case IfrGuidElement g when g.Guid == IfrSemanticDecoder.BitVarStoreGuid && scope && bitDepth < 0:
                    bitDepth = g.Depth;
                    break;
                case IfrCondition c:
                {
                    var tokens = new List<FirmwareSetupExpressionToken>();
                    // Consumes the IfrExpression elements that follow at once and advances i past
                    // them. A token's text is its comma-joined Values, or for EqIdId the second id
                    // (Value 0x12 gives q2=0x0012), or else null. The numeric value is kept only
                    // when there is no Values list.
                    for (; i + 1 < list.Count && list[i + 1] is IfrExpression x; i++)
                        tokens.Add(new FirmwareSetupExpressionToken(x.Operator, x.QuestionId,
                            x.Values is { } values ? string.Join(",", values) : x.Operator == "EqIdId" ? $"q2=0x{x.Value:X4}" : null,
                            x.Values is null ? x.Value : null, x.VarStoreId, x.VarStoreInfo));
                    var condition = new FirmwareSetupCondition(c.Type.ToString(), tokens)
                    {
                        Message = c.MessageStringId == 0 ? null : Text(c.MessageStringId), TimeoutSeconds = c.TimeoutSeconds,
                    };
                    // Validation conditions arriving while no question is open are dropped.
                    if (VisibilityTypes.Contains(condition.Type)) conditions.Add((c.Depth, condition));
                    else question?.Validations.Add(condition);
                    break;
                }
                case IfrStatement s when form is not null:
                    // A statement at the pending question's depth or shallower is a sibling, so
                    // the question is finished before the statement's entry is added.
                    CloseQuestionOutside(s.Depth);
                    entries.Add(new FirmwareSetupEntry(
                        s.Type switch { IfrElementType.Subtitle => FirmwareSetupEntryKind.Subtitle, IfrElementType.Text => FirmwareSetupEntryKind.Text, _ => FirmwareSetupEntryKind.Action },
                        Text(s.PromptStringId), Text(s.HelpStringId), Active())
                    {
                        // For a ResetButton, the second string-id slot is read as a default id
                        // rather than as text.
                        SourceOffset = s.Offset, Flags = s.Flags,
                        TextTwo = s.Type == IfrElementType.Text ? Text(s.TextTwoStringId) : null,
                        DefaultId = s.Type == IfrElementType.ResetButton ? s.TextTwoStringId : null,
                    });
                    break;
                // Options and defaults that arrive outside an open question are ignored.
                case IfrOneOfOption option when question is not null:
                    question.Options.Add(option);
                    break;
                case IfrDefault value when question is not null:
                    question.Defaults.Add(new FirmwareSetupDefault(value.DefaultId, value.Value.UnsignedValue));
                    break;
                case IfrQuestion or IfrNumericQuestion or IfrCheckboxQuestion or IfrReferenceQuestion when form is not null:
                    CloseQuestionOutside(element.Depth);
                    // The entry index is the count before the placeholder is added, which is the
                    // placeholder's own index.
                    question = new Pending(element, entries.Count, Active());
                    entries.Add(new FirmwareSetupEntry(question.Kind, Text(question.Prompt), Text(question.Help), question.Conditions)
                        { SourceOffset = element.Offset, Flags = question.QuestionFlags });
                    // A question without children is complete at once. One with a scope waits for
                    // its End or for a sibling.
                    if (!scope) CloseQuestion();
                    break;
                case { Type: IfrElementType.End }:
                    // Pops conditions opened at this depth or deeper. For example, an End at depth
                    // 4 removes a SuppressIf recorded at 4 and any condition nested at 5.
                    if (question is not null && element.Depth == question.Depth) CloseQuestion();
                    conditions.RemoveAll(x => x.Depth >= element.Depth);
                    if (bitDepth == element.Depth) bitDepth = -1;
                    // Each End closes at most one container: the form if its depth matches,
                    // otherwise the form set.
                    if (form is not null && element.Depth == form.Depth) CloseForm();
                    else if (set is not null && element.Depth == set.Depth) CloseFormSet();
                    break;
            }
        }
        // Flushes anything still open when the list ends without matching End elements.
        CloseFormSet();
        return new FirmwareSetupModel(formSets);

        void CloseQuestionOutside(int depth)
        {
            // A new element at or above the pending question's depth can't belong to that
            // question.
            if (question is not null && depth <= question.Depth) CloseQuestion();
        }
    }

    /// <summary>
    /// Collects a question's children between its opening element and its close, then builds a
    /// FirmwareSetupQuestion from them.
    /// </summary>
    private sealed class Pending(IfrElement element, int entryIndex, IReadOnlyList<FirmwareSetupCondition> conditions)
    {
        public int EntryIndex => entryIndex;
        public int Depth => element.Depth;
        public IReadOnlyList<FirmwareSetupCondition> Conditions => conditions;
        public List<IfrOneOfOption> Options { get; } = [];
        public List<FirmwareSetupDefault> Defaults { get; } = [];
        public List<FirmwareSetupCondition> Validations { get; } = [];

        public FirmwareSetupEntryKind Kind => element switch
        {
            IfrReferenceQuestion => FirmwareSetupEntryKind.Reference,
            IfrQuestion { QuestionType: IfrElementType.Action } => FirmwareSetupEntryKind.Action,
            IfrQuestion { QuestionType: IfrElementType.OrderedList } => FirmwareSetupEntryKind.OrderedList,
            _ => FirmwareSetupEntryKind.Question,
        };

        /// <summary>
        /// These are the header fields shared by the four question element types; any other element
        /// gives all zeros.
        /// </summary>
        private (ushort Id, ushort Prompt, ushort Help, ushort Store, ushort Info, byte QuestionFlags) Header => element switch
        {
            IfrQuestion x => (x.QuestionId, x.PromptStringId, x.HelpStringId, x.VarStoreId, x.VarStoreInfo, x.QuestionFlags),
            IfrNumericQuestion x => (x.QuestionId, x.PromptStringId, x.HelpStringId, x.VarStoreId, x.VarStoreInfo, x.QuestionFlags),
            IfrCheckboxQuestion x => (x.QuestionId, x.PromptStringId, x.HelpStringId, x.VarStoreId, x.VarStoreInfo, x.QuestionFlags),
            IfrReferenceQuestion x => (x.QuestionId, x.PromptStringId, x.HelpStringId, x.VarStoreId, x.VarStoreInfo, x.QuestionFlags),
            _ => default,
        };

        public ushort Prompt => Header.Prompt;
        public ushort Help => Header.Help;
        public byte QuestionFlags => Header.QuestionFlags;

        public FirmwareSetupQuestion Build(Func<ushort, string> text, bool bits)
        {
            var h = Header;
            // This is the value of the default with DefaultId 0, or null when that default is
            // missing.
            var standard = Defaults.FirstOrDefault(x => x.DefaultId == 0)?.Value;
            // A value with an unsigned form is shown in decimal; otherwise it is shown as 0x plus
            // the raw bytes in hex. The last argument is true when flag bit 0x10 is set or the
            // value equals the DefaultId 0 default.
            var options = Options.Select(o => new FirmwareSetupOption(text(o.OptionStringId),
                o.Value.UnsignedValue is { } number ? number.ToString(CultureInfo.InvariantCulture) : "0x" + Convert.ToHexString(o.Value.Raw),
                (o.Flags & 0x10) != 0 || (standard is not null && o.Value.UnsignedValue == standard))).ToArray();
            byte flags = element switch { IfrQuestion x => x.Flags, IfrNumericQuestion x => x.Flags, IfrCheckboxQuestion x => x.Flags, _ => 0 };
            // Under a bit varstore, a checkbox is one bit and other questions take their bit count
            // from the low six flag bits. Outside one, bitWidth stays null.
            int? bitWidth = !bits ? null : element is IfrCheckboxQuestion ? 1 : flags & 0x3F;
            // For a bit field, VarStoreInfo is a bit offset; offset 13 with width 5 gives (5 + 5 +
            // 7) / 8 = 2 bytes. Otherwise, numeric and one-of sizes come from the low two flag
            // bits (0→1, 1→2, 2→4, 3→8 bytes). Strings take two bytes per character up to MaxSize.
            int? width = bitWidth is { } bw ? FirmwareBitFieldValue.ByteWidth(h.Info, bw) : element switch
            {
                IfrCheckboxQuestion => 1,
                IfrNumericQuestion or IfrQuestion { QuestionType: IfrElementType.OneOf } => 1 << (flags & 0x03),
                IfrQuestion { QuestionType: IfrElementType.Date } => 4,
                IfrQuestion { QuestionType: IfrElementType.Time } => 3,
                IfrQuestion { QuestionType: IfrElementType.String or IfrElementType.Password } x => x.MaxSize * 2,
                IfrQuestion { QuestionType: IfrElementType.OrderedList } => Options.FirstOrDefault()?.Value.Type switch
                    { IfrValueType.UInt16 => 2, IfrValueType.UInt32 => 4, IfrValueType.UInt64 => 8, _ => 1 },
                _ => null,
            };
            var reference = element is IfrReferenceQuestion r
                ? new FirmwareSetupReference(r.FormId, r.TargetQuestionId, r.FormSetGuid, r.DevicePathStringId) : null;
            var question = new FirmwareSetupQuestion(element.Type.ToString(), h.Id, text(h.Prompt),
                text(h.Help), h.Store, h.Info, width, bitWidth is not null, bitWidth, Conditions, options, reference)
            {
                QuestionFlags = h.QuestionFlags, Flags = flags, Defaults = [.. Defaults], Validations = [.. Validations],
            };
            // Type-specific limits are added to the built question.
            return element switch
            {
                IfrNumericQuestion n => question with { Minimum = n.Minimum, Maximum = n.Maximum, Step = n.Step },
                IfrQuestion { QuestionType: IfrElementType.OneOf } x => question with { Minimum = x.Minimum, Maximum = x.Maximum, Step = x.Step },
                IfrQuestion { QuestionType: IfrElementType.OrderedList } x => question with { MaxContainers = x.MaxContainers },
                IfrQuestion { QuestionType: IfrElementType.String or IfrElementType.Password } x => question with { MinimumSize = x.MinSize, MaximumSize = x.MaxSize },
                _ => question,
            };
        }
    }
}
