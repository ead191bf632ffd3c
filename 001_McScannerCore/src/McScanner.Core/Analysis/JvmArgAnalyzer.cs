using System.Text;
using System.Text.RegularExpressions;
using McScanner.Signatures;

namespace McScanner.Core.Analysis;

/// <summary>
/// Static analysis of a running java process' command line (from WMI / Win32_Process):
/// javaagent / agentlib / agentpath, JDWP, Xboot, BungeeCord classpath, tweakClass, noverify,
/// attach mechanism, module path, jar/main class.
///
/// The command-line text is only tokenized and matched; nothing is connected to the process.
/// Call <see cref="AnalyzeTokens(IReadOnlyList{string},bool)"/> directly with an already split token list.
/// </summary>
public static class JvmArgAnalyzer
{
    /// <summary>
    /// Options that take a SEPARATE VALUE as the next token.
    /// Without this list, `java -cp paper.jar org.bukkit.craftbukkit.Main` is 
    /// misparsed with `org.bukkit.craftbukkit.Main` as MainClass, and the classpath 
    /// won't be read at all.
    /// </summary>
    private static readonly HashSet<string> SeparateValueOptions = new(StringComparer.Ordinal)
    {
        "-cp", "-classpath", "--class-path", "-p", "--module-path", "--upgrade-module-path",
        "--add-modules", "--add-exports", "--add-opens", "--add-reads", "--patch-module",
        "--limit-modules", "--enable-native-access", "-d", "--describe-module", "--source"
    };

    /// <summary>
    /// Known third-party launcher install directories: lowercase path marker → client name.
    /// </summary>
    private static readonly (string Marker, string Name)[] LauncherMarkers =
    {
        (".lunarclient", "Lunar Client"),
        (@"\lunar client", "Lunar Client"),
        ("badlion", "Badlion Client"),
        (@"\.feather\", "Feather Client")
    };

    /// <summary>Known package prefixes for tweakClasses (well-known production clients).</summary>
    private static readonly string[] KnownTweakClassPrefixes =
    {
        "net.minecraftforge.", "cpw.mods.", "optifine.", "com.mumfrey.liteloader.",
        "net.minecraft.launchwrapper.", "org.spongepowered.", "net.labymod.",
        "com.moonsworth.", "net.badlion.", "club.sk1er.", "gg.essential.",
        "net.fabricmc.", "org.quiltmc.", "shadersmod.", "customskinloader.",
        "zone.rong.", "com.cleanroommc.", "top.outlands.", "io.github.zekerzhayard.",
        "cc.polyfrost.", "org.polyfrost.", "net.hypixel.", "com.replaymod.",
        "de.johni0702.", "me.guichaguri.betterfps.", "org.dimdev.", "net.neoforged."
    };

    /// <summary>Agent file names that are legitimate in a normal Minecraft Java install (not flagged).</summary>
    private static readonly string[] BenignAgentNames = { "authlib-injector" };

    /// <summary>The C:\Users\&lt;name&gt;\ prefix of a path (removed before matching or sharing).</summary>
    private static readonly Regex UserProfileRegex = new(
        @"[A-Za-z]:[\\/]+Users[\\/]+[^\\/;""]+[\\/]+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Session token / username in Minecraft program arguments (redacted before display).</summary>
    private static readonly Regex SecretRegex = new(
        @"(?<key>--(?:accessToken|session|password|proxyPass|clientId|xuid))(?<sep>\s+|=)(?<value>""[^""]*""|\S+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Analyzes a command line string from <c>Win32_Process.CommandLine</c>.</summary>
    public static JvmArgAnalysis Analyze(string commandLine, bool hasExecutable = true)
        => AnalyzeTokens(Tokenize(commandLine), hasExecutable);

    /// <summary>
    /// Analyzes a JVM argument file (<c>@file</c>). The file has no executable token;
    /// its contents are analyzed as if they were the entries of a command line.
    /// </summary>
    public static JvmArgAnalysis AnalyzeArgFile(string content)
        => AnalyzeTokens(TokenizeArgFile(content), hasExecutable: false);

    /// <summary>Analyzes a token list that has already been split (first token = path to java.exe if hasExecutable is true).</summary>
    public static JvmArgAnalysis AnalyzeTokens(IReadOnlyList<string> tokens, bool hasExecutable)
    {
        JvmArgAnalysis result = new();
        // Tokens keeps every token, including the executable, because ApplyLauncherContext
        // searches all of them.
        result.Tokens.AddRange(tokens);

        int index = 0;
        // With an empty list no executable is set and both loops are skipped, giving an empty
        // result.
        if (hasExecutable && tokens.Count > 0)
        {
            result.Executable = tokens[0];
            index = 1;
        }

        while (index < tokens.Count)
        {
            string token = tokens[index++];
            // Empty tokens come from an empty quoted pair such as "" and carry no option.
            if (token.Length == 0)
                continue;

            // Argument file: a token starting with '@'. The WMI CommandLine carries no
            // shell quoting, so it is always treated as an argument file.
            if (token[0] == '@' && token.Length > 1)
            {
                result.JvmOptions.Add(token);
                // A "@@" token is only kept in JvmOptions; ArgFiles receives just single-'@'
                // paths, without the '@'. The file itself is not read here.
                if (token[1] != '@') // @@path = literal begining file name
                    result.ArgFiles.Add(token[1..]);
                continue;
            }

            // The main class token is consumed (index already advanced), so it is not repeated in
            // ProgramArguments.
            if (token[0] != '-')
            {
                // First non-option token: main class (java style) or JAR path.
                result.MainClass = token;
                break;
            }

            result.JvmOptions.Add(token);
            bool optionsEnded = false;
            switch (token)
            {
                case "-jar":
                    // A trailing -jar with no path still ends option parsing; JarPath then stays
                    // unset.
                    if (index < tokens.Count)
                        result.JarPath = tokens[index++];
                    optionsEnded = true;
                    break;
                case "-m" or "--module":
                    if (index < tokens.Count)
                        result.MainModule = tokens[index++];
                    optionsEnded = true;
                    break;
                default:
                {
                    // The inline form ends options exactly like "-m" and "--module", because
                    // everything after the main module belongs to the program.
                    if (token.StartsWith("--module=", StringComparison.Ordinal))
                    {
                        result.MainModule = token["--module=".Length..];
                        optionsEnded = true;
                        break;
                    }

                    // Without consuming the value here, a value such as
                    // "java.base/java.lang=ALL-UNNAMED" does not start with '-' and would end
                    // option parsing as MainClass. When the option is the last token, nothing is
                    // consumed and the loop ends normally.
                    if (SeparateValueOptions.Contains(token))
                    {
                        if (index >= tokens.Count)
                            break;
                        string value = tokens[index++];
                        result.JvmOptions.Add(value);
                        // Only classpath values are split into ClassPath; module path and other
                        // values are just recorded as options.
                        if (token is "-cp" or "-classpath" or "--class-path")
                            AddClassPath(result, value);
                        break;
                    }

                    InspectOption(result, token);
                    break;
                }
            }

            if (optionsEnded)
                break;
        }

        // The remaining tokens are program arguments.
        while (index < tokens.Count)
            result.ProgramArguments.Add(tokens[index++]);

        // Launcher context runs last because it rewrites flags already added from both JVM options
        // and program arguments.
        InspectProgramArguments(result);
        ApplyLauncherContext(result);
        return result;
    }

    /// <summary>
    /// Tokenizes a command line by Windows rules (used by CommandLineToArgvW):
    /// whitespace splits tokens, <c>"</c> groups them, <c>\</c> + <c>"</c> gives a literal <c>"</c>,
    /// and <c>""</c> inside a quoted value gives a literal <c>"</c>.
    /// </summary>
    public static IReadOnlyList<string> Tokenize(string commandLine)
    {
        List<string> result = new();
        // Null or whitespace-only input yields an empty list.
        if (string.IsNullOrWhiteSpace(commandLine))
            return result;

        string text = commandLine;
        StringBuilder current = new();
        bool inQuotes = false;
        bool tokenStarted = false;

        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];

            if (c == '\\')
            {
                // Count the consecutive backslashes.
                int start = i;
                while (i < text.Length && text[i] == '\\')
                    i++;
                int count = i - start;

                // Backslashes only escape when a quote follows. Example: three backslashes then a
                // quote give one backslash and a literal quote; four backslashes then a quote give
                // two backslashes, and the quote is left at i so the next pass toggles quoting.
                if (i < text.Length && text[i] == '"')
                {
                    // Half of the backslashes are literal; an odd number causes the quote to stay literal.
                    current.Append('\\', count / 2);
                    // With an even count, i is not advanced, so the quote is handled by the quote
                    // branch below on the next iteration.
                    if (count % 2 == 1)
                    {
                        current.Append('"');
                        i++;
                    }
                }
                else
                {
                    // Not followed by a quote: the backslashes are literal (Windows keeps them).
                    current.Append('\\', count);
                }
                tokenStarted = true;
                continue;
            }

            if (c == '"')
            {
                // Outside quotes a doubled quote toggles twice and yields an empty token, which
                // AnalyzeTokens skips; only inside quotes does it produce a literal quote.
                if (inQuotes && i + 1 < text.Length && text[i + 1] == '"')
                {
                    current.Append('"');
                    i += 2;
                    continue;
                }
                inQuotes = !inQuotes;
                tokenStarted = true;
                i++;
                continue;
            }

            // Whitespace inside quotes stays in the current token.
            if (!inQuotes && (c == ' ' || c == '\t' || c == '\r' || c == '\n'))
            {
                if (tokenStarted)
                {
                    result.Add(current.ToString());
                    current.Clear();
                    tokenStarted = false;
                }
                i++;
                continue;
            }

            current.Append(c);
            tokenStarted = true;
            i++;
        }

        if (tokenStarted)
            result.Add(current.ToString());

        return result;
    }

    /// <summary>
    /// Tokenizes the content of a JVM argument file (<c>java @argfile</c> /
    /// <c>@file</c>): tokens are separated by whitespace outside of <c>"</c> / <c>'</c> quotes;
    /// characters within quotes are literal (contained spaces are preserved). Inside quotes,
    /// <c>\</c> + newline joins the two lines, and the escapes
    /// <c>\n</c> <c>\t</c> <c>\r</c> <c>\f</c> are decoded.
    /// <c>#</c> at the start of a token begins a comment until the end of the line.
    /// </summary>
    public static IReadOnlyList<string> TokenizeArgFile(string content)
    {
        List<string> result = new();
        // Null or empty content yields an empty list.
        if (string.IsNullOrEmpty(content))
            return result;

        StringBuilder current = new();
        bool tokenStarted = false;
        char quote = '\0';

        for (int i = 0; i < content.Length; i++)
        {
            char c = content[i];

            if (quote != '\0')
            {
                // A backslash as the very last character is not an escape; it falls through and is
                // appended literally.
                if (c == '\\' && i + 1 < content.Length)
                {
                    char next = content[++i];
                    switch (next)
                    {
                        case '\n':
                            break; // escaped newline
                        case 'n': current.Append('\n'); break;
                        case 'r': current.Append('\r'); break;
                        case 't': current.Append('\t'); break;
                        case 'f': current.Append('\f'); break;
                        // An escaped CRLF is skipped as a whole, so Windows line endings join
                        // lines like a bare LF does.
                        case '\r':
                            if (i + 1 < content.Length && content[i + 1] == '\n')
                                i++;
                            break;
                        default: current.Append(next); break; // \" \' \\ → literal character
                    }
                    continue;
                }
                if (c == quote)
                {
                    quote = '\0';
                    continue;
                }
                current.Append(c);
                continue;
            }

            // A quote next to text joins the same token. Example: a"b c" gives the single token
            // "ab c".
            if (c == '"' || c == '\'')
            {
                quote = c;
                tokenStarted = true; // an empty quoted string ('') is still a token
                continue;
            }

            // '#' only starts a comment at the beginning of a token; inside a token it is kept
            // literally. The loop stops on the '\n', which the for-loop then steps over.
            if (c == '#' && !tokenStarted)
            {
                while (i < content.Length && content[i] != '\n')
                    i++;
                continue;
            }

            if (char.IsWhiteSpace(c))
            {
                if (tokenStarted)
                {
                    result.Add(current.ToString());
                    current.Clear();
                    tokenStarted = false;
                }
                continue;
            }

            // Outside quotes backslashes have no escape meaning and are kept as typed.
            current.Append(c);
            tokenStarted = true;
        }

        // An unterminated quote keeps the rest of the content in the final token.
        if (tokenStarted)
            result.Add(current.ToString());
        return result;
    }

    /// <summary>Removes the <c>C:\Users\&lt;name&gt;\</c> prefix of user-profile paths.</summary>
    public static string StripUserProfiles(string? text)
        => string.IsNullOrEmpty(text) ? "" : UserProfileRegex.Replace(text, "");

    /// <summary>
    /// Redacts session token / username values from program arguments
    /// (so a Minecraft session and the account's access token are not shared in the report).
    /// </summary>
    public static string RedactSecrets(string? commandLine)
        => string.IsNullOrEmpty(commandLine)
            ? ""
            : SecretRegex.Replace(commandLine, m => m.Groups["key"].Value + m.Groups["sep"].Value + "<gizlendi>");

    /// <summary>Returns the name of a known launcher directory in the path, or null.</summary>
    public static string? KnownLauncher(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return null;

        // The profile prefix is removed first so a user name cannot match a marker. Markers are
        // lowercase with backslashes, so the path is lower-cased and '/' is turned into '\' before
        // matching.
        string normalized = StripUserProfiles(path).Replace('/', '\\').ToLowerInvariant();
        // The first matching marker wins, so the array order decides the reported name.
        foreach ((string marker, string name) in LauncherMarkers)
        {
            if (normalized.Contains(marker, StringComparison.Ordinal))
                return name;
        }
        return null;
    }

    /// <summary>True when the path is inside a known launcher install directory.</summary>
    public static bool IsKnownLauncherPath(string? path) => KnownLauncher(path) != null;

    /// <summary>True when the tweakClass matches a known production client / mod loader prefix.</summary>
    public static bool IsKnownTweakClass(string? tweakClass)
    {
        if (string.IsNullOrWhiteSpace(tweakClass))
            return false;

        foreach (string prefix in KnownTweakClassPrefixes)
        {
            // The match is case-sensitive, and every prefix ends with '.', so only whole package
            // names match.
            if (tweakClass.StartsWith(prefix, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    private static void AddClassPath(JvmArgAnalysis result, string value)
    {
        // Only ';' separates entries, with blanks and spaces dropped. Example: "a.jar;;b.jar "
        // gives "a.jar" and "b.jar".
        foreach (string segment in value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            result.ClassPath.Add(segment);
    }

    private static bool StartsWith(string token, string prefix)
        => token.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

    private static string FileNameOf(string path)
    {
        // Trailing separators are trimmed first, so "C:\x\agents\" gives "agents" and
        // "C:\x\agent.jar" gives "agent.jar".
        string trimmed = path.TrimEnd('\\', '/');
        int sep = trimmed.LastIndexOfAny(new[] { '\\', '/' });
        return sep < 0 ? trimmed : trimmed[(sep + 1)..];
    }

    /// <summary>
    /// Splits an option body at the first '=' into (left, right?).
    /// If there is no '=', returns the whole body as left and null as the right value.
    /// </summary>
    private static (string Left, string? Right) SplitAtEquals(string body)
    {
        // Only the first '=' splits. Example: "k=a=b" gives key "k" and value "a=b".
        int eq = body.IndexOf('=');
        return eq < 0 ? (body, null) : (body[..eq], body[(eq + 1)..]);
    }

    private static void InspectOption(JvmArgAnalysis result, string token)
    {
        // -javaagent:path[=options]
        if (StartsWith(token, "-javaagent:"))
        {
            (string agentJar, _) = SplitAtEquals(token["-javaagent:".Length..]);
            string? launcher = KnownLauncher(agentJar);
            string agentName = FileNameOf(agentJar);
            // The benign match is a case-insensitive substring test on the file name only, not on
            // the directory.
            bool benignName = BenignAgentNames.Any(n => agentName.Contains(n, StringComparison.OrdinalIgnoreCase));

            string description = "JVM -javaagent ile başlatılmış. Java agent'lar Instrumentation API üzerinden " +
                                 "oyun sınıflarını yükleme anında değiştirebilir; hile istemcileri ve enjektörler tarafından yaygın kullanılır.";
            if (launcher != null)
                description += $" Ajan bilinen bir launcher dizininde ({launcher}); yine de içeriği doğrulanmalı.";
            if (benignName)
                description += " Dosya adı authlib-injector (üçüncü taraf kimlik doğrulama ajanı) ile uyuşuyor.";

            // A known launcher directory or a benign name lowers the rating to Medium; any other
            // agent is High.
            result.Flags.Add(new JvmFlag(JvmFlagKind.JavaAgent,
                launcher != null || benignName ? Severity.Medium : Severity.High,
                token,
                string.IsNullOrEmpty(agentJar) ? null : agentJar,
                "Java agent yüklü: " + agentName,
                description));
            return;
        }

        // -agentlib:name[=options]
        if (StartsWith(token, "-agentlib:"))
        {
            (string libName, _) = SplitAtEquals(token["-agentlib:".Length..]);
            // JDWP loaded through -agentlib is reported as a debugger flag rather than a native
            // agent.
            if (libName.Equals("jdwp", StringComparison.OrdinalIgnoreCase))
            {
                AddJdwp(result, token, "-agentlib:jdwp");
                return;
            }
            result.Flags.Add(new JvmFlag(JvmFlagKind.AgentLib, Severity.High, token, null,
                "Yerel JVMTI ajanı: " + libName,
                "JVM yerel bir ajan kütüphanesiyle (-agentlib) başlatılmış. JVMTI ajanları sınıfları yeniden tanımlayabilir " +
                "ve oyun belleğine tam erişir."));
            return;
        }

        // -agentpath:path[=options]
        if (StartsWith(token, "-agentpath:"))
        {
            (string libPath, _) = SplitAtEquals(token["-agentpath:".Length..]);
            result.Flags.Add(new JvmFlag(JvmFlagKind.AgentPath, Severity.High, token,
                string.IsNullOrEmpty(libPath) ? null : libPath,
                "Yerel JVMTI ajanı (yol): " + FileNameOf(libPath),
                "JVM tam yolu verilen yerel bir ajan DLL'i ile (-agentpath) başlatılmış. JVMTI ajanları sınıfları yeniden tanımlayabilir " +
                "ve oyun belleğine tam erişir."));
            return;
        }

        // legacy -Xrunjdwp:... and -Xrun<libname>[:options]
        if (StartsWith(token, "-Xrunjdwp"))
        {
            AddJdwp(result, token, "-Xrunjdwp");
            return;
        }
        if (token.StartsWith("-Xrun", StringComparison.Ordinal) && token.Length > "-Xrun".Length)
        {
            (string libName, _) = SplitAtEquals(token["-Xrun".Length..]);
            libName = libName.TrimEnd(':');
            int colon = libName.IndexOf(':');
            if (colon >= 0)
                libName = libName[..colon];
            result.Flags.Add(new JvmFlag(JvmFlagKind.AgentLib, Severity.High, token, null,
                "Yerel JVMTI ajanı: " + libName,
                "JVM eski biçimli -Xrun seçeneğiyle yerel bir ajan kütüphanesi yüklüyor."));
            return;
        }

        // -Xdebug
        if (token.Equals("-Xdebug", StringComparison.OrdinalIgnoreCase))
        {
            result.Flags.Add(new JvmFlag(JvmFlagKind.XDebug, Severity.High, token, null,
                "JVM hata ayıklama modu (-Xdebug)",
                "JVM hata ayıklama desteğiyle başlatılmış; bir debugger çalışma anında oyun sınıflarını ve belleğini değiştirebilir."));
            return;
        }

        // -Xbootclasspath[:..]  -Xbootclasspath/a: -Xbootclasspath/p:
        if (StartsWith(token, "-Xbootclasspath"))
        {
            string rest = token["-Xbootclasspath".Length..];
            string form = "-Xbootclasspath";
            string classPathValue;
            // "/a:" and "/p:" are checked before the plain form; otherwise the leading ':' of
            // "-Xbootclasspath:" is removed.
            if (rest.StartsWith("/a:", StringComparison.OrdinalIgnoreCase))
            {
                form += "/a";
                classPathValue = rest[3..];
            }
            else if (rest.StartsWith("/p:", StringComparison.OrdinalIgnoreCase))
            {
                form += "/p";
                classPathValue = rest[3..];
            }
            else
            {
                classPathValue = rest.TrimStart(':');
            }

            // Only the first boot classpath entry is reported as the path; it is null when the
            // value is empty.
            string? jar = classPathValue.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                        .FirstOrDefault();
            result.Flags.Add(new JvmFlag(JvmFlagKind.BootClassPath, Severity.High, token, jar,
                "Bootstrap classpath değiştirilmiş (" + form + ")",
                "Çekirdek sınıf yoluna jar eklenmiş. Bootstrap classpath'teki sınıflar doğrulanmaz; JDK ve oyun sınıflarını ezmek için kullanılabilir."));
            return;
        }

        // -noverify, -Xverify:none and bytecode verification disabled forms
        if (token.Equals("-noverify", StringComparison.OrdinalIgnoreCase)
            || token.Equals("-Xverify:none", StringComparison.OrdinalIgnoreCase)
            || token.Equals("-XX:-BytecodeVerificationRemote", StringComparison.OrdinalIgnoreCase)
            || token.Equals("-XX:-BytecodeVerificationLocal", StringComparison.OrdinalIgnoreCase))
        {
            result.Flags.Add(new JvmFlag(JvmFlagKind.NoVerify, Severity.Medium, token, null,
                "Bytecode doğrulaması kapalı (" + token + ")",
                "JVM sınıf doğrulayıcısı devre dışı. Bozuk/obfuscate edilmiş ya da çalışma anında yamalanmış sınıfların yüklenmesine izin verir."));
            return;
        }

        // Attach mechanism disabled
        if (token.Equals("-XX:+DisableAttachMechanism", StringComparison.OrdinalIgnoreCase))
        {
            result.Flags.Add(new JvmFlag(JvmFlagKind.DisableAttachMechanism, Severity.Medium, token, null,
                "Attach mekanizması kapalı (-XX:+DisableAttachMechanism)",
                "JVM'e dışarıdan bağlanmayı (jcmd/jstack ve inceleme araçları) engeller; incelemeden gizlenmek için kullanılabilir."));
            return;
        }

        // Dynamic agent loading enabled
        if (token.Equals("-XX:+EnableDynamicAgentLoading", StringComparison.OrdinalIgnoreCase))
        {
            result.Flags.Add(new JvmFlag(JvmFlagKind.EnableDynamicAgentLoading, Severity.Medium, token, null,
                "Dinamik agent yükleme açık (-XX:+EnableDynamicAgentLoading)",
                "Çalışan JVM'e sonradan agent yüklenmesine uyarısız izin verilmiş; çalışma anında enjeksiyon için hazırlık olabilir."));
            return;
        }

        // attach listener started at startup (low signal)
        if (token.Equals("-XX:+StartAttachListener", StringComparison.OrdinalIgnoreCase))
        {
            result.Flags.Add(new JvmFlag(JvmFlagKind.StartAttachListener, Severity.Low, token, null,
                "Attach dinleyicisi açılışta etkin (-XX:+StartAttachListener)",
                "JVM, Attach API bağlantılarını açılıştan itibaren dinliyor."));
            return;
        }

        // HotSwap agent loading, class redefinition
        if (token.Equals("-XX:+AllowEnhancedClassRedefinition", StringComparison.OrdinalIgnoreCase)
            || StartsWith(token, "-XX:HotswapAgent"))
        {
            result.Flags.Add(new JvmFlag(JvmFlagKind.HotSwap, Severity.Low, token, null,
                "Gelişmiş sınıf yeniden tanımlama / HotSwap (" + token + ")",
                "Çalışma anında sınıfların yapısal olarak değiştirilmesine izin veren geliştirici seçeneği."));
            return;
        }

        // -D properties value
        if (token.StartsWith("-D", StringComparison.Ordinal) && token.Length > 2)
        {
            (string key, string? value) = SplitAtEquals(token[2..]);
            result.SystemProperties[key] = value ?? "";
            InspectProperty(result, token, key, value ?? "");
        }

        // --class-path= (long form put in JVM options)
        if (token.StartsWith("--class-path=", StringComparison.Ordinal))
            AddClassPath(result, token["--class-path=".Length..]);
    }

    private static void AddJdwp(JvmArgAnalysis result, string token, string form)
    {
        result.Flags.Add(new JvmFlag(JvmFlagKind.Jdwp, Severity.High, token, null,
            "JDWP hata ayıklayıcı etkin (" + form + ")",
            "JVM uzaktan hata ayıklamaya (JDWP) açık başlatılmış; bağlanan bir debugger oyun sınıflarını ve belleğini çalışma anında değiştirebilir."));
    }

    private static void InspectProperty(JvmArgAnalysis result, string token, string key, string value)
    {
        switch (key)
        {
            // A bare "-Djdk.attach.allowAttachSelf" counts as enabled, as does "true" in any case.
            case "jdk.attach.allowAttachSelf" when value.Length == 0
                || value.Equals("true", StringComparison.OrdinalIgnoreCase):
                result.Flags.Add(new JvmFlag(JvmFlagKind.AllowAttachSelf, Severity.Medium, token, null,
                    "Kendi kendine attach izni (-Djdk.attach.allowAttachSelf)",
                    "JVM'in kendi sürecine Attach API ile bağlanıp agent yüklemesine izin verilmiş; mod/jar içinden çalışma anında enstrümantasyon yapılabilir."));
                break;

            case "java.system.class.loader":
                result.Flags.Add(new JvmFlag(JvmFlagKind.CustomClassLoader, Severity.Low, token, null,
                    "Özel sistem sınıf yükleyicisi: " + value,
                    "Varsayılan sistem sınıf yükleyicisi değiştirilmiş; tüm oyun sınıfları bu yükleyiciden geçer."));
                break;

            case "java.class.path":
                AddClassPath(result, value);
                break;

            case "fabric.addMods":
                // Only the first listed path is attached to the flag; the message covers the whole
                // value.
                string firstPath = value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                        .FirstOrDefault() ?? "";
                result.Flags.Add(new JvmFlag(JvmFlagKind.FabricAddMods, Severity.Medium, token,
                    firstPath.Length == 0 ? null : firstPath,
                    "Fabric'e mods klasörü dışından mod ekleniyor (-Dfabric.addMods)",
                    "Mod jar'ı mods klasörüne konmadan komut satırından yükleniyor; mods klasörü incelemesinden kaçmak için kullanılabilir."));
                break;

            case "fml.coreMods.load":
                result.Flags.Add(new JvmFlag(JvmFlagKind.LegacyCoreMod, Severity.Medium, token, null,
                    "Komut satırından coremod yükleniyor: " + value,
                    "Forge coremod'u komut satırıyla zorla yükleniyor; coremod'lar oyun sınıflarını yükleme anında dönüştürür."));
                break;
        }
    }

    private static void InspectProgramArguments(JvmArgAnalysis result)
    {
        List<string> args = result.ProgramArguments;
        for (int i = 0; i < args.Count; i++)
        {
            string key;
            string? value;
            if (args[i].Equals("--tweakClass", StringComparison.Ordinal))
            {
                key = "--tweakClass";
                // A trailing "--tweakClass" with no value, or a blank value, is skipped.
                value = i + 1 < args.Count ? args[i + 1] : null;
            }
            else if (args[i].StartsWith("--tweakClass=", StringComparison.Ordinal))
            {
                key = "--tweakClass";
                value = args[i]["--tweakClass=".Length..];
            }
            else
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(value))
                continue;

            result.TweakClasses.Add(value);
            if (!IsKnownTweakClass(value))
            {
                result.Flags.Add(new JvmFlag(JvmFlagKind.UnknownTweakClass, Severity.Medium,
                    key + " " + value, null,
                    "Bilinmeyen tweakClass: " + value,
                    "LaunchWrapper tweaker'ı bilinen meşru yükleyiciler (Forge, OptiFine, LiteLoader, Mixin, Essential...) listesinde değil. " +
                    "Tweaker'lar oyun sınıflarını yükleme anında dönüştürür; 1.8.x hile istemcilerinin tipik yükleme yoludur."));
            }
        }
    }

    /// <summary>
    /// When a token of the command line lies in a known launcher directory (<c>..\.lunarclient\...</c>
    /// or similar), the launcher is recorded; a disabled attach mechanism is then rated lower,
    /// as that client uses the option for its own protection.
    /// </summary>
    private static void ApplyLauncherContext(JvmArgAnalysis result)
    {
        // All tokens are searched, including the executable path, and the first launcher found is
        // kept.
        foreach (string token in result.Tokens)
        {
            string? launcher = KnownLauncher(token);
            if (launcher != null)
            {
                result.LauncherContext = launcher;
                break;
            }
        }

        if (result.LauncherContext == null)
            return;

        for (int i = 0; i < result.Flags.Count; i++)
        {
            JvmFlag flag = result.Flags[i];
            // Only DisableAttachMechanism is downgraded here. JavaAgent severity already depends
            // on the agent's own path.
            if (flag.Kind == JvmFlagKind.DisableAttachMechanism)
            {
                result.Flags[i] = flag with
                {
                    Severity = Severity.Low,
                    Description = flag.Description + " Komut satırı " + result.LauncherContext + " istemcisine ait; bu istemci seçeneği kendi korumaları için kullanır."
                };
            }
        }
    }
}
