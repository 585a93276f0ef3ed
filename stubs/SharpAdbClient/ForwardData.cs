namespace SharpAdbClient;

public sealed class ForwardData
{
    public string Local { get; init; } = "";
    public string Remote { get; init; } = "";
}
