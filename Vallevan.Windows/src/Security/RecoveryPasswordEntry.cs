namespace Vallevan.Windows.Security;

/// <summary>Tek BitLocker kurtarma parolası.</summary>
public sealed record RecoveryPasswordEntry(string Id, string Password)
{
    // Parola gizli bilgidir; metin gösterimine yazılmaz.
    public override string ToString()
        => $"{nameof(RecoveryPasswordEntry)} {{ {nameof(Id)} = {Id}, {nameof(Password)} = *** }}";
}
