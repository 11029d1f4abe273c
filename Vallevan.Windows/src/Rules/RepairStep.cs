using Vallevan.Core.Localization;
using Vallevan.Windows.Platform;

namespace Vallevan.Windows.Rules;

/// <summary>
/// One step of a repair tool. <see cref="File"/> is the program, service, folder or key the step
/// acts on; <see cref="CmdTokens"/> is the same step as cmd.exe words for the single elevated
/// script (empty for steps the script cannot do, e.g. Launch, which runs after it).
/// </summary>
public sealed record RepairStep(RepairStepKind Kind, string File, IReadOnlyList<string> Args, string Label, bool Optional = false)
{
    public RegistryRoot Root { get; init; }

    /// <summary>SetDword: the hive and key written (the key is <see cref="File"/>).</summary>
    public (RegistryRoot Root, string Key) RegistryTarget => (Root, File);

    /// <summary>RenameDirectory: the folder's new full path (Args[0] is the new name).</summary>
    public string RenameTarget => Kind == RepairStepKind.RenameDirectory
        ? WinPath.Combine(WinPath.DirectoryName(File) ?? "", Args[0]) : "";

    public IReadOnlyList<string> CmdTokens => Kind switch
    {
        RepairStepKind.Command => [File, .. Args],
        RepairStepKind.StopService => ["net", "stop", File, "/y"],
        RepairStepKind.StartService => ["net", "start", File],
        RepairStepKind.KillProcess => ["taskkill", "/f", "/im", File],
        RepairStepKind.RenameDirectory => ["rd", "/s", "/q", RenameTarget, "&", "move", "/y", File, RenameTarget],
        RepairStepKind.DeleteFiles => ["del", "/f", "/q", WinPath.Combine(File, Args[0])],
        RepairStepKind.SetDword => ["reg", "add", RegistryRootNames.Display(Root, File), "/v", Args[0], "/t", "REG_DWORD", "/d", Args[1], "/f"],
        _ => [],
    };

    public static RepairStep Command(string file, params string[] args)
        => new(RepairStepKind.Command, file, args, string.Join(' ', [file, .. args]));

    public static RepairStep StopService(string name, bool optional = false)
        => new(RepairStepKind.StopService, name, [], L.T($"{name} servisini durdur"), optional);

    public static RepairStep StartService(string name, bool optional = false)
        => new(RepairStepKind.StartService, name, [], L.T($"{name} servisini başlat"), optional);

    public static RepairStep KillProcess(string image)
        => new(RepairStepKind.KillProcess, image, [], L.T($"{image} kapat"));

    public static RepairStep Launch(string file, params string[] args)
        => new(RepairStepKind.Launch, file, args, L.T($"{file} başlat"));

    public static RepairStep RenameDirectory(string folder, string newName)
        => new(RepairStepKind.RenameDirectory, folder, [newName], L.T($"{WinPath.FileName(folder)} → {newName}"));

    public static RepairStep DeleteFiles(string folder, string pattern)
        => new(RepairStepKind.DeleteFiles, folder, [pattern], L.T($"{WinPath.Combine(folder, pattern)} sil"));

    public static RepairStep SetDword(RegistryRoot root, string key, string name, int value)
        => new(RepairStepKind.SetDword, key, [name, value.ToString(System.Globalization.CultureInfo.InvariantCulture)],
            $"{name} = {value}") { Root = root };
}
