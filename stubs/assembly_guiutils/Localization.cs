// Stand-in for the game's assembly assembly_guiutils: the language chosen in the game's settings.
public sealed class Localization
{
    string _language = "English";

    public static Localization instance { get; } = new Localization();

    public string GetSelectedLanguage() => _language;

    public void SetLanguage(string language) { _language = language; }
}
