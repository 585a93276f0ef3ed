namespace AndroidVmController.Models;

public sealed class DatabaseSettings
{
    public bool Enabled { get; set; }
    public string ConnectionString { get; set; } = "Host=127.0.0.1;Port=5432;Username=postgres;Database=androidvm";
}
