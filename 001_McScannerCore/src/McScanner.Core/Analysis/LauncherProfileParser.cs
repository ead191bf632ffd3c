/*
 * Turns launcher configuration text into LauncherProfile records and inspects the JVM argument
 * strings those records carry. The formats handled are a launcher profiles JSON, JSON of any
 * layout, an INI-style instance config and a Java properties file, and each has its own parser.
 * The JSON parsers share JsonOptions. For JSON of any layout, a recursive walk draws on one node
 * budget and collects any property whose name looks like a JVM-argument key. FindSuspiciousJvmArgs
 * and ExtractAgentPaths split a JavaArgs string with RegistryAnalyzer.Tokenize and report agent,
 * debug, boot-classpath and verifier flags, and Describe renders a profile as one line of labeled
 * fields.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace McScanner.Core.Analysis;

public static class LauncherProfileParser
{
    /// <summary>
    /// Lenient reading: trailing commas and comments are accepted, and nesting deeper than 64 makes
    /// Parse throw JsonException, which the Try methods catch and report as failure.
    /// </summary>
    private static readonly JsonDocumentOptions JsonOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
        MaxDepth = 64
    };

    /// <summary>
    /// Returns each distinct flagged token in first-seen order; duplicates are compared
    /// case-insensitively, so "-Xdebug" followed by "-XDEBUG" yields only the first. Null or blank
    /// input gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> FindSuspiciousJvmArgs(string? javaArgs)
    {
        var hits = new List<string>();
        if (string.IsNullOrWhiteSpace(javaArgs))
            return hits;

        foreach (var raw in RegistryAnalyzer.Tokenize(javaArgs))
        {
            // Only whitespace and single quotes are trimmed, so a token still wrapped in double
            // quotes starts with '"' and is rejected by IsSuspiciousToken.
            var token = raw.Trim().Trim('\'');
            if (IsSuspiciousToken(token) && !hits.Contains(token, StringComparer.OrdinalIgnoreCase))
                hits.Add(token);
        }

        return hits;
    }

    /// <summary>
    /// Prefix checks match flags that carry values, such as "-javaagent:x.jar" or
    /// "-Xbootclasspath/a:x"; Equals checks need the exact bare flag, so "-Xdebugfoo" is not
    /// matched.
    /// </summary>
    private static bool IsSuspiciousToken(string token)
    {
        // Rejects anything that is not a dash-led option before any string comparison runs.
        if (token.Length < 2 || token[0] != '-')
            return false;

        return token.StartsWith("-javaagent:", StringComparison.OrdinalIgnoreCase)
               || token.StartsWith("-agentlib:", StringComparison.OrdinalIgnoreCase)
               || token.StartsWith("-agentpath:", StringComparison.OrdinalIgnoreCase)
               || token.StartsWith("-Xrunjdwp", StringComparison.OrdinalIgnoreCase)
               || token.Equals("-Xdebug", StringComparison.OrdinalIgnoreCase)
               || token.StartsWith("-Xbootclasspath", StringComparison.OrdinalIgnoreCase)
               || token.Equals("-noverify", StringComparison.OrdinalIgnoreCase)
               || token.Equals("-Xverify:none", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Collects the path part of each -javaagent: and -agentpath: option, deduplicated
    /// case-insensitively in first-seen order; -agentlib: tokens are not extracted here.
    /// </summary>
    public static IReadOnlyList<string> ExtractAgentPaths(string? javaArgs)
    {
        var paths = new List<string>();
        if (string.IsNullOrWhiteSpace(javaArgs))
            return paths;

        foreach (var raw in RegistryAnalyzer.Tokenize(javaArgs))
        {
            var token = raw.Trim().Trim('\'');
            string? value = null;

            if (token.StartsWith("-javaagent:", StringComparison.OrdinalIgnoreCase))
                value = token["-javaagent:".Length..];
            else if (token.StartsWith("-agentpath:", StringComparison.OrdinalIgnoreCase))
                value = token["-agentpath:".Length..];

            if (string.IsNullOrWhiteSpace(value))
                continue;

            // Agent options take the form path=options, and the options are dropped:
            // "-javaagent:C:\a.jar=debug" gives "C:\a.jar". An '=' at position 0 is kept, because
            // the split needs equals > 0.
            var equals = value.IndexOf('=');
            if (equals > 0)
                value = value[..equals];

            // Double quotes are stripped only after the split, so a quoted path that arrives as
            // one token, such as "C:\My Dir\a.jar", is returned without its quotes.
            value = value.Trim().Trim('"');
            if (value.Length > 0 && !paths.Contains(value, StringComparer.OrdinalIgnoreCase))
                paths.Add(value);
        }

        return paths;
    }

    /// <summary>
    /// Reads the vanilla launcher's profiles JSON. It returns false for blank input, malformed JSON
    /// or a non-object root. profiles is assigned the result list first, so callers get a list even
    /// on failure.
    /// </summary>
    public static bool TryParseVanilla(string? json, out IReadOnlyList<LauncherProfile> profiles)
    {
        var result = new List<LauncherProfile>();
        profiles = result;

        if (string.IsNullOrWhiteSpace(json))
            return false;

        try
        {
            using var doc = JsonDocument.Parse(json, JsonOptions);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return false;

            // A valid document with no "profiles" object counts as success with zero profiles,
            // unlike a non-object root.
            if (!root.TryGetProperty("profiles", out var entries) || entries.ValueKind != JsonValueKind.Object)
                return true;

            foreach (var entry in entries.EnumerateObject())
            {
                var value = entry.Value;
                // Entries that are not objects are skipped without error.
                if (value.ValueKind != JsonValueKind.Object)
                    continue;

                var name = Text(value, "name");
                // An unnamed profile falls back to its JSON key, with the "type" value appended
                // when present: key "abc" with type "latest-release" becomes "abc
                // (latest-release)".
                if (string.IsNullOrWhiteSpace(name))
                {
                    var type = Text(value, "type");
                    name = !string.IsNullOrEmpty(type) ? $"{entry.Name} ({type})" : entry.Name;
                }

                // Source is fixed. JavaPath is read from the "javaDir" key, and lastUsed goes
                // through ParseTime, so a timestamp that cannot be parsed becomes null.
                result.Add(new LauncherProfile(
                    Source: "Minecraft Launcher",
                    Name: name!,
                    LastVersionId: Text(value, "lastVersionId"),
                    JavaArgs: Text(value, "javaArgs"),
                    GameDir: Text(value, "gameDir"),
                    JavaPath: Text(value, "javaDir"),
                    LastUsed: ParseTime(Text(value, "lastUsed"))));
            }

            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Yields an empty array on any failure, so a caller cannot tell a failed parse from a file
    /// with no profiles.
    /// </summary>
    public static IReadOnlyList<LauncherProfile> ParseVanilla(string? json) =>
        TryParseVanilla(json, out var profiles) ? profiles : Array.Empty<LauncherProfile>();

    /// <summary>
    /// Returns null for a missing property or for any value that is not a string, so numbers or
    /// booleans under these keys are ignored.
    /// </summary>
    private static string? Text(JsonElement element, string property) =>
        element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Timestamps without an offset are taken as UTC. Values in year 1990 or earlier are discarded,
    /// so 1970-01-01T00:00:00Z yields null.
    /// </summary>
    private static DateTimeOffset? ParseTime(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        return DateTimeOffset.TryParse(
                   text,
                   CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeUniversal,
                   out var time)
               && time.Year > 1990
            ? time
            : null;
    }

    /// <summary>
    /// Caps how many elements Walk visits per document; once the cap is spent, the walk stops and
    /// keeps what it has collected.
    /// </summary>
    private const int MaxJsonNodes = 50_000;

    /// <summary>
    /// Matches anywhere in a property name, case-insensitively, and '.?' allows one character
    /// between the words, so "javaArgs", "java_args", "jvmArguments" and "extraArgs" all match.
    /// </summary>
    private static readonly Regex JvmArgKey = new(
        @"jvm|java.?arg|vm.?arg|launch.?arg|extra.?arg",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Scans JSON of unknown layout for JVM-argument properties and names each result by its path:
    /// {"instances":[{"jvmArgs":"-Xmx2G"}]} yields Name "instances[0].jvmArgs". It returns false
    /// only for blank or malformed input; a document with no matching keys returns true with an
    /// empty list.
    /// </summary>
    public static bool TryParseGenericJson(string? json, string source, out IReadOnlyList<LauncherProfile> profiles)
    {
        var result = new List<LauncherProfile>();
        profiles = result;

        if (string.IsNullOrWhiteSpace(json))
            return false;

        try
        {
            using var doc = JsonDocument.Parse(json, JsonOptions);
            // The budget is passed by ref, so every recursive call draws from the same counter.
            var budget = MaxJsonNodes;
            Walk(doc.RootElement, "", source, result, ref budget);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static IReadOnlyList<LauncherProfile> ParseGenericJson(string? json, string source) =>
        TryParseGenericJson(json, source, out var profiles) ? profiles : Array.Empty<LauncherProfile>();

    private static void Walk(
        JsonElement element,
        string path,
        string source,
        List<LauncherProfile> output,
        ref int budget)
    {
        // Each visited element costs one unit, scalars included; the post-decrement tests the
        // value as it stood before this visit.
        if (budget-- <= 0)
            return;

        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    var next = path.Length == 0 ? property.Name : $"{path}.{property.Name}";

                    // When a matching key's value flattens to text, it becomes a profile and the
                    // walk does not descend into it. If the value flattens to nothing (an object,
                    // a number or an empty array), the walk still recurses so nested matches are
                    // found.
                    if (JvmArgKey.IsMatch(property.Name))
                    {
                        var text = Flatten(property.Value);
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            output.Add(new LauncherProfile(
                                Source: source,
                                Name: next,
                                JavaArgs: text));
                            continue;
                        }
                    }

                    Walk(property.Value, next, source, output, ref budget);
                }

                break;

            case JsonValueKind.Array:
                var index = 0;
                foreach (var item in element.EnumerateArray())
                {
                    Walk(item, $"{path}[{index}]", source, output, ref budget);
                    index++;
                    // Stops looping over a large array as soon as the shared budget runs out,
                    // instead of calling Walk once for each remaining item.
                    if (budget <= 0)
                        return;
                }

                break;
        }
    }

    /// <summary>
    /// Builds one argument string from a string or an array of strings. Non-string and empty array
    /// items are skipped, and null means nothing usable was found.
    /// </summary>
    private static string? Flatten(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                return value.GetString();

            case JsonValueKind.Array:
                var parts = new List<string>();
                foreach (var item in value.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.String)
                        continue;

                    var text = item.GetString();
                    if (string.IsNullOrEmpty(text))
                        continue;

                    // Items that contain a space and no double quote are wrapped in quotes, so the
                    // joined string keeps each as one argument: ["-Xmx2G", "-Dp=C:\My Dir"]
                    // becomes -Xmx2G "-Dp=C:\My Dir".
                    parts.Add(text.Contains(' ') && !text.Contains('"') ? $"\"{text}\"" : text);
                }

                return parts.Count > 0 ? string.Join(" ", parts) : null;

            default:
                return null;
        }
    }

    /// <summary>
    /// Parses an INI-style instance config, with keys matched case-insensitively and a later
    /// duplicate key overwriting an earlier one. It returns null when JvmArgs, WrapperCommand,
    /// PreLaunchCommand and name are all blank, even if JavaPath or IntendedVersion is set.
    /// </summary>
    public static LauncherProfile? ParseInstanceCfg(string? text, string fallbackName, string source = "Prism/MultiMC")
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Splitting on '\n' alone leaves the '\r' from CRLF line endings, and the Trim removes it.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            // Lines starting with # or ; and section headers starting with [ are skipped, so keys
            // from every section merge into one map.
            if (line.Length == 0 || line[0] == '#' || line[0] == ';' || line[0] == '[')
                continue;

            var equals = line.IndexOf('=');
            // Lines with no '=' or with an empty key are ignored.
            if (equals <= 0)
                continue;

            var key = line[..equals].Trim();
            var value = UnquoteIni(line[(equals + 1)..].Trim());
            map[key] = value;
        }

        map.TryGetValue("JvmArgs", out var jvmArgs);
        map.TryGetValue("WrapperCommand", out var wrapper);
        map.TryGetValue("PreLaunchCommand", out var preLaunch);
        map.TryGetValue("name", out var name);
        map.TryGetValue("JavaPath", out var javaPath);
        map.TryGetValue("IntendedVersion", out var intendedVersion);

        if (string.IsNullOrWhiteSpace(jvmArgs)
            && string.IsNullOrWhiteSpace(wrapper)
            && string.IsNullOrWhiteSpace(preLaunch)
            && string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // fallbackName is used when name is blank, and NullIfEmpty turns blank optional values
        // into null.
        return new LauncherProfile(
            Source: source,
            Name: string.IsNullOrWhiteSpace(name) ? fallbackName : name!,
            LastVersionId: NullIfEmpty(intendedVersion),
            JavaArgs: NullIfEmpty(jvmArgs),
            JavaPath: NullIfEmpty(javaPath),
            WrapperCommand: NullIfEmpty(wrapper),
            PreLaunchCommand: NullIfEmpty(preLaunch));
    }

    /// <summary>
    /// Unescapes only a value fully enclosed in double quotes, and decodes only \" and \\. For
    /// example, quoted a\"b\\c\n becomes a"b\c\n, with the \n left as it is.
    /// </summary>
    private static string UnquoteIni(string value)
    {
        if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
        {
            value = value[1..^1];
            var builder = new StringBuilder(value.Length);
            for (var index = 0; index < value.Length; index++)
            {
                var ch = value[index];
                if (ch == '\\' && index + 1 < value.Length)
                {
                    var next = value[index + 1];
                    if (next == '"' || next == '\\')
                    {
                        builder.Append(next);
                        index++;
                        continue;
                    }
                }

                builder.Append(ch);
            }

            return builder.ToString();
        }

        return value;
    }

    /// <summary>
    /// Reads a Java properties file into one profile whose name is the source. Keys are lowercased
    /// and matched by substring. JVM-argument keys are joined with spaces in file order, while the
    /// game directory and version keep their last value. It returns null when none of the three was
    /// found.
    /// </summary>
    public static LauncherProfile? ParseProperties(string? text, string source = "TLauncher")
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        string? jvm = null, gameDir = null, ver = null;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            // Lines starting with # or ! are comment lines in the properties format.
            if (line.Length == 0 || line[0] == '#' || line[0] == '!')
                continue;

            // Only ':' and '=' are treated as separators; a separator at index 0 or none at all
            // means the line is skipped.
            var sep = FindPropertySeparator(line);
            if (sep <= 0)
                continue;

            var key = line[..sep].Trim().ToLowerInvariant();
            var value = UnescapeProperty(line[(sep + 1)..].Trim());
            // Empty values are skipped, so they never overwrite an earlier value for the same
            // setting.
            if (value.Length == 0)
                continue;

            // The checks run in this order, so a key that contains both a JVM-argument name and
            // "gamedir" counts only as JVM arguments.
            if (key.Contains("javaargs") || key.Contains("jvmargs") || key.Contains("java.args") || key.Contains("jvm.args"))
                jvm = jvm is null ? value : jvm + " " + value;
            else if (key.Contains("gamedir"))
                gameDir = value;
            else if (key.Contains("version.game"))
                ver = value;
        }

        if (jvm is null && gameDir is null && ver is null)
            return null;

        return new LauncherProfile(source, source, LastVersionId: ver, JavaArgs: jvm, GameDir: gameDir);
    }

    /// <summary>
    /// Returns the index of the first unescaped ':' or '=', because a backslash skips the next
    /// character: "a\:b=c" splits at the '=', index 4.
    /// </summary>
    private static int FindPropertySeparator(string line)
    {
        for (var index = 0; index < line.Length; index++)
        {
            if (line[index] == '\\')
            {
                index++;
                continue;
            }

            if (line[index] == ':' || line[index] == '=')
                return index;
        }

        return -1;
    }

    /// <summary>
    /// Decodes \n, \t and \r, and any other escaped character is kept without its backslash, so \:
    /// becomes :. A lone trailing backslash is kept.
    /// </summary>
    private static string UnescapeProperty(string value)
    {
        if (!value.Contains('\\'))
            return value;

        var builder = new StringBuilder(value.Length);
        for (var index = 0; index < value.Length; index++)
        {
            if (value[index] == '\\' && index + 1 < value.Length)
            {
                index++;
                builder.Append(value[index] switch
                {
                    'n' => '\n',
                    't' => '\t',
                    'r' => '\r',
                    var other => other
                });
            }
            else
            {
                builder.Append(value[index]);
            }
        }

        return builder.ToString();
    }

    private static string? NullIfEmpty(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// Builds a one-line summary: Source and Name are always written, then each optional field only
    /// when it is not empty, in a fixed order, joined by "; ".
    /// </summary>
    public static string Describe(LauncherProfile profile)
    {
        var builder = new StringBuilder();
        builder.Append("kaynak=").Append(profile.Source).Append("; profil=").Append(profile.Name);

        if (!string.IsNullOrEmpty(profile.LastVersionId))
            builder.Append("; sürüm=").Append(profile.LastVersionId);
        if (!string.IsNullOrEmpty(profile.GameDir))
            builder.Append("; gameDir=").Append(profile.GameDir);
        if (!string.IsNullOrEmpty(profile.JavaPath))
            builder.Append("; java=").Append(profile.JavaPath);
        if (!string.IsNullOrEmpty(profile.JavaArgs))
            builder.Append("; javaArgs=").Append(profile.JavaArgs);
        if (!string.IsNullOrEmpty(profile.WrapperCommand))
            builder.Append("; wrapper=").Append(profile.WrapperCommand);
        if (!string.IsNullOrEmpty(profile.PreLaunchCommand))
            builder.Append("; preLaunch=").Append(profile.PreLaunchCommand);

        return builder.ToString();
    }
}
