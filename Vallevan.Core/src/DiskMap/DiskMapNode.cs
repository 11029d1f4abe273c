namespace Vallevan.Core.DiskMap;

/// <summary>
/// Taranan dizin ağacının düğümü. Dosyalar ayrı düğüm olarak değil, dizinin
/// <see cref="OwnBytes"/>’ına eklenir — büyük ağaçlarda düğüm sayısı dosya
/// sayısıyla orantılı şişmesin diye.
/// </summary>
public sealed class DiskMapNode
{
    private List<DiskMapNode>? _children;
    private readonly string? _rootPath;

    private DiskMapNode(string name, DiskMapNode? parent, string? rootPath)
    {
        Name = name;
        Parent = parent;
        _rootPath = rootPath;
    }

    public static DiskMapNode CreateRoot(string fullPath)
    {
        var path = DiskPath.TrimEnd(fullPath);
        return new DiskMapNode(DiskPath.DisplayName(path), null, path);
    }

    public string Name { get; }
    public DiskMapNode? Parent { get; private set; }
    public bool IsRoot => _rootPath is not null;

    /// <summary>Kökte saklanan yol; alt düğümlerde üst yolla birleştirilir.</summary>
    public string FullPath => _rootPath ?? DiskPath.Join(Parent?.FullPath ?? "", Name);

    /// <summary>Toplam boyut (alt dizinler de dahil).</summary>
    public long Bytes { get; private set; }

    /// <summary>Toplam dosya sayısı.</summary>
    public long FileCount { get; private set; }

    public int FolderCount { get; private set; }

    /// <summary>Doğrudan bu dizinde, alt dizinlerdekiler hariç.</summary>
    public long OwnBytes { get; private set; }
    public int OwnFileCount { get; private set; }

    /// <summary>
    /// Erişilemediği için boyutu eksik hesaplanan dizin — "küçük görünüyor ama
    /// içeride bir Docker volume'ü var" yalanını engeller.
    /// </summary>
    public bool IsUnreadable { get; private set; }

    /// <summary>Toplam erişilemeyen alt dizin sayısı.</summary>
    public int UnreadableCount { get; private set; }

    /// <summary>Boyuta göre azalan sırada.</summary>
    public IReadOnlyList<DiskMapNode> Children => _children ?? (IReadOnlyList<DiskMapNode>)[];
    public bool HasChildren => _children is { Count: > 0 };

    public int Depth { get { var d = 0; for (var n = Parent; n is not null; n = n.Parent) d++; return d; } }

    /// <summary>Gezinti çubuğu için: kökten bulunduğu yere yol.</summary>
    public IReadOnlyList<DiskMapNode> PathFromRoot()
    {
        var chain = new List<DiskMapNode>();
        for (DiskMapNode? n = this; n is not null; n = n.Parent) chain.Add(n);
        chain.Reverse();
        return chain;
    }

    public DiskMapNode AddFolder(string name)
    {
        var child = new DiskMapNode(name, this, null);
        (_children ??= []).Add(child);
        return child;
    }

    public void AddFiles(long bytes, int count)
    {
        OwnBytes += bytes;
        OwnFileCount += count;
    }

    public void MarkUnreadable() => IsUnreadable = true;

    public bool Contains(DiskMapNode other)
    {
        for (DiskMapNode? n = other; n is not null; n = n.Parent)
            if (ReferenceEquals(n, this)) return true;
        return false;
    }

    public DiskMapNode? FindChild(string name)
    {
        if (_children is null) return null;
        var comparison = DiskPath.Comparison;
        foreach (var child in _children)
            if (string.Equals(child.Name, name, comparison)) return child;
        return null;
    }

    /// <summary>
    /// Alt dizinleri de hesaba katan toplamları kurar ve
    /// çocukları boyuta göre sıralar. Özyineleme yerine yığın kullanır —
    /// çok derin ağaçlarda yığın taşması olmasın diye.
    /// </summary>
    internal void ComputeTotals()
    {
        var stack = new Stack<(DiskMapNode Node, bool Expanded)>();
        stack.Push((this, false));
        while (stack.Count > 0)
        {
            var (node, expanded) = stack.Pop();
            if (!expanded)
            {
                stack.Push((node, true));
                if (node._children is not null)
                    foreach (var child in node._children) stack.Push((child, false));
                continue;
            }

            var bytes = node.OwnBytes;
            long files = node.OwnFileCount;
            var folders = 0;
            var unreadable = node.IsUnreadable ? 1 : 0;
            if (node._children is not null)
            {
                foreach (var child in node._children)
                {
                    bytes += child.Bytes;
                    files += child.FileCount;
                    folders += 1 + child.FolderCount;
                    unreadable += child.UnreadableCount;
                }
                node._children.Sort(BySizeDescending);
                node._children.TrimExcess();
            }
            node.Bytes = bytes;
            node.FileCount = files;
            node.FolderCount = folders;
            node.UnreadableCount = unreadable;
        }
    }

    /// <summary>
    /// Silme/taşıma sonrası istatistikleri ve üst dizinlerin toplamlarını düzeltir.
    /// </summary>
    internal void RemoveChild(DiskMapNode child)
    {
        if (_children is null || !_children.Remove(child)) return;
        child.Parent = null;
        AdjustUpwards(-child.Bytes, -child.FileCount, -(child.FolderCount + 1), -child.UnreadableCount);
    }

    internal void RemoveOwnFile(long bytes)
    {
        var removed = Math.Clamp(bytes, 0, OwnBytes);
        OwnBytes -= removed;
        OwnFileCount = Math.Max(0, OwnFileCount - 1);
        AdjustUpwards(-removed, -1, 0, 0);
    }

    private void AdjustUpwards(long bytes, long files, int folders, int unreadable)
    {
        for (var n = this; n is not null; n = n.Parent)
        {
            n.Bytes = Math.Max(0, n.Bytes + bytes);
            n.FileCount = Math.Max(0, n.FileCount + files);
            n.FolderCount = Math.Max(0, n.FolderCount + folders);
            n.UnreadableCount = Math.Max(0, n.UnreadableCount + unreadable);
            // boyut değişti; sıraması da değişmiştir.
            n.Parent?._children?.Sort(BySizeDescending);
        }
    }

    private static int BySizeDescending(DiskMapNode a, DiskMapNode b)
    {
        var compare = b.Bytes.CompareTo(a.Bytes);
        return compare != 0 ? compare : string.Compare(a.Name, b.Name, StringComparison.Ordinal);
    }

    public override string ToString() => $"{FullPath} ({Bytes} B)";
}
