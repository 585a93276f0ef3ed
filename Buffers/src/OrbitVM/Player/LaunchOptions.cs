namespace OrbitVM.Player;

internal sealed class LaunchOptions
{
    private string? _host;

    /// <summary>
    /// The executable that drives the device; when given, it is used instead of an instance.
    /// </summary>
    public string? ExecutablePath { get; private set; }

    public string? InstanceName { get; private set; }

    /// <summary>
    /// Reads --profile PATH, --instance NAME, --host DIR, --port N, --title T and --verbose.
    /// </summary>
    public static LaunchOptions Parse(string[] args)
    {
        var options = new LaunchOptions();
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--profile":
                    options.ExecutablePath = args[++i];
                    break;
                case "--instance":
                    options.InstanceName = args[++i];
                    break;
                case "--host":
                    options._host = args[++i];
                    break;
                case "--port":
                    options.Port = int.Parse(args[++i]);
                    break;
                case "--title":
                    options.Title = args[++i];
                    break;
                case "--verbose":
                    options.Verbose = true;
                    break;
                default:
                    throw new ArgumentException("Unknown option: " + args[i]);
            }
        }
        return options;
    }

    public string Host => _host ?? PathLocator.GetDefaultHost();

    public int Port { get; private set; } = 5555;

    public string? Title { get; private set; }

    public bool Verbose { get; private set; }

    /// <summary>
    /// The folder of the host that holds the instances.
    /// </summary>
    public string GetDataFolder() => PathLocator.GetInstancesFolder(Host);
}
