namespace RENDAREN.WindowsUpdate.ServiceApi;

/// <summary>Selected update identified by WUA update ID and revision.</summary>
public sealed record UpdateSelection(string Id, int Revision);
