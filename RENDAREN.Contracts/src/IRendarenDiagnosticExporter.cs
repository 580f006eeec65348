/*
 * Writes diagnostic data to a file path and returns a bool outcome.
 */
namespace RENDAREN.Contracts;

public interface IRendarenDiagnosticExporter
{
    bool ExportDiagnostic(string path);
}
