/*
 * One contract: from a text, report the language that dominates it.
 */
namespace RalviNor.Core;

public interface ILanguageDetector
{
    string DominantLanguage(string text);
}
