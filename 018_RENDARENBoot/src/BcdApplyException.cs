namespace RENDAREN.Boot;

public sealed class BcdApplyException : Exception
{
    public int Applied { get; }
    public BcdChange Failed { get; }
}
