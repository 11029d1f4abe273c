namespace Vallevan.Core.AutoCare;

/// <summary>Tur özetinde modül başına dökülüm.</summary>
/// <param name="Failed">O modülde denenip başarısız olan iş sayısı.</param>
public sealed record AutoCareModuleLine(string ModuleId, string ModuleName, int Applied, int Failed, long BytesFreed);
