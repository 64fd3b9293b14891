namespace RomSieve.Core.Services;

public sealed class RunLogFile(string path)
{
    public void WriteLine(string line) => throw new NotImplementedException();
}
