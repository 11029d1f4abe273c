using System;

namespace Vallevan.Windows.Parsing;

/// <summary>manage-bde tarafından raporlanan BitLocker anahtar koruyucusu.</summary>
/// <param name="Id">Koruyucunun kimliği.</param>
/// <param name="Type">Koruyucunun türü.</param>
public sealed record BitLockerProtector(
    string Id,
    string Type)
{
    /// <summary>true: kurtarma parolası (sayısal parola) koruyucusu.</summary>
    public bool IsRecoveryPassword =>
        Type.Equals("RecoveryPassword", StringComparison.OrdinalIgnoreCase) ||
        Type.Equals("NumericalPassword", StringComparison.OrdinalIgnoreCase) ||
        Type == "3";
}
