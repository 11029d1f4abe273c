namespace Vallevan.Core.Explain;

/// <summary>Takes the user's name and home folder out of text that leaves Vallevan (the local AI prompt).</summary>
public sealed class PrivacyRedactor(string? userName, string? home)
{
    public static PrivacyRedactor ForCurrentUser() =>
        new(Environment.UserName, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

    public string Redact(string? text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        if (!string.IsNullOrEmpty(home) && home.Length > 1) text = text.Replace(home, "~", StringComparison.OrdinalIgnoreCase);
        if (!string.IsNullOrEmpty(userName) && userName.Length > 2) text = text.Replace(userName, "<kullanıcı>", StringComparison.OrdinalIgnoreCase);
        return text;
    }
}
