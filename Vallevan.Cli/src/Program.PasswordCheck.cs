using System.Runtime.InteropServices;
using Vallevan.Core.Engine;
using Vallevan.Core.Localization;
using Vallevan.Core.Modules.Common;
using Vallevan.Core.Security;

namespace Vallevan.Cli;

internal static partial class Program
{
    /// <summary>
    /// `parola-denetle`: asks for the password without echoing it (never as an argument) and checks
    /// it with the password-check module (k-anonymity: only 5 hash characters leave the machine).
    /// Exit codes: 0 not seen, 10 seen in known leaks, 1 error, 2 usage.
    /// </summary>
    private static async Task<int> PasswordCheckAsync(CareEngine engine, List<string> args, CancellationToken ct)
    {
        if (args.Count > 0)
        {
            Console.Error.WriteLine(L.T("Kullanım: vallevan-cli parola-denetle (parola argüman olarak verilmez, sorulur)"));
            return 2;
        }
        if (engine.Platform.Modules.OfType<PasswordCheckModule>().FirstOrDefault() is not { } module)
        {
            Console.Error.WriteLine(L.T("Bu platformda parola denetimi yok."));
            return 1;
        }

        Console.WriteLine(PasswordCheckModule.WhatIsSent);
        Console.Write(L.T("Parola (ekranda görünmez): "));
        var password = ReadSecret();
        Console.WriteLine();
        try
        {
            // CheckAsync wipes the array whatever happens.
            var result = await module.CheckAsync(password, ct);
            Console.WriteLine(result.Text);
            return result.Seen ? 10 : 0;
        }
        catch (PasswordCheckException e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    /// <summary>
    /// Reads one line without echo: key by key on a terminal, char by char from redirected input.
    /// The working buffer is zeroed before it is dropped.
    /// </summary>
    private static char[] ReadSecret()
    {
        var chars = new List<char>();
        while (true)
        {
            char ch;
            if (Console.IsInputRedirected)
            {
                var read = Console.In.Read();
                if (read < 0 || read == '\n') break;
                ch = (char)read;
                if (ch == '\r') continue;
            }
            else
            {
                var key = Console.ReadKey(intercept: true);
                if (key.Key == ConsoleKey.Enter) break;
                if (key.Key == ConsoleKey.Backspace) { if (chars.Count > 0) { chars[^1] = '\0'; chars.RemoveAt(chars.Count - 1); } continue; }
                ch = key.KeyChar;
                if (ch == '\0') continue;
            }
            chars.Add(ch);
        }
        var password = chars.ToArray();
        CollectionsMarshal.AsSpan(chars).Clear();
        return password;
    }
}
