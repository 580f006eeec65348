/*
 * Views that load a diagnostic from a path, given a source string.
 */
namespace RENDAREN.Contracts;

public interface IRendarenDiagnosticView
{
    void LoadDiagnostic(string path, string source);
}
