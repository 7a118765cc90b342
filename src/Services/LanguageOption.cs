/*
 * Holds a language code and its display name; ToString returns the name, which default list
 * rendering shows.
 */
using System.Windows;

namespace PriveVia.Services;

public sealed class LanguageOption
{
    public string Code { get; }
    public string Name { get; }

    public LanguageOption(string code, string name)
    {
        Code = code;
        Name = name;
    }

    public override string ToString() => Name;
}
