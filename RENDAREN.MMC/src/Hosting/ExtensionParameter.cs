/*
 * Turns a script's top-level param() block into a list of string parameters, and calls the
 * PowerShell parser only when some line starts with param(. ParseCore is kept out of line so the
 * JIT needs the System.Management.Automation types only when ParseCore first runs, which happens
 * only after the Load check in Read.
 */
using System.Runtime.CompilerServices;
namespace RENDAREN.MMC.Hosting;

/// <summary>A single scalar parameter declared by a script. All values cross the process boundary as strings.</summary>
internal sealed record ExtensionParameter(string Name, bool Required, string? DefaultValue, string? HelpMessage)
{
    /// <summary>Reads a script's top-level param() block.</summary>
    public static IReadOnlyList<ExtensionParameter> Read(string content)
    {
        // Without a param() block there is nothing to read, so PowerShell's parser (absent off Windows) is not needed.
        if (!System.Text.RegularExpressions.Regex.IsMatch(content, @"(?im)^\s*param\s*\(")) return [];
        // A null result from Load is reported as invalid headers rather than letting ParseCore
        // fail on missing types.
        if (PowerShellCompatibility.Load() is null) throw new InvalidDataException(Strings.Extensions_InvalidHeaders);
        return ParseCore(content);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static IReadOnlyList<ExtensionParameter> ParseCore(string content)
    {
        System.Management.Automation.Language.Token[] _;
        System.Management.Automation.Language.ScriptBlockAst ast = System.Management.Automation.Language.Parser.ParseInput(content, out _, out System.Management.Automation.Language.ParseError[] errors);
        // Any syntax error rejects the whole script, reporting only the first parser message.
        if (errors.Length > 0) throw new InvalidDataException(Strings.Extensions_InvalidHeaders + " " + errors[0].Message);

        List<ExtensionParameter> result = [];
        // The regex in Read also matches a param( line inside a nested function, so the top-level
        // ParamBlock can still be null, which gives an empty list.
        foreach (System.Management.Automation.Language.ParameterAst parameter in ast.ParamBlock?.Parameters ?? Enumerable.Empty<System.Management.Automation.Language.ParameterAst>())
        {
            string name = parameter.Name.VariablePath.UserPath;
            // An untyped parameter has static type object, so only untyped and [string] parameters
            // pass; [int]$Count, for example, is rejected.
            if (parameter.StaticType != typeof(string) && parameter.StaticType != typeof(object))
                throw new InvalidDataException(string.Format(Strings.Extensions_UnsupportedParameterType, name));
            bool required = false; string? help = null;
            // Both the short and the full attribute name match, ignoring case; attributes with
            // other names are not read.
            foreach (System.Management.Automation.Language.AttributeAst attribute in parameter.Attributes.OfType<System.Management.Automation.Language.AttributeAst>()
                     .Where(a => a.TypeName.Name.Equals("Parameter", StringComparison.OrdinalIgnoreCase) || a.TypeName.Name.Equals("ParameterAttribute", StringComparison.OrdinalIgnoreCase)))
            {
                foreach (System.Management.Automation.Language.NamedAttributeArgumentAst named in attribute.NamedArguments)
                {
                    if (named.ArgumentName.Equals("Mandatory", StringComparison.OrdinalIgnoreCase))
                    {
                        // Mandatory may be bare, $true or $false (variables whose names parse as
                        // bool), or a boolean constant. Anything else, such as Mandatory = 1 or
                        // $null, rejects the script.
                        if (named.ExpressionOmitted) required = true;
                        else if (named.Argument is System.Management.Automation.Language.VariableExpressionAst variable && bool.TryParse(variable.VariablePath.UserPath, out bool parsed)) required = parsed;
                        else if (named.Argument is System.Management.Automation.Language.ConstantExpressionAst constant && constant.Value is bool value) required = value;
                        else throw new InvalidDataException(Strings.Extensions_InvalidHeaders);
                    }
                    // Only a string literal is kept as help; an expandable string containing a
                    // variable is a different node type and is ignored.
                    if (named.ArgumentName.Equals("HelpMessage", StringComparison.OrdinalIgnoreCase) && named.Argument is System.Management.Automation.Language.StringConstantExpressionAst text) help = text.Value;
                }
            }
            // Only a string literal becomes the default, so a default such as 5 or (Get-Date)
            // leaves DefaultValue null.
            System.Management.Automation.Language.StringConstantExpressionAst? defaultValue = parameter.DefaultValue as System.Management.Automation.Language.StringConstantExpressionAst;
            result.Add(new ExtensionParameter(name, required, defaultValue?.Value, help));
        }
        // The whole list is rejected for more than 16 parameters, for names duplicated ignoring
        // case, or for names that are not a letter followed by up to 63 letters, digits or
        // underscores. The name RendarenContext is also rejected because the runner's loader
        // defines it.
        if (result.Count > 16 ||
            result.Select(p => p.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != result.Count ||
            result.Any(p => !System.Text.RegularExpressions.Regex.IsMatch(p.Name, @"^[a-zA-Z][a-zA-Z0-9_]{0,63}$") || p.Name.Equals("RendarenContext", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException(Strings.Extensions_InvalidHeaders);
        return result;
    }
}
