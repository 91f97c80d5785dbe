namespace RalviNor.Core;

    /// <summary>Hints on the own voice for the packs; once per kind, corrects nothing,
    /// like every notice: e.g. that headings need the word "Abschnitt" in German.</summary>
    public static class PackageTips
    {
        /// <returns>The hint of this result, or null.</returns>
        public static string? For(DictationResult result, string? category,
            bool medicalRules, bool legalRules, bool remote, bool typed, Func<string, bool> once)
        {
            // Code categories and sessions without medical or legal rules never get a hint.
            if (category == "code" || (!medicalRules && !legalRules))
                return null;
            if (remote)
            {
                // In a remote session only the typing hint is possible, and only once; the heading
                // hint is never shown there.
                if (!typed || !once("tip.remote")) return null;
                return "RalviNor tippt den Text in die Sitzung. Ändern können Sie das unter Pakete.";
            }
            // Only longer texts without structure, in a document-like category, get the heading hint.
            var needsHeading = result.Document is null
                           && TextTransforms.WordCount(result.FinalText) >= 40
                           && category is "document" or "email" or "medical" or "legal";
            // once is called only when the heading hint would apply, so its single showing is not
            // used up by short or structured texts.
            if (!needsHeading || !once("tip.headings")) return null;
            var english = result.LanguageCode == "en";
            // Legal-only rules get the legal heading example; whenever medical rules are on, the
            // medical one is used.
            if (!medicalRules)
                return english
                    ? "Tipp: Auf Englisch beginnen Sie mit „section facts“ einen Abschnitt mit Überschrift."
                    : "Tipp: Mit „Abschnitt Sachverhalt“ beginnen Sie einen Abschnitt mit Überschrift.";
            // The German/English choice follows the recognised language, not the pack.
            return english
                ? "Tipp: Auf Englisch beginnen Sie mit „section assessment“ einen Abschnitt mit Überschrift."
                : "Tipp: Mit „Abschnitt Befund“ beginnen Sie einen Abschnitt mit Überschrift.";
        }
    }
