using Vallevan.Core.Modules;

namespace Vallevan.Core.Engine;

/// <summary>Bir modülün sağlık puanından düşürdüğü pay.</summary>
/// <param name="ModuleId">Hangi modülden.</param>
/// <param name="ModuleName">Tabloda gösterilen ad.</param>
/// <param name="Worst">O modülde bulunan en ağır bulgu.</param>
/// <param name="Points">Kaç puan yediği.</param>
public sealed record HealthDeduction(string ModuleId, string ModuleName, Severity Worst, int Points);
