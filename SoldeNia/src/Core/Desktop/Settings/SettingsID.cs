/*
 * Holds the three parts of a settings key and converts implicitly with string both ways: a string
 * becomes the ID with empty prefix and suffix, and the object becomes Prefix + ID + Suffix, with
 * null staying null.
 */
namespace SoldeNia.Core.Desktop.Settings;

public class SettingsID
{
    public string ID { get; set; } = string.Empty;
    public string Prefix { get; set; } = string.Empty;
    public string Suffix { get; set; } = string.Empty;

    public SettingsID(string id)
    {
        ID = id;
    }

    public static implicit operator SettingsID(string id)
    {
        return new SettingsID(id);
    }

    public static implicit operator string(SettingsID settings)
    {
        if (settings == null)
        {
            return null;
        }

        return settings.ToString();
    }

    public override string ToString()
    {
        return Prefix + ID + Suffix;
    }
}
