/*
 * The languages the launcher can show. Feed lowercases the name to pick feed.pt.json, feed.en.json
 * or feed.es.json, and GameSettings stores it the same way in launcher.ini.
 */
namespace BrataRen.Settings
{
    public enum UiLanguage
    {
        Pt,
        En,
        Es
    }
}
