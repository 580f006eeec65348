using System.Runtime.InteropServices;
using System.Text;

namespace RENDAREN.Cli;

/// <summary>
/// Standard streams opened for the process rather than taken from the .NET console abstraction.
/// Output and errors must keep their own direction even when a redirected program does not give
/// the child a consistent console host; input keeps the same distinction between a real console
/// and a stream that closed without ever having declared content.
/// </summary>
public sealed class CliStreams
{
    private const int StdOutput = -11;
    private const int StdError = -12;
    private const int AttachParentProcess = -1;

    public CliStreams(TextWriter output, TextWriter error, CliInput input, bool borrowedConsole = false)
    {
        Out = output;
        Error = error;
        Input = input;
        BorrowedConsole = borrowedConsole;
    }

    public TextWriter Out { get; }

    public TextWriter Error { get; }

    public CliInput Input { get; }

    /// <summary>
    /// True only when this process actually attached to an already existing console. Creating a
    /// console would add the very user interface a headless collection is meant to avoid.
    /// </summary>
    public bool BorrowedConsole { get; }

    public static CliStreams Open()
    {
        var borrowed = OperatingSystem.IsWindows()
            && (!HasHandle(StdOutput) || !HasHandle(StdError))
            && AttachConsole(AttachParentProcess);
        if (!Console.IsOutputRedirected || !Console.IsErrorRedirected) Console.OutputEncoding = OperatingSystem.IsWindows() ? Encoding.Unicode : new UTF8Encoding(false);
        var output = Console.IsOutputRedirected ? Utf8(Console.OpenStandardOutput()) : Console.Out;
        var error = Console.IsErrorRedirected ? Utf8(Console.OpenStandardError()) : Console.Error;
        var input = borrowed && !Console.IsInputRedirected ? new CliInput(TextReader.Null, CliInputKind.None)
            : !Console.IsInputRedirected ? new CliInput(Console.In, CliInputKind.Console)
            : new CliInput(new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false), true), CliInputKind.Stream);
        return new(output, error, input, borrowed);
    }

    private static TextWriter Utf8(Stream stream) => new StreamWriter(stream, new UTF8Encoding(false))
    {
        AutoFlush = true,
    };

    private static bool HasHandle(int which)
    {
        var handle = (long)GetStdHandle(which);
        return handle != 0 && handle != -1;
    }

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    [DllImport("kernel32.dll")]
    private static extern nint GetStdHandle(int which);
}
