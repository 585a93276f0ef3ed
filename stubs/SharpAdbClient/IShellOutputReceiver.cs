namespace SharpAdbClient;

public interface IShellOutputReceiver
{
    bool ParsesErrors { get; }

    void AddOutput(string line);

    void Flush();
}
