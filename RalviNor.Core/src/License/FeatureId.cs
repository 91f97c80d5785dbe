/*
 * Enumerates thirty-one licensable features, spanning word and dictation limits, dictionary,
 * history, hotkeys, prompt and coding aids, medical and legal vocabulary and formatting, secrecy,
 * remote and note functions.
 */
namespace RalviNor.Core.License;

public enum FeatureId
{
    UnlimitedWords,
    LongDictation,
    QualityModel,
    CustomStyleInstructions,
    OutputLanguage,
    CommandMode,
    UnlimitedDictionary,
    DictionaryImportExport,
    Snippets,
    HistoryFull,
    CustomHotkeys,
    RepoVocabulary,
    ProjectProfiles,
    VocabPacks,
    CasingCommands,
    TerminalMode,
    PromptTranslation,
    FileTagging,
    PromptMode,
    PromptTemplates,
    CodeContextCommand,
    ProjectHistory,
    MedicalVocabulary,
    MedicalFormatting,
    LegalVocabulary,
    LegalFormatting,
    SecrecyMode,
    RemoteMode,
    NoteSummary,
    LastTextAgain,
    CleanupAgain,
}
