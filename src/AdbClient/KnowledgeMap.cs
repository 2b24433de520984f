/*
 * Turns the output of a package query into an ordered list of launchable apps and builds validated
 * shell strings for launching them. ExtractPackageNames pulls tokens out of the raw text with
 * TokenPattern and drops ignored tokens and repeats. BuildAppEntries then places known apps first,
 * in table order, and gives the remaining packages labels from GetDisplayName, sorted by label.
 * WrapInQuotes and BuildLaunchCommand check their inputs against regexes and return null instead
 * of a string when a check fails, so callers must test for null. All shared state is static and
 * read-only, built once when the type loads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Resources;

namespace AdbClient
{
    // A launchable app as it appears in the source lineup.
    internal sealed class AppEntry
    {
        /// <summary>
        /// Plain mutable fields with no validation; for entries built from unknown packages,
        /// DisplayName holds the package name and Label the derived title.
        /// </summary>
        internal string DisplayName, Label, ComponentName, PackageName, LaunchActivity;

        internal AppEntry(string displayName, string label, string componentName, string packageName, string launchActivity = null)
        {
            LaunchActivity = launchActivity;
            DisplayName = displayName;
            Label = label;
            PackageName = packageName;
            // With no explicit component, the name is a fixed prefix followed by the package name,
            // so ComponentName is never null when packageName is given.
            ComponentName = componentName ?? StringTable.CachedString308() + packageName;
        }
    }

    internal static class AppCatalog
    {
        internal const string ListLaunchersCommand = "cmd package query-activities --brief -a android.intent.action.MAIN -c android.intent.category.LEANBACK_LAUNCHER";
        internal const string YouTubeTvPackage = "com.google.android.youtube.tvunplugged";

        // Tokens never reported as launchable apps.
        private static readonly HashSet<string> IgnoredTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            StringTable.CachedString383(), StringTable.CachedString384(), StringTable.CachedString385()
        };

        // Known-app table. Known apps are matched by exact package name
        // (case-insensitive) and keep the order of this table.
        private static readonly AppEntry[] KnownApps = new[]
        {
            new AppEntry(StringTable.CachedString318(), StringTable.CachedString319(), null, StringTable.CachedString320(), StringTable.CachedString321()),
            new AppEntry(StringTable.CachedString322(), StringTable.CachedString323(), null, StringTable.CachedString324(), StringTable.CachedString325()),
            new AppEntry(StringTable.CachedString326(), StringTable.CachedString327(), null, StringTable.CachedString261(), StringTable.CachedString328()),
            new AppEntry(StringTable.CachedString329(), StringTable.CachedString330(), null, StringTable.CachedString331(), StringTable.CachedString332()),
            new AppEntry(StringTable.CachedString333(), StringTable.CachedString334(), null, StringTable.CachedString335(), StringTable.CachedString336()),
            new AppEntry(StringTable.CachedString337(), StringTable.CachedString338(), StringTable.CachedString339(), StringTable.CachedString340(), StringTable.CachedString341()),
            new AppEntry(StringTable.CachedString342(), StringTable.CachedString343(), StringTable.CachedString344(), StringTable.CachedString345(), StringTable.CachedString346()),
            new AppEntry(StringTable.CachedString347(), StringTable.CachedString348(), null, StringTable.CachedString349(), StringTable.CachedString350()),
            new AppEntry(StringTable.CachedString351(), StringTable.CachedString352(), null, StringTable.CachedString353(), StringTable.CachedString354()),
            new AppEntry(StringTable.CachedString355(), StringTable.CachedString356(), null, StringTable.CachedString357(), StringTable.CachedString358()),
            new AppEntry(StringTable.CachedString359(), StringTable.CachedString360(), null, StringTable.CachedString361(), null),
            new AppEntry(StringTable.CachedString362(), StringTable.CachedString363(), null, StringTable.CachedString364(), StringTable.CachedString365()),
            new AppEntry(StringTable.CachedString366(), StringTable.CachedString367(), null, StringTable.CachedString368(), StringTable.CachedString369()),
            new AppEntry(StringTable.CachedString370(), StringTable.CachedString371(), null, StringTable.CachedString372(), null),
            new AppEntry(StringTable.CachedString373(), StringTable.CachedString374(), null, StringTable.CachedString375(), null),
            new AppEntry(StringTable.CachedString376(), StringTable.CachedString377(), null, StringTable.CachedString378(), StringTable.CachedString379()),
            new AppEntry(StringTable.CachedString380(), StringTable.CachedString381(), null, StringTable.CachedString382(), null),
        };

        // Set of segments to skip when title-casing a Java package name.
        private static readonly HashSet<string> GenericSegments = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            StringTable.CachedString386(), StringTable.CachedString387(), StringTable.CachedString388(), StringTable.CachedString389(), StringTable.CachedString390(), StringTable.CachedString391(), StringTable.CachedString392(), StringTable.CachedString393(), StringTable.CachedString394(), StringTable.CachedString395(), StringTable.CachedString396(), StringTable.CachedString397(), StringTable.CachedString398(), StringTable.CachedString399(), StringTable.CachedString400(), StringTable.CachedString401(), StringTable.CachedString402(), StringTable.CachedString248()
        };

        // Regex to pull package tokens out of cmd output.
        private static readonly Regex TokenPattern = new Regex(StringTable.CachedString317(), RegexOptions.CultureInvariant);

        // Regex for valid package name
        private static readonly Regex PackagePattern = new Regex(StringTable.CachedString403(), RegexOptions.CultureInvariant);

        // Regex for valid Android component name component
        private static readonly Regex ComponentPattern = new Regex(StringTable.CachedString404(), RegexOptions.CultureInvariant);

        /// <summary>
        /// Wrap a value in quotes for the shell. Returns null if the
        /// value is invalid.
        /// </summary>
        internal static string WrapInQuotes(string value)
        {
            // A null value or one that fails ComponentPattern yields null, so unvalidated text
            // never reaches the quoted result.
            if (value == null || !ComponentPattern.IsMatch(value))
            {
                return null;
            }
            return StringTable.CachedString309() + value + StringTable.CachedString310();
        }

        /// <summary>
        /// Build a launch command from a package name and an optional
        /// activity name. Returns null if either are invalid.
        /// </summary>
        internal static string BuildLaunchCommand(string packageName, string activity)
        {
            // The package name is required and must fully pass PackagePattern, or no command is
            // built.
            if (packageName == null || !PackagePattern.IsMatch(packageName))
            {
                return null;
            }
            // The activity is optional: null means no activity part, but a non-null activity that
            // fails ComponentPattern rejects the whole command.
            if (activity != null && !ComponentPattern.IsMatch(activity))
            {
                return null;
            }
            // For package "a.b" with no activity the result is prefix + "a.b" + middle part; with
            // an activity, a separator and the activity are appended after that.
            return StringTable.CachedString311() + packageName + StringTable.CachedString312() + (activity == null ? string.Empty : StringTable.CachedString313() + activity);
        }

        /// <summary>
        /// Case-insensitive substring test against three table strings; a null text is treated as
        /// empty rather than throwing.
        /// </summary>
        internal static bool IsSupportedLauncher(string text)
        {
            string value = text ?? string.Empty;
            return value.IndexOf(StringTable.CachedString314(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf(StringTable.CachedString315(), StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf(StringTable.CachedString316(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Parse cmd output into a list of package names (deduped, in
        /// original order).
        /// </summary>
        internal static IList<string> ExtractPackageNames(string output)
        {
            // Case-insensitive, so "Com.A" and "com.a" count as one package and the first spelling
            // seen is kept.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> packages = new List<string>();
            foreach (Match match in TokenPattern.Matches(output ?? string.Empty))
            {
                // Group 1 of TokenPattern carries the package token, so the pattern must define
                // that capture group.
                string token = match.Groups[1].Value;
                // Ignored tokens are checked first and so never enter the seen set.
                if (!IgnoredTokens.Contains(token) && seen.Add(token))
                {
                    packages.Add(token);
                }
            }
            return packages;
        }

        /// <summary>
        /// Build the Source list from a parsed package name list. Known apps
        /// keep the table's order; other packages follow, sorted by a label
        /// derived from the package name.
        /// </summary>
        internal static IList<AppEntry> BuildAppEntries(IEnumerable<string> packageNames)
        {
            List<AppEntry> entries = new List<AppEntry>();
            List<AppEntry> others = new List<AppEntry>();
            // A null input is treated as empty, and repeated names collapse case-insensitively.
            HashSet<string> remaining = new HashSet<string>(packageNames ?? new string[0], StringComparer.OrdinalIgnoreCase);

            foreach (AppEntry known in KnownApps)
            {
                // Remove succeeds only when the package was reported, so each known app is added
                // at most once and is not listed again among the unknown packages.
                if (remaining.Remove(known.PackageName))
                {
                    entries.Add(known);
                }
            }

            // HashSet order is unspecified, which is why the unknown entries are sorted below.
            foreach (string packageName in remaining)
            {
                // Known-app matching above used the untrimmed names; whitespace-only names are
                // dropped here.
                string trimmed = packageName.Trim();
                if (trimmed.Length > 0)
                {
                    others.Add(new AppEntry(trimmed, GetDisplayName(trimmed), null, trimmed));
                }
            }

            // OrderBy is a stable sort, so entries with equal labels keep their set order, and all
            // of them follow the known apps.
            entries.AddRange(others.OrderBy(entry => entry.Label, StringComparer.OrdinalIgnoreCase));
            return entries;
        }

        internal static string GetDisplayName(string packageName)
        {
            // A null name becomes empty text, giving a single empty segment that fails the length
            // test.
            string[] segments = (packageName ?? string.Empty).Split(new[] { '.' });
            // Walk segments backwards, skip generic suffixes/words that don't
            // identify the app on their own.
            for (int index = segments.Length - 1; index >= 0; index--)
            {
                // Example: "com.example.my_app", where "my_app" is not generic, gives "my app" and
                // then "My App"; lowercasing first matters because ToTitleCase leaves all-caps
                // words unchanged.
                if (segments[index].Length > 1 && !GenericSegments.Contains(segments[index]))
                {
                    return CultureInfo.InvariantCulture.TextInfo.ToTitleCase(
                        segments[index].Replace('_', ' ').ToLowerInvariant());
                }
            }
            // When no segment qualifies, the original name, or null, comes back unchanged.
            return packageName;
        }
    }
}
