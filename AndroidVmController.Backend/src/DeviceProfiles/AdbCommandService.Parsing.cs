using System.Text;
using Data;

namespace DeviceProfiles;

public sealed partial class AdbCommandService
{
    private static bool TryParsePort(string text, out int port)
    {
        // port stays 0 when the prefix is missing; the range is not checked here.
        port = 0;
        return text.StartsWith(Messages.ShortPortPrefix, StringComparison.OrdinalIgnoreCase) &&
               int.TryParse(text[Messages.ShortPortPrefix.Length..], out port);
    }

    private static string ParseQuotedPayload(string value)
    {
        // Only the last argument is used. Empty input gives an empty string.
        return ParseAdbArguments(value).LastOrDefault() ?? string.Empty;
    }

    private static List<string> ParseAdbArguments(string suffix)
    {
        var arguments = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;

        foreach (var character in suffix)
        {
            // Quote marks toggle grouping and are never kept. An unclosed quote runs to the end of
            // the input, and "" adds no argument.
            if (character == '"')
            {
                inQuotes = !inQuotes;
                continue;
            }

            if (char.IsWhiteSpace(character) && !inQuotes)
            {
                if (current.Length > 0)
                {
                    arguments.Add(current.ToString());
                    current.Clear();
                }

                continue;
            }

            current.Append(character);
        }

        if (current.Length > 0)
        {
            arguments.Add(current.ToString());
        }

        return arguments;
    }
}
