using Vallevan.Windows.Scanning;

namespace Vallevan.Windows.Modules;

/// <summary>What an extension action works on: the extension, its browser and the browser's executable.</summary>
public sealed record ExtensionPayload(BrowserExtension Extension, BrowserDefinition Browser, string Executable);
