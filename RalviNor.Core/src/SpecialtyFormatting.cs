using System.Globalization;
using System.Text.RegularExpressions;

namespace RalviNor.Core;

/// <summary>
/// Spoken special phrases to written notation. The conventions follow medical
/// and legal German practice, which this writes rather than transcribes.
/// </summary>
public static class SpecialtyFormatting
{
	// A number: digits, or a spelled figure: "zwei", "drei", "hundertzweiundvierzig",
	// possibly with decimals ("zwei Komma zwei fünf").
	private const string Number = @"(\d+(?:,\d+)?|[a-zäöüß]+(?:\s+[Kk]omma\s+(?:\d+|[a-zäöüß]+(?:\s+[a-zäöüß]+)?))?)";

	/// <summary>Applies the enabled specialty packages. English text goes to the
	/// English formatting; other languages remain unchanged.</summary>
	public static string Apply(
		string text,
		IReadOnlySet<string> packages,
		string language = "de",
		EnglishVariant variant = EnglishVariant.Us
	)
	{
		// English text never reaches the German rules. Package checks for English are done inside
		// EnglishFormatting.
		if (language == "en")
		{
			return EnglishFormatting.Apply(text, packages, variant);
		}

		if (language != "de")
		{
			return text;
		}

		var result = text;
		// Dates run before Medical and Legal. Their rules would otherwise read a spelled day
		// number as an amount, a dose or a section.
		if (packages.Contains("medical") || packages.Contains("legal"))
		{
			result = Dates(result);
		}

		if (packages.Contains("medical"))
		{
			result = Medical(result);
		}

		if (packages.Contains("legal"))
		{
			result = Legal(result);
		}

		return result;
	}

	/// <summary>Numbers and months that occur more often in the written text than
	/// in what was dictated. Figures dictated digit by digit and found again in the
	/// written text are left out of both counts.</summary>
	public static IReadOnlyList<string> AddedDetails(string output, string source, string language = "de")
	{
		var (dictated, written) = DetailCounts(output, source, language);
		return
		[
			.. written.Where(entry => entry.Value > dictated.GetValueOrDefault(entry.Key))
				.Select(entry => entry.Key)
				.Order(StringComparer.Ordinal),
		];
	}

	/// <summary>Spoken details which are missing from the written text, except those
	/// the dictation itself corrected.</summary>
	public static IReadOnlyList<string> DroppedDetails(string output, string source, string language = "de")
	{
		var corrected = Details(source, language).Where(d => d.Corrected).Select(d => d.Detail).ToHashSet();
		var (dictated, written) = DetailCounts(output, source, language);
		return
		[
			.. dictated
				.Where(entry =>
					entry.Value > written.GetValueOrDefault(entry.Key) && !corrected.Contains(entry.Key)
				)
				.Select(entry => entry.Key)
				.Order(StringComparer.Ordinal),
		];
	}

	private static (Dictionary<string, int> dictated, Dictionary<string, int> written) DetailCounts(
		string output,
		string source,
		string language
	)
	{
		Dictionary<string, int> Counted(string text) =>
			Details(text, language)
				.GroupBy(m => m.Detail)
				.ToDictionary(group => group.Key, group => group.Count());
		// Subtraction floors at zero. A run can account for more items than its text holds once
		// earlier matches have been removed.
		void Remove(Dictionary<string, int> counts, Dictionary<string, int> total)
		{
			foreach (var (figure, n) in counts)
			{
				total[figure] = Math.Max(0, total.GetValueOrDefault(figure) - n);
			}
		}
		var dictated = Counted(source);
		var written = Counted(output);
		// Output positions already claimed by one spoken-digit run cannot also serve a later run.
		// Two dictations of "4 2" need two written "42"s.
		var owned = new HashSet<int>();
		foreach (var run in SpokenDigits.Runs(source))
		{
			if (SpokenDigits.Figure(run.Digits, output, owned) is (var start, var end, var positions))
			{
				owned.UnionWith(positions);
				// A matched run is removed from the dictated counts and its written counterpart
				// from the written counts. "vier zwei" against "42" then reports neither "4", "2"
				// nor "42".
				Remove(Counted(source[run.Start..run.End]), dictated);
				Remove(Counted(output[start..end]), written);
			}
		}
		return (dictated, written);
	}

	private static IEnumerable<(string Detail, bool Corrected)> Details(string text, string language)
	{
		var english = language == "en";
		var words = Str.LettersAndNumbers(text);
		if (english)
		{
			// "two hundred and thirty-three" stays one item even when something in it
			// goes unconverted — otherwise every leftover word reads as added.
			words = EnglishNumberRuns(words);
		}
		for (var index = 0; index < words.Length; index++)
		{
			var word = words[index];
			var lower = word.ToLowerInvariant();
			string detail;
			// A number too long for a long becomes "-1". All such values count as one and the same
			// detail.
			if (word.All(char.IsNumber))
			{
				// Leading zeros are formatting, not data: "07308" and "7308" name the
				// same postcode; "42" and "034" do not.
				detail = (long.TryParse(word, NumberStyles.None, CultureInfo.InvariantCulture, out var digits) ? digits : -1).ToString(CultureInfo.InvariantCulture);
			}
			else
			{
				// Articles are skipped only in German. Otherwise "eine Tablette" would report a
				// dictated "1" that the written "eine" never shows.
				if (!english && articles.Contains(lower))
				{
					continue; // "ein/eine" is an article while it is a word of its own
				}
				if ((english ? EnglishNumbers.Parse(lower) ?? EnglishNumbers.Ordinal(lower) : GermanNumbers.Parse(lower) ?? GermanNumbers.Ordinal(lower)) is { } value)
				{
					detail = value.ToString(CultureInfo.InvariantCulture);
				}
				else
				{
					var month = Array.IndexOf(months, word);
					if (month >= 0)
					{
						detail = months[month];
					}
					else
					{
						var englishMonth = Array.IndexOf(EnglishFormatting.Months, word);
						if (englishMonth < 0)
						{
							continue;
						}
						// An English month name counts as its German counterpart at the same
						// index. This relies on both arrays starting Januar/January in the same
						// order.
						detail = months[englishMonth];
					}
				}
			}
			// A detail counts as corrected when a correction word appears within the next six
			// words. Only the dropped list uses this flag.
			var following = words.Skip(index + 1).Take(6).Select(w => w.ToLowerInvariant());
			yield return (detail, following.Any((english ? englishCorrections : corrections).Contains));
		}
	}

	/// <summary>
	/// Regroups dictated English words into maximal runs of number words, so one
	/// spoken number is one item. An "and" stays inside a run only while a number
	/// word follows it.
	/// </summary>
	private static string[] EnglishNumberRuns(string[] words)
	{
		var result = new List<string>();
		var run = new List<string>();
		// A trailing "and" ("two hundred and thirty-three, and") is part of the
		// written text, not of the large number it would otherwise be read as.
		void Flush()
		{
			var withheld = 0;
			// Trailing "and"s are split off and re-emitted as separate words after the run. "one
			// and" stays "one" plus "and".
			while (run.Count > 0 && run[^1] == "and")
			{
				run.RemoveAt(run.Count - 1);
				withheld++;
			}
			if (run.Count > 0)
			{
				result.Add(string.Join(" ", run));
			}
			result.AddRange(Enumerable.Repeat("and", withheld));
			run.Clear();
		}
		foreach (var word in words)
		{
			var lower = word.ToLowerInvariant();
			// An "and" joins a run only after a number word has started it. A leading "and" stays
			// an ordinary word.
			if (IsEnglishNumberWord(lower) || (lower == "and" && run.Count > 0))
			{
				run.Add(lower);
				continue;
			}
			Flush();
			result.Add(word);
		}
		Flush();
		return [.. result];
	}

	private static bool IsEnglishNumberWord(string word) =>
		EnglishNumbers.Units.ContainsKey(word) || EnglishNumbers.Teens.ContainsKey(word)
		|| EnglishNumbers.Tens.ContainsKey(word) || word is "hundred" or "thousand";

	private static readonly HashSet<string> articles = ["ein", "eine", "einen", "einem", "einer", "eines"];

	/// <summary>Corrections and hedges a dictation names when it replaces what it
	/// just said. Looked for among the six following words, enough to cover
	/// "ja nein, pardon ich meine".</summary>
	private static readonly HashSet<string> corrections =
	[
		"nein", "sorry", "moment", "korrektur", "korrigiere", "quatsch", "meine", "pardon", "no", "actually",
		"mean", "wait",
	];

	// In English, "sorry" corrects what was just said while "no" is an answer
	// ("no, no thank you"); hedges and corrections remain.
	private static readonly HashSet<string> englishCorrections =
	["sorry", "actually", "mean", "wait", "correction", "scratch", "rather", "pardon"];

	private static readonly string[] months =
	[
		"Januar", "Februar", "März", "April", "Mai", "Juni", "Juli", "August", "September", "Oktober", "November",
		"Dezember", "Jänner",
	];

	/// <summary>Written date notation: clauses ("am einundzwanzigsten März") become
	/// "am 21. März", ranges ("vom fünften bis zum zwölften Mai") become
	/// "vom 5. bis zum 12. Mai". The detached ordinal needs
	/// "am/vom/zum/bis zum/seit dem/ab dem" in front and stands before punctuation
	/// or a lowercase word only, so "der Prämisse" and "zum Zeitpunkt" keep their
	/// words.</summary>
	public static string Dates(string text)
	{
		// This local shadows the field for the patterns below. Every other use here reaches the
		// array through the class name.
		var months = "(" + string.Join("|", SpecialtyFormatting.months) + ")";
		// Ranges run first. The simple rule would otherwise turn only the second day ("zwölften
		// Mai") into a date and leave "fünften bis zum" half written.
		var afterRange = Rx.Replace(
			@"(?<![\p{L}])([a-zäöüß]+)\s+bis\s+(?:zum\s+)?([a-zäöüß]+)\s+" + months + @"(?![\p{L}])",
			text,
			groups =>
			{
				// Both ends must be ordinals. "Mitte bis Ende Mai" returns null, which keeps the
				// match unchanged.
				if (GermanNumbers.Ordinal(groups[1]) is null || GermanNumbers.Ordinal(groups[2]) is null)
				{
					return null;
				}
				return
					$"{GermanNumbers.Ordinal(groups[1])}. "
					+ $"{(groups[0].Contains("bis zum", StringComparison.OrdinalIgnoreCase) ? "bis zum" : "bis")} "
					+ $"{GermanNumbers.Ordinal(groups[2])}. {groups[3]}";
			},
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
		);
		var afterSimple = Rx.Replace(
			@"(?<![\p{L}])([a-zäöüß]+)\s+" + months + @"(?![\p{L}])",
			afterRange,
			groups => GermanNumbers.Ordinal(groups[1]) is { } day ? $"{day}. {groups[2]}" : null,
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
		);
		// This match is case-sensitive, unlike the two above. The following-lowercase condition is
		// what separates "am dritten," from "zum Zeitpunkt".
		return Rx.Replace(
			@"(?<![\p{L}])([Aa]m|[Vv]om|[Zz]um|[Bb]is zum|[Ss]eit dem|[Aa]b dem)\s+"
				+ @"([a-zäöüßA-ZÄÖÜ][a-zäöüß]+)(?=\s*(?:[,.;:!?]|$)|\s+\p{Ll})",
			afterSimple,
			groups => GermanNumbers.Ordinal(groups[2]) is { } day ? $"{groups[1]} {day}." : null,
			RegexOptions.CultureInvariant
		);
	}

	/// <summary>Medical notation: spoken amounts with units ("zwei Komma fünf
	/// Milligramm" becomes "2,5 mg"), dosage schemes ("1-0-1"), blood pressure
	/// ("Blutdruck 130/85 mmHg"), spelled numbers after upper-case abbreviations,
	/// and "Z. n." and "V. a.".</summary>
	public static string Medical(string text)
	{
		// The unit rule comes first so that "zwei Komma fünf Milligramm" is already "2,5 mg". The
		// dosage patterns then never see "Komma" or spelled decimals.
		var result = text;
		// The longer unit first: "Milligramm pro Kilogramm" must not end at "Milligramm".
		var units = string.Join("|", medicalUnits.Select(u => Regex.Escape(u.Spoken).Replace(@"\ ", @"\s+")));
		// The number as spoken: "36,5", or spelled with "Komma" for the decimal comma.
		result = Rx.Replace(
			@"(?<![\p{L}\p{N}])" + Number + @"\s+(" + units + @")(?![\p{L}])",
			result,
			groups =>
			{
				if (GermanNumbers.Value(groups[1]) is not { } number)
				{
					return null;
				}
				var spoken = Rx.Replace(@"\s+", groups[2], " ", false, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).ToLowerInvariant();
				// Matching compares spoken forms with whitespace collapsed and lower-cased. Line
				// breaks inside "Milligramm pro Kilogramm" still find "mg/kg".
				var (measure, abbreviation) = medicalUnits.FirstOrDefault(u => u.Spoken.ToLowerInvariant() == spoken);
				return abbreviation is not null ? $"{number} {abbreviation}" : null;
			},
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
		);

		result = Rx.Replace(
			// Three or four parts: "1-0-1" and "1-1-1-0" alike.
			@"(?<![\p{L}\p{N},])(\d|null|eins|ein|zwei|drei|vier|halb|\u00bd)\s*(?:-|–|minus|Strich)\s*(\d|null|eins|ein|zwei|drei|vier|halb|\u00bd)\s*(?:-|–|minus|Strich)\s*(\d|null|eins|ein|zwei|drei|vier|halb|\u00bd)(?:\s*(?:-|–|minus|Strich)\s*(\d|null|eins|ein|zwei|drei|vier|halb|\u00bd))?(?![\p{L}\p{N}])",
			result,
			dash => Dosage(dash[1..]),
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
		);
		// This runs after the dashed form, so "eins minus null minus eins" is already "1-0-1" and
		// is not reread here.
		result = Rx.Replace(
			// A dose spoken with pauses only when every part is a word and one of them
			// is "null": "eins null eins", but not "drei vier fünf".
			@"(?<![\p{L}\p{N}])(\d|null|eins|ein|zwei|drei|vier|halb|\u00bd)\s+(\d|null|eins|ein|zwei|drei|vier|halb|\u00bd)\s+(\d|null|eins|ein|zwei|drei|vier|halb|\u00bd)(?:\s+(\d|null|eins|ein|zwei|drei|vier|halb|\u00bd))?(?![\p{L}\p{N}])",
			result,
			spaces =>
			{
				var parts = spaces[1..].Where(p => p.Length > 0).ToArray();
				// Digits ("3 4 5") or number words without "null" ("drei vier fünf") are left as
				// they are. Only word sequences containing "null" become doses.
				if (!parts.Any(p => p.ToLowerInvariant() == "null")
					|| !parts.All(p => char.IsLetter(p[0])))
				{
					return null;
				}
				return Dosage(parts);
			},
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
		);
		// A dose run together after a unit or drug form: "Tabletten 101" becomes
		// "Tabletten 1-0-1".
		result = Rx.Replace(
			@"(?<![\p{L}])(mg|µg|g|ml|I\.E\.|Tabletten?|Tbl\.|Hub|Hübe|Tropfen)\s+([0-3])([0-3])([0-3])([0-3])?(?![\p{N}]|[,.]\p{N})",
			result,
			single => single[1] + " " + string.Join("-", single[2..].Where(g => g.Length > 0)),
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
		);

		// A blood pressure is not a written out division: "Blutdruck 130 zu 85" and
		// "130/85" are the same reading of the same two numbers.
		result = Rx.Replace(
			@"(?<![\p{L}])(Blutdruck|RR)\s+(?:von\s+|bei\s+)?" + Number + @"\s*(?:zu|/|:)\s*" + Number + @"(?:\s*mmHg)?(?![\p{L}\p{N}])",
			result,
			groups =>
			{
				if (GermanNumbers.Value(groups[2]) is not { } systolic || GermanNumbers.Value(groups[3]) is not { } diastolic)
				{
					return null;
				}
				return $"{groups[1]} {systolic}/{diastolic} mmHg";
			},
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
		);

		// A spelled number after an upper-case abbreviation becomes digits:
		// "EKG zwölf" becomes "EKG 12".
		result = Rx.Replace(
			@"(?<![\p{L}])([A-ZÄÖÜ]{2,6})\s+([a-zäöüß]{3,})(?![\p{L}])",
			result,
			groups =>
			{
				// IgnoreCase lets "[A-ZÄÖÜ]" match lowercase too. This check keeps "am zwölf" or
				// "Um drei" from passing as an abbreviation.
				if (groups[1] != groups[1].ToUpperInvariant()
					|| GermanNumbers.Parse(groups[2].ToLowerInvariant()) is not { } number
					|| number <= 0)
				{
					return null;
				}
				return $"{groups[1]} {number}";
			},
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
		);

		result = Rx.Replace(
			@"(?<![\p{L}])Zustand\s+nach(?![\p{L}])",
			result,
			_ => "Z. n.",
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
		);
		return Rx.Replace(
			@"(?<![\p{L}])Verdacht\s+auf(?![\p{L}])",
			result,
			_ => "V. a.",
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
		);
	}

	/// <summary>Joins three or four dose parts with dashes, "halb" written as "½";
	/// null when a part is not a single figure.</summary>
	private static string Dosage(IEnumerable<string> parts)
	{
		var values = parts
			.Where(p => p.Length > 0)
			.Select(part =>
				part.ToLowerInvariant() switch
				{
					"halb" or "½" => "½",
					"ein" => "1",
					_ => GermanNumbers.Value(part) is { } written
						&& int.TryParse(written, out var n)
						&& n < 10
							? n.ToString(CultureInfo.InvariantCulture)
							: null,
				}
			)
			.ToArray();
		// Fewer than three usable parts is never a dosage scheme.
		if (values.Length < 3 || values.Any(v => v is null))
		{
			return null;
		}
		return string.Join("-", values);
	}

	private static readonly (string Spoken, string Abbreviation)[] medicalUnits =
	[
		("Milligramm pro Kilogramm", "mg/kg"),
		("Mikrogramm", "µg"),
		("Milligramm", "mg"),
		("Kilogramm", "kg"),
		("Gramm", "g"),
		("Milligram", "mg"),
		("Mikrogram", "µg"),
		("Milliliter", "ml"),
		("Liter", "l"),
		("internationale Einheiten", "I.E."),
		("Millimol", "mmol"),
		("Millimeter Quecksilbersäule", "mmHg"),
	];

	private static readonly (string Spoken, string Abbreviation)[] laws =
	[
		("Bürgerlichen Gesetzbuchs", "BGB"),
		("Bürgerlichen Gesetzbuches", "BGB"),
		("Bürgerliches Gesetzbuch", "BGB"),
		("Zivilprozessordnung", "ZPO"),
		("Strafgesetzbuchs", "StGB"),
		("Strafgesetzbuch", "StGB"),
		("Strafprozessordnung", "StPO"),
		("Handelsgesetzbuchs", "HGB"),
		("Handelsgesetzbuch", "HGB"),
		("Grundgesetzes", "GG"),
		("Grundgesetz", "GG"),
		("Abgabenordnung", "AO"),
		("Einkommensteuergesetzes", "EStG"),
		("Einkommensteuergesetz", "EStG"),
		("Umsatzsteuergesetzes", "UStG"),
		("Umsatzsteuergesetz", "UStG"),
		("Körperschaftsteuergesetz", "KStG"),
		("Gewerbesteuergesetz", "GewStG"),
		("Insolvenzordnung", "InsO"),
		("Verwaltungsgerichtsordnung", "VwGO"),
	];

	/// <summary>Some engines really do write the penal code as a statute code, and
	/// entries must not end up doing it.</summary>
	private static readonly Dictionary<string, string> misheardLaws = new() { ["StBG"] = "StGB" };

	private static readonly string[] lawAbbreviations =
	[
		"BGB",
		"ZPO",
		"StGB",
		"StPO",
		"HGB",
		"GG",
		"AO",
		"EStG",
		"UStG",
		"KStG",
		"GewStG",
		"InsO",
		"VwGO",
		"VwVfG",
		"AktG",
		"GmbHG",
		"FamFG",
		"GVG",
		"ArbGG",
		"KSchG",
		"BetrVG",
		"UWG",
		"BDSG",
		"DSGVO",
		"RVG",
		"GKG",
		"WEG",
		"SGB",
		"ErbStG",
		"GrEStG",
	];

	/// <summary>Legal citations in statutory notation: "Paragraph siebzehn Absatz
	/// zwei Satz eins Strafgesetzbuch" becomes "§ 17 Abs. 2 S. 1 StGB", "17 BGB"
	/// becomes "§ 17 BGB", "Artikel fünf Grundgesetz" becomes "Art. 5 GG",
	/// "Randnummer zwölf" becomes "Rn. 12", "Aktenzeichen dreizehn C
	/// einhundertzweiundvierzig Strich zwanzig" becomes "Az. 13 C 142/20";
	/// "tausend Euro" becomes "1.000 Euro", and "drei Prozent" becomes "3 %".</summary>
	public static string Legal(string text)
	{
		// Written-out statutes, their abbreviations, known mishearings and the
		// abbreviations spelled letter by letter ("S t G B").
		var lawWords = string.Join(
			"|",
			laws.Select(l => Regex.Escape(l.Spoken))
				.Concat(lawAbbreviations)
				.Concat(misheardLaws.Keys)
				.Concat(lawAbbreviations.Select(a => string.Join(@"\s", a.ToUpperInvariant().Select(c => c.ToString()))))
		);
		// The law name is optional. "Paragraph zwölf" converts without a statute, and LawSuffix
		// then returns "".
		var lawToken = @"(?:\s+(" + lawWords + "))?";

		// Plural section signs keep their sense: "§§ 134, 138 BGB" says more than
		// a singular one would.
		var result = Rx.Replace(
			@"(?<![\p{L}])(Paragra(?:f|ph)(?:en)?|§§?)\s*" + Number + @"((?:\s+(?:Absatz|Abs\.)\s+\S+|\s+(?:Satz|S\.)\s+\S+|\s+(?:Nummer|Nr\.)\s+\S+)*)(\s+(?:folgende|folgender|ff\.|f\.))?" + lawToken + @"(?![\p{L}])",
			text,
			groups =>
			{
				// A reference word followed by a non-number makes References return null. The
				// whole citation then stays unchanged rather than being cited in part.
				if (GermanNumbers.Value(groups[2]) is not { } number || References(groups[3]) is not { } refs)
				{
					return null;
				}
				var following = Str.TrimSpaces(groups[4]).ToLowerInvariant();
				var section = (groups[1].ToLowerInvariant().EndsWith("en", StringComparison.Ordinal) || groups[1] == "§§"
				               || following == "folgende" || following == "ff."
					? "§§ "
					: "§ ") + number + refs;
				if (following.Length > 0)
				{
					section += following == "folgende" || following == "ff." ? " ff." : " f.";
				}
				return section + LawSuffix(groups[5]);
			},
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
		);
		// A bare number before a law abbreviation is a section: "(17 BGB)" becomes
		// "(§ 17 BGB)". Numbers after §, Art., Abs., Nr. or S. stay, and GG, DSGVO
		// and WEG are left out.
		result = Rx.Replace(
			@"(?<![\p{L}\p{N}§./,-])(?<!§ )(?<!Art\. )(?<!Artikel )(?<!Abs\. )(?<!Absatz )(?<!Nr\. )(?<!S\. )(?<!Satz )"
				+ @"(\d+[a-z]?)\s+("
				+ string.Join("|", lawAbbreviations.Where(a => a is not ("GG" or "DSGVO" or "WEG")).Concat(misheardLaws.Keys))
				+ @")(?![\p{L}])",
			result,
			groups => $"§ {groups[1]} {Str.TrimSpaces(LawSuffix(groups[2]))}",
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
		);

		result = Rx.Replace(
			@"(?<![\p{L}])(?:Artikel|Art\.)\s+" + Number + @"((?:\s+(?:Absatz|Abs\.)\s+\S+|\s+(?:Satz|S\.)\s+\S+|\s+(?:Nummer|Nr\.)\s+\S+)*)" + lawToken + @"(?![\p{L}])",
			result,
			groups =>
			{
				if (GermanNumbers.Value(groups[1]) is not { } number || References(groups[2]) is not { } refs)
				{
					return null;
				}
				return "Art. " + number + refs + LawSuffix(groups[3]);
			},
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
		);

		result = Rx.Replace(
			@"(?<![\p{L}])Rand\s?[Nn]ummer\s+" + Number + @"(?![\p{L}])",
			result,
			groups => GermanNumbers.Value(groups[1]) is { } number ? "Rn. " + number : null,
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
		);

		// A spoken case number: "Aktenzeichen 13 C 142 Strich 20" becomes
		// "Az. 13 C 142/20"; the year has two digits.
		result = Rx.Replace(
			@"(?<![\p{L}])Aktenzeichen\s+" + Number + @"\s+((?:[A-Za-z]\s+){0,3}[A-Za-z]|[A-Z][A-Za-z]{0,3})\s+"
				+ Number + @"\s*(?:/|Strich|Schrägstrich)?\s*" + Number + @"(?![\p{L}\p{N}])",
			result,
			groups =>
			{
				// The year must come out as exactly two digits. "zwanzig Strich neunzehnhundert"
				// is left alone rather than written as a case number with a four-digit year.
				if (GermanNumbers.Value(groups[1]) is not { } department || GermanNumbers.Value(groups[3]) is not { } serial ||
				    GermanNumbers.Value(groups[4]) is not { } year || year.Length != 2)
				{
					return null;
				}
				return $"Az. {department} {Register(groups[2].Replace(" ", ""))} {serial}/{year}";
			},
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
		);

		// Amounts in euros and cents get the thousands separator: "tausend Euro"
		// becomes "1.000 Euro".
		result = Rx.Replace(
			@"(?<![\p{L}\p{N}])" + Number + @"\s+(Euro|EUR|€|Cent)(?![\p{L}-])",
			result,
			groups => GermanNumbers.Value(groups[1]) is not { } amount ? null : Amount(amount) + " " + groups[2],
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
		);

		// The same case number with the year run into the serial: "Aktenzeichen 13 C
		// 14220" becomes "Az. 13 C 142/20".
		result = Rx.Replace(
			@"(?<![\p{L}])Aktenzeichen\s+(\d+)\s+([A-Za-z]{1,4})\s+(\d{3,6})(?![\p{L}\p{N}/])",
			result,
			groups => $"Az. {groups[1]} {Register(groups[2])} {groups[3][..^2]}/{groups[3][^2..]}",
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
		);

		result = Rx.Replace(
			@"(?<![\p{L}\p{N}])" + Number + @"\s*(?:Prozent|%)(?![\p{L}])",
			result,
			groups => GermanNumbers.Value(groups[1]) is { } number ? number + " %" : null,
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant
		);
		return result;
	}

	/// <summary>A three-letter register starting with "BV" as "Bv" plus its
	/// upper-cased last letter; single letters upper-cased; others unchanged.</summary>
	private static string Register(string letters) =>
		letters.ToUpperInvariant().StartsWith("BV", StringComparison.Ordinal) && letters.Length == 3
			? "Bv" + letters[^1..].ToUpperInvariant()
			: letters.Length == 1 ? letters.ToUpperInvariant() : letters;

	/// <summary>Digit groups for amounts: "1000" is "1.000" (convention; at four
	/// digits).</summary>
	private static string Amount(string value) =>
		value.Contains(',') || value.Length < 4 || !long.TryParse(value, NumberStyles.None,
			CultureInfo.InvariantCulture, out var number)
			? value
			: number.ToString("#,0", CultureInfo.InvariantCulture).Replace(',', '.');

	/// <summary>Section, paragraph and number references, abbreviated like "Absatz 6" becomes "Abs. 6".</summary>
	private static string References(string text)
	{
		var result = "";
		var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		// The words are read in pairs of a kind and a value. An odd trailing word is ignored, so
		// "Absatz 2 Satz" yields " Abs. 2".
		for (var index = 0; index + 1 < words.Length; index += 2)
		{
			var kind = words[index].ToLowerInvariant() switch
			{
				"absatz" or "abs." => "Abs.",
				"satz" or "s." => "S.",
				"nummer" or "nr." => "Nr.",
				_ => null,
			};
			if (kind is null || GermanNumbers.Value(words[index + 1]) is not { } number)
			{
				return null;
			}
			result += $" {kind} {number}";
		}
		return result;
	}

	/// <returns>Empty when nothing was spoken; otherwise the abbreviation with a
	/// leading space, an unknown form passing through unchanged.</returns>
	private static string LawSuffix(string spoken)
	{
		if (spoken.Length == 0)
		{
			return "";
		}
		var joined = spoken.Replace(" ", "");
		// Written-out names must match exactly in case. Abbreviations and mishearings below are
		// compared with spaces removed and case ignored, so "s t g b" finds "StGB".
		foreach (var (name, abbreviation) in laws)
		{
			if (name == spoken)
			{
				return " " + abbreviation;
			}
		}
		foreach (var abbreviation in lawAbbreviations)
		{
			if (abbreviation.ToUpperInvariant() == joined.ToUpperInvariant())
			{
				return " " + abbreviation;
			}
		}
		foreach (var (heard, correct) in misheardLaws)
		{
			if (heard.ToUpperInvariant() == joined.ToUpperInvariant())
			{
				return " " + correct;
			}
		}
		// An unknown form passes through with its spoken text. This can only happen with a name
		// that matched the regex under a different case than the table entry.
		return " " + spoken;
	}
}
