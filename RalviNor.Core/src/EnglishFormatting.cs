/*
 * Rewrites dictated English into written forms with regular expressions, in passes chosen by pack
 * and English variant, each pass taking the previous pass's output. Apply runs the shared date
 * pass first, then the medical rules, then the legal rules. Each rule embeds the shared
 * spoken-number pattern and converts the captured words through EnglishNumbers in its callback.
 * The callback returns null when the words do not resolve, which per the class summary leaves the
 * dictated text unchanged. US and other variants differ in date order, unit spelling, frequency
 * abbreviations, citation style and currency sign.
 */
using System.Text.RegularExpressions;

namespace RalviNor.Core;

    /// <summary>Text cleanup for English packs: dates, medication amounts, blood
    /// pressure, frequency abbreviations, code citations, money, percent. Every rule
    /// requires unambiguously spoken number words (EnglishNumbers); ambiguous input
    /// stays as dictated.</summary>
    public static class EnglishFormatting
    {
        /// <summary>
        /// Every callback below reads its own captures as if this pattern adds exactly one
        /// capturing group, so a group added inside it would shift all of their indexes.
        /// </summary>
        private static readonly string number = EnglishNumbers.Pattern;

        /// <summary>
        /// Dates joins these names into an alternation without IgnoreCase, so only capitalised
        /// month names such as "May" match, never "may".
        /// </summary>
        public static readonly string[] Months =
        [
            "January", "February", "March", "April", "May", "June", "July", "August",
            "September", "October", "November", "December"
        ];

        // Dose units, longest first: the spoken form, the short written form
        // and the form used outside the US (null: the unit is spelled out).
        private static readonly (string Spoken, string Written, string? Long)[] units =
        [
            ("milligrams per kilogram", "mg/kg", "mg/kg"),
            ("milligram per kilogram",  "mg/kg", "mg/kg"),
            ("micrograms", "mcg", null), ("microgram", "mcg", null),
            ("milligrams", "mg", "mg"), ("milligram", "mg", "mg"),
            ("kilograms", "kg", "kg"), ("kilogram", "kg", "kg"),
            ("grams", "g", "g"), ("gram", "g", "g"),
            ("milliliters", "mL", "mL"), ("milliliter", "mL", "mL"),
            ("millilitres", "mL", "mL"), ("millilitre", "mL", "mL"),
            ("millimoles", "mmol", "mmol"), ("millimole", "mmol", "mmol"), ("millimol", "mmol", "mmol"),
            ("millimeters of mercury", "mmHg", "mmHg"), ("millimetres of mercury", "mmHg", "mmHg")
        ];

        /// <summary>Runs every cleanup group behind its pack.</summary>
        public static string Apply(string text, IReadOnlySet<string> packages, EnglishVariant variant)
        {
            var result = text;
            // Medical and legal packs share a single date pass, which runs once even when both
            // packs are on and always before the pack-specific passes.
            if (packages.Contains("medical") || packages.Contains("legal"))
                result = Dates(result, variant);
            if (packages.Contains("medical"))
                result = Medical(result, variant);
            if (packages.Contains("legal"))
                result = Legal(result, variant);
            return result;
        }

        /// <summary>Spoken day plus month: "May twenty first" to "21 May" (international)
        /// or "May 21" (US), "first May" to "1 May"/"May 1", "October second" likewise.
        /// The day needs a month right before or right after it.</summary>
        public static string Dates(string text, EnglishVariant variant)
        {
            var monthPattern = "(" + string.Join("|", Months) + ")";
            // For day 21 and "May", the US variant yields "May 21" and every other variant yields
            // "21 May".
            string DayAndMonth(int day, string name) => variant == EnglishVariant.Us ? $"{name} {day}" : $"{day} {name}";

            // Day first: "twenty first of May", "twenty-first of May".
            var result = Rx.Replace(
                $@"(?<![\p{{L}}])(?:[Tt]he\s+)?((?:twenty|thirty)[\s-](?:first|second|third|fourth|fifth|sixth|seventh|eighth|ninth)|\d{{1,2}}(?:st|nd|rd|th)|[a-z]+)\s+(?:of\s+)?{monthPattern}(?![\p{{L}}])",
                text, groups =>
                {
                    // The catch-all [a-z]+ alternative lets any lowercase word before a month
                    // match, and Ordinal turns down words that are not ordinals. For example, "the
                    // twenty-first of May" gives "21 May", and the leading "the" and "of" are
                    // consumed.
                    if (EnglishNumbers.Ordinal(groups[1]) is not { } day) return null;
                    return DayAndMonth(day, groups[2]);
                }, RegexOptions.CultureInvariant);

            // Month first: "May twenty-first", "May the first".
            result = Rx.Replace(
                $@"(?<![\p{{L}}]){monthPattern}\s+(?:the\s+)?((?:twenty|thirty)[\s-](?:first|second|third|fourth|fifth|sixth|seventh|eighth|ninth)|\d{{1,2}}(?:st|nd|rd|th)|[a-z]+)(?![\p{{L}}])",
                result, groups =>
                {
                    // Here "the" is matched only in lower case, unlike the day-first pass. With
                    // "October second", group 1 is the month and group 2 the day, giving "October
                    // 2" in US form.
                    if (EnglishNumbers.Ordinal(groups[2]) is not { } day) return null;
                    return DayAndMonth(day, groups[1]);
                }, RegexOptions.CultureInvariant);

            return result;
        }

        // Frequency abbreviations per tone: BID vs BD, TID vs TDS, QID vs QDS;
        // at bedtime (QHS) only in the US form.
        private static (string Spoken, string Written)[] Frequencies(EnglishVariant variant) =>
            variant == EnglishVariant.Us
                ? [("p r n", "PRN"), ("b i d", "BID"), ("t i d", "TID"), ("q i d", "QID"), ("q h s", "QHS")]
                : [("p r n", "PRN"), ("b d", "BD"), ("t d s", "TDS"), ("q d s", "QDS")];

        /// <summary>Medication amounts, blood pressure readings and frequency
        /// expressions, in the tone of the locale (mcg against micrograms,
        /// BID against BD).</summary>
        public static string Medical(string text, EnglishVariant variant)
        {
            var result = text;

            // A dose: number plus a known unit ("two milligrams", "250 mcg").
            string names = string.Join("|", units.Select(u => Regex.Escape(u.Spoken).Replace(@"\ ", @"\s+")));
            // The alternation keeps the array's longest-first order because regex takes the first
            // alternative that fits: otherwise "milligrams" would win and leave "per kilogram"
            // behind. The lookbehind keeps a match from starting inside a number such as "1.5" or
            // "2,000".
            result = Rx.Replace(
                $@"(?<![\p{{L}}\p{{N}}.,]){number}\s+({names})(?![\p{{L}}])",
                result, groups =>
                {
                    if (EnglishNumbers.Value(groups[1]) is not { } digits) return null;
                    // Whitespace is collapsed and the unit lowercased so that "Milligrams  per
                    // kilogram" finds the exact Spoken entry.
                    var spoken = Rx.Replace(@"\s+", groups[2], " ", false, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).ToLowerInvariant();
                    // When no entry matches, FirstOrDefault yields the default tuple with a null
                    // Spoken, which the property pattern rejects.
                    if (units.FirstOrDefault(u => u.Spoken == spoken) is not { Spoken: not null } unit) return null;
                    // Outside the US, only the microgram units lack a Long form and are spelled
                    // out, with the singular chosen by value: "1 microgram", "2 micrograms". In US
                    // form they become "2 mcg".
                    var written = variant != EnglishVariant.Us
                        ? unit.Long ?? (digits == "1" ? "microgram" : "micrograms")
                        : unit.Written;
                    return $"{digits} {written}";
                }, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            // Blood pressure: BP or blood pressure, number over number.
            result = Rx.Replace(
                $@"(?<![\p{{L}}])(BP|blood pressure)\s+(?:of\s+|is\s+|was\s+)?{number}\s*(?:over|/)\s*{number}(?:\s*mmHg)?(?![\p{{L}}\p{{N}}])",
                result, groups =>
                {
                    // Both readings must resolve. Any "of", "is" or "was", and a dictated "mmHg",
                    // are consumed, so for readings 120 and 80 the output is "BP 120/80 mmHg",
                    // with the label kept in its dictated case and the unit never doubled.
                    if (EnglishNumbers.Value(groups[2]) is not { } systolic) return null;
                    if (EnglishNumbers.Value(groups[3]) is not { } diastolic) return null;
                    return $"{groups[1]} {systolic}/{diastolic} mmHg";
                }, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            // Two to six capitals followed by a spoken number.
            result = Rx.Replace(
                $@"(?<![\p{{L}}])([A-Z]{{2,6}})\s+{number}(?![\p{{L}}\p{{N}}])",
                result, groups =>
                {
                    // Only a spelled number qualifies, so an already-written "ICU 4" is left
                    // alone. The capitals are matched case-sensitively, and Parse must give a
                    // positive value, so zero is declined.
                    if (groups[2].Length == 0 || !char.IsLetter(groups[2][0])) return null;
                    if (EnglishNumbers.Parse(groups[2]) is not { } digits || digits <= 0) return null;
                    return $"{groups[1]} {digits}";
                }, RegexOptions.CultureInvariant);

            // Frequency with the tone's abbreviation, dots optional.
            var frequencies = Frequencies(variant);
            for (var i = 0; i < frequencies.Length; i++)
            {
                (var spoken, var written) = frequencies[i];
                // Letters are joined by a dot with optional spaces or by whitespace, so "b i d",
                // "b.i.d." and "B. I. D." all match, while an unseparated "bd" does not.
                var pattern = string.Join(@"(?:\.\s*|\s+)", spoken.Split(' '));
                result = Rx.Replace($@"(?<![\p{{L}}]){pattern}\.?(?![\p{{L}}])", result, _ => written,
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }
            return result;
        }

        /// <summary>Code citations, rules, neutral citations, currency and percent, in
        /// the tone of the locale: "42 U.S.C. § 1983", "Rule 12(b)(6)" or
        /// "[2023] EWCA Civ 147"; "$5,000,000" against "£5,000,000".</summary>
        public static string Legal(string text, EnglishVariant variant)
        {
            var result = text;

            // US text gets code citations, rules and dollars, and other variants get neutral
            // citations and pounds. Percent applies to both.
            if (variant == EnglishVariant.Us)
            {
                // Code citation: title, U.S.C. or C.F.R., section sign and section.
                result = Rx.Replace(
                    $@"(?<![\p{{L}}\p{{N}}]){number}\s+(U\.?\s?S\.?\s?C\.?|C\.?\s?F\.?\s?R\.?)(?![\p{{L}}])\s*(sections?|§§?)\s+{number}(\s+(?:and\s+following|et\s+seq\.?))?(?![\p{{L}}\p{{N}}])",
                    result, groups =>
                    {
                        if (EnglishNumbers.Value(groups[1]) is not { } title) return null;
                        if (EnglishNumbers.Value(groups[4]) is not { } section) return null;
                        // Any captured code starting with U becomes "U.S.C."; anything else
                        // becomes "C.F.R.".
                        var code = groups[2].ToUpperInvariant().StartsWith('U') ? "U.S.C." : "C.F.R.";
                        // A plural "sections", a dictated "§§" or an "and following"/"et seq" tail
                        // gives the double sign. With title 42 and section 1983 that reads "42
                        // U.S.C. §§ 1983 et seq.", and without these it reads "42 U.S.C. § 1983".
                        var mark = groups[3].ToLowerInvariant() == "sections" || groups[3] == "§§" || groups[5].Length > 0 ? "§§" : "§";
                        return $"{title} {code} {mark} {section}{(groups[5].Length == 0 ? "" : " et seq.")}";
                    }, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

                // Rule of procedure, subsections in brackets.
                result = Rx.Replace(
                    $@"(?<![\p{{L}}])([Rr]ule)\s+{number}((?:\s+(?:[a-z]|\d{{1,2}}|one|two|three|four|five|six|seven|eight|nine|ten))+)(?![\p{{L}}\p{{N}}])",
                    result, groups =>
                    {
                        var rule = EnglishNumbers.Value(groups[2]);
                        if (rule is null) return null;
                        // Each subsection token that is a single letter stays as it is, and any
                        // other token goes through Value, keeping the word if it does not resolve.
                        // With values 12 and 6, "Rule twelve b six" becomes "Rule 12(b)(6)".
                        var parts = groups[3].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                        // A lone trailing "a" is declined because it equally reads as the article.
                        if (parts is ["a"]) return null;
                        var sub = parts.Select(part => part.Length == 1 && char.IsLetter(part[0])
                            ? part
                            : EnglishNumbers.Value(part) ?? part);
                        return $"{groups[1]} {rule}{string.Concat(sub.Select(w => $"({w})"))}";
                    }, RegexOptions.CultureInvariant);
                // This pass handles the compact written form, so "Rule 12b6" becomes "Rule
                // 12(b)(6)" with letters lowercased. The first pass puts a bracket right after the
                // number, so this pattern does not match its output again.
                result = Rx.Replace(
                    $@"(?<![\p{{L}}])([Rr]ule)\s+(\d{{1,3}})((?:[A-Za-z]|\d{{1,2}})*[A-Za-z](?:\d{{1,2}})?)(?![\p{{L}}\p{{N}}])",
                    result, groups =>
                    {
                        var parts = Rx.Get(@"[A-Za-z]|\d+", RegexOptions.CultureInvariant).Matches(groups[3])
                            .Select(m => m.Value).ToArray();
                        if (!parts.Any(p => char.IsLetter(p[0]))) return null;
                        return $"{groups[1]} {groups[2]}{string.Concat(parts.Select(p => $"({p.ToLowerInvariant()})"))}";
                    }, RegexOptions.CultureInvariant);

                // The lookbehind includes "$", so "$5 dollars" is not prefixed twice. In the
                // template the first "$" is a literal sign before Grouped's output, for example
                // "$5,000,000".
                result = Rx.Replace(
                    $@"(?<![\p{{L}}\p{{N}}$.,]){number}\s+(?:dollars?|USD)(?![\p{{L}}])",
                    result, groups =>
                    {
                        if (EnglishNumbers.Value(groups[1]) is not { } digits) return null;
                        return $"${Grouped(digits)}";
                    }, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }
            else
            {
                // Neutral citation: [2023] EWCA Civ 147, brackets around the year optional.
                result = Rx.Replace(
                    $@"(?<![\p{{L}}\p{{N}}])\[?{number}\]?\s+(U\s?K\s?S\s?C|U\s?K\s?H\s?L|U\s?K\s?P\s?C|E\s?W\s?C\s?A\s+(?:Civ|Crim)|E\s?W\s?H\s?C|E\s?W\s?F\s?C|U\s?K\s?U\s?T)\s+{number}(?![\p{{L}}\p{{N}}])",
                    result, groups =>
                    {
                        // The year must resolve to plain digits between 1990 and 2099; a sign,
                        // separators or a decimal fail the parse.
                        if (EnglishNumbers.Value(groups[1]) is not { } year || !int.TryParse(year,
                            System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture,
                            out var parsedYear) || parsedYear is < 1990 or > 2099)
                        {
                            return null;
                        }
                        if (EnglishNumbers.Value(groups[3]) is not { } caseNumber
                            || !int.TryParse(caseNumber, System.Globalization.NumberStyles.None,
                                System.Globalization.CultureInfo.InvariantCulture, out _))
                        {
                            return null;
                        }
                        // Spaces are removed and the court uppercased, then the Civ and Crim
                        // divisions get their spacing and case back. With year 2023 and case 147,
                        // "ewca civ" yields "[2023] EWCA Civ 147", and the brackets are added
                        // whether or not they were dictated.
                        var court = groups[2].Replace(" ", "").ToUpperInvariant();
                        if (court.StartsWith("EWCACIV", StringComparison.Ordinal)) court = "EWCA Civ";
                        else if (court.StartsWith("EWCACRIM", StringComparison.Ordinal)) court = "EWCA Crim";
                        return $"[{year}] {court} {caseNumber}";
                    }, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

                // The "£" in the lookbehind likewise stops a written "£5 pounds" from gaining a
                // second sign.
                result = Rx.Replace(
                    $@"(?<![\p{{L}}\p{{N}}£.,]){number}\s+(?:pounds?(?:\s+sterling)?|GBP)(?![\p{{L}}])",
                    result, groups =>
                    {
                        if (EnglishNumbers.Value(groups[1]) is not { } digits) return null;
                        return $"£{Grouped(digits)}";
                    }, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            }

            // The pattern allows no space before "percent" and also accepts "per cent". The digits
            // are never grouped, so 1500 gives "1500%".
            result = Rx.Replace($@"(?<![\p{{L}}\p{{N}}.,]){number}\s*(?:percent|per\s+cent)(?![\p{{L}}])", result, groups =>
            {
                if (EnglishNumbers.Value(groups[1]) is not { } digits) return null;
                return $"{digits}%";
            }, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            return result;
        }

        /// <summary>
        /// Only whole numbers of four or more digits that fit an int are grouped, and the
        /// separators always come from en-US, so "5000000" gives "5,000,000" behind "$" or "£".
        /// Values such as "999", "12.50" and anything past int.MaxValue come back unchanged.
        /// </summary>
        private static string Grouped(string value)
        {
            if (value.Contains('.') || value.Length < 4 ||
                !int.TryParse(value, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var number))
            {
                return value;
            }
            return number.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("en-US"));
        }
    }
