namespace RalviNor.Core;

    /// <summary>Which word packs apply to a dictation language.</summary>
    public static class PackCatalog
    {
        /// <summary>The language channels of the lexicons.</summary>
        public static readonly string[] Languages = ["de", "en", "*"];

        /// <summary>The area shared by the language versions of one pack: the
        /// -en/-us/-uk suffix of a medical or legal pack is the language, not the area.</summary>
        public static string Area(string id)
        {
            // Only medical and legal packs carry a language suffix; any other id is already its
            // own area, so "coding-en" stays "coding-en".
            if (!id.StartsWith("medical-", StringComparison.Ordinal)
                && !id.StartsWith("legal-", StringComparison.Ordinal))
            {
                return id;
            }
            // The first matching suffix wins and only one is stripped: "medical-us" gives
            // "medical", "legal-uk-en" gives "legal-uk".
            foreach (var suffix in new[] { "-en", "-us", "-uk" })
                if (id.EndsWith(suffix, StringComparison.Ordinal))
                    return id[..^suffix.Length];
            return id;
        }

        /// <summary>Wrong-language words of a pack denature text just as a pack of
        /// the other language would: a fixed German word inside an English text
        /// is no correction, however specialist the pack.</summary>
        public static bool Applies(WordPack pack, string language, EnglishVariant variant) => pack.Package == "coding"
            || language switch
            {
                "de" => pack.Language == "de",
                "en" => pack.Language == "en" || pack.Language == EnglishVariants.Code(variant),
                _    => false
            };

        /// <summary>One merged lexicon per language channel, of all appliable packs.</summary>
        public static IReadOnlyDictionary<string, PackLexicon> Lexicons(IEnumerable<WordPack> packs, EnglishVariant variant)
        {
            // Materialised once because the packs are filtered again for each of the three
            // channels.
            var all = packs.ToList();
            // The "*" channel always gets an empty lexicon apart from coding packs, since Applies
            // returns false for every other language there.
            return Languages.ToDictionary(
                language => language,
                language => new PackLexicon(all.Where(p => Applies(p, language, variant))));
        }
    }
