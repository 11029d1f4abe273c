using Vallevan.Core.Modules;

namespace Vallevan.Core.Engine;

/// <summary>Birden fazla modül taranırken alınan ilerleme.</summary>
/// <param name="ModuleId">Hangi modülden geldi.</param>
/// <param name="Progress">O modülün çubuğu.</param>
/// <param name="ModulesDone">Bitenlerden kaçı.</param>
/// <param name="ModulesTotal">Toplam kaç modül.</param>
public sealed record EngineProgress(string ModuleId, ScanProgress Progress, int ModulesDone, int ModulesTotal);
