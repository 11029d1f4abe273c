namespace Vallevan.Core.Security;

/// <summary>Console secret entry into a pinned, doubling buffer that is wiped after use.
/// Enter finishes; Escape or Ctrl+C aborts the prompt and returns null.</summary>
public static class SecretPrompt
{
    public static char[]? Read(Func<ConsoleKeyInfo> readKey, int maxLength = 1024)
    {
        // Starts at 64 and doubles up to maxLength; every buffer is pinned, so growth leaves no
        // moved copies behind.
        char[] raw = PwnedPasswordRules.Pinned<char>(64);
        int n = 0;
        try
        {
            while (true)
            {
                ConsoleKeyInfo k = readKey();
                if (k.Key == ConsoleKey.Enter)
                {
                    break;
                }
                if (k.Key == ConsoleKey.Escape || (k.Key == ConsoleKey.C && k.Modifiers.HasFlag(ConsoleModifiers.Control)))
                {
                    return null; // abort the prompt — never cancel the application
                }
                if (k.Key == ConsoleKey.Backspace)
                {
                    if (n > 0)
                    {
                        // The removed character is zeroed at once rather than left past n.
                        raw[--n] = '\0';
                    }
                }
                else if (k.KeyChar != '\0' && !char.IsControl(k.KeyChar) && n != maxLength)
                {
                    // Characters past maxLength are dropped.
                    if (n == raw.Length)
                    {
                        // The old buffer is wiped before it is dropped.
                        char[] bigger = PwnedPasswordRules.Pinned<char>(Math.Min(raw.Length * 2, maxLength));
                        raw.AsSpan(0, n).CopyTo(bigger);
                        PwnedPasswordRules.Wipe(raw);
                        raw = bigger;
                    }
                    raw[n++] = k.KeyChar;
                }
            }

            // Exact-length copy owned by the caller, who must wipe it, as CheckAsync does.
            char[] result = PwnedPasswordRules.Pinned<char>(n);
            raw.AsSpan(0, n).CopyTo(result);
            return result;
        }
        finally
        {
            // Runs on every exit, including an abort and an exception from readKey.
            PwnedPasswordRules.Wipe(raw);
        }
    }
}
