/*
 * Fills one InstallSnapshot in a fixed order: file roots on a thread-pool thread, then registry
 * subtrees and value-only keys, services, firewall rules and finally scheduled tasks. Every step
 * writes into the same snapshot object, and the scope's IsExcluded methods decide what each walk
 * skips. The file walk stops at MaxEntries and sets Truncated; cancellation is checked for each
 * dequeued directory or key and passes through the scheduled-task read, while any other task
 * failure leaves the task list empty.
 */
using System.Globalization;
using Vallevan.Core.Localization;
using Vallevan.Windows.Parsing;
using Vallevan.Windows.Platform;
using Vallevan.Windows.Removal;
using Microsoft.Win32;

namespace Vallevan.Windows.InstallMonitor {

    /// <summary>
    /// Takes a snapshot for Install Monitor: walks the file-system roots, registry
    /// locations, autorun values, Services, firewall rules and Scheduled Tasks
    /// described by an <see cref="InstallWatchScope"/>.
    /// </summary>
    public sealed class SnapshotCollector : IInstallSnapshotSource {
        /// <summary>
        /// Limit on stored value text; byte data is cut to half this many bytes so its hex form
        /// fits exactly.
        /// </summary>
        private const int MaxValueLength = 400;

        private readonly ISnapshotFileSystem _fs;
        private readonly IRegistry _registry;
        /// <summary>
        /// Supplies scheduled-task rows; awaited last and allowed to fail without failing the
        /// snapshot.
        /// </summary>
        private readonly Func<CancellationToken, Task<IReadOnlyList<ScheduledTaskRow>>> _tasks;
        private readonly TimeProvider _time;

        public SnapshotCollector(ISnapshotFileSystem fs, IRegistry registry,
            Func<CancellationToken, Task<IReadOnlyList<ScheduledTaskRow>>> tasks,
            TimeProvider? time = null) {
            _fs = fs;
            _registry = registry;
            _tasks = tasks;
            // Falls back to the system clock for the TakenAt stamp.
            _time = time ?? TimeProvider.System;
        }

        public async Task<InstallSnapshot> TakeAsync(InstallWatchScope scope, IProgress<string>? progress, CancellationToken ct) {
            var snapshot = new InstallSnapshot { TakenAt = _time.GetUtcNow() };

            progress?.Report(L.T("Dosyalar ve klasörler"));
            await Task.Run(() => WalkFiles(scope, snapshot, ct), ct).ConfigureAwait(false);
            // Catches a cancellation requested after the file walk ended normally, for instance
            // through the truncation exit, before registry work starts.
            ct.ThrowIfCancellationRequested();

            progress?.Report(L.T("Kayıt defteri"));
            WalkRegistry(scope, snapshot, ct);

            ReadServices(snapshot);
            ReadFirewallRules(snapshot);

            progress?.Report(L.T("Zamanlanmış görevler"));
            IReadOnlyList<ScheduledTaskRow> tasks;
            // Cancellation propagates to the caller; any other failure from the task source yields
            // an empty task list.
            try {
                tasks = await _tasks(ct).ConfigureAwait(false);
            } catch (OperationCanceledException) {
                throw;
            } catch (Exception) {
                tasks = Array.Empty<ScheduledTaskRow>(); // tasks are a bonus; not worth failing the capture over
            }
            // Rows with blank names are skipped, and TryAdd keeps the first row for a repeated
            // name.
            foreach (var task in tasks) {
                if (!string.IsNullOrWhiteSpace(task.TaskName))
                    snapshot.Tasks.TryAdd(task.TaskName, new SnapshotTask(task.TaskName, task.TaskToRun));
            }

            return snapshot;
        }

        /// <summary>
        /// Breadth-first walk per root; the entry count is shared by all roots, so MaxEntries caps
        /// the whole snapshot, not each root.
        /// </summary>
        private void WalkFiles(InstallWatchScope scope, InstallSnapshot snapshot, CancellationToken ct) {
            var total = 0;

            foreach (var root in scope.FileRoots) {
                if (scope.IsExcludedRoot(root.Path))
                    continue;

                var queue = new Queue<(string Path, int Depth)>();
                queue.Enqueue((root.Path, 1));

                while (queue.Count > 0) {
                    ct.ThrowIfCancellationRequested();
                    var (dir, depth) = queue.Dequeue();

                    foreach (var listing in _fs.List(dir)) {
                        if (scope.IsExcluded(listing.Path, root.Path))
                            continue;

                        // Checked after exclusion, so skipped entries never count; reaching the
                        // cap returns from the whole walk, leaving later roots unscanned.
                        if (total >= scope.MaxEntries) {
                            snapshot.Truncated = true;
                            return;
                        }

                        // Directories are stored with size 0 whatever the listing reports.
                        snapshot.AddFile(new FsEntry(listing.Path, listing.IsDirectory,
                            listing.IsDirectory ? 0 : listing.Size, listing.LastWriteUtc));
                        total++;

                        // Links are recorded but never descended, and a directory at depth ==
                        // root.Depth is listed by its parent but not opened.
                        if (listing is { IsDirectory: true, IsLink: false } && depth < root.Depth)
                            queue.Enqueue((listing.Path, depth + 1));
                    }
                }
            }
        }

        private void WalkRegistry(InstallWatchScope scope, InstallSnapshot snapshot, CancellationToken ct) {
            // Ids of all watch keys, used to hand a nested root over to its own watch instead of
            // walking it twice.
            var watchIds = scope.RegistryRoots.Select(r => new RegistryKeyRef(r.Root, r.Key).Id)
                .ToHashSet(StringComparer.Ordinal);

            foreach (var watch in scope.RegistryRoots) {
                var queue = new Queue<(string Key, int Depth)>();
                queue.Enqueue((watch.Key, 1));

                while (queue.Count > 0) {
                    ct.ThrowIfCancellationRequested();
                    var (key, depth) = queue.Dequeue();

                    foreach (var name in _registry.GetSubKeyNames(watch.Root, key)) {
                        var child = key + "\\" + name;
                        if (scope.IsExcludedKey(watch.Root, child, watch.Key))
                            continue;
                        if (watchIds.Contains(new RegistryKeyRef(watch.Root, child).Id))
                            continue; // is already registered as a root

                        snapshot.AddKey(watch.Root, child);

                        // Value names are read only on direct children of the watch key, e.g. each
                        // product key under Uninstall.
                        if (depth == 1) {
                            // A watch without ValueNames reads no values.
                            foreach (var valueName in watch.ValueNames ?? []) {
                                var data = ReadData(watch.Root, child, valueName);
                                if (data != null)
                                    snapshot.AddValue(new SnapshotValue(watch.Root, child, valueName, data));
                            }
                        }

                        if (depth < watch.Depth)
                            queue.Enqueue((child, depth + 1));
                    }
                }
            }

            // Value-only keys are not walked for subkeys; each named value is recorded under the
            // key itself.
            foreach (var valueKey in scope.ValueKeys) {
                foreach (var name in _registry.GetValueNames(valueKey.Root, valueKey.Key)) {
                    if (name.Length == 0)
                        continue; // shown as "(Default)"; not tracked — autorun entries sit in named values

                    var data = ReadData(valueKey.Root, valueKey.Key, name);
                    if (data != null)
                        snapshot.AddValue(new SnapshotValue(valueKey.Root, valueKey.Key, name, data));
                }
            }
        }

        /// <summary>
        /// Turns a registry value into bounded text: strings as is, multi-strings joined with "|",
        /// binary as hex, other types through invariant-culture conversion, then cut to
        /// MaxValueLength.
        /// </summary>
        private string? ReadData(RegistryRoot root, string key, string name) {
            var raw = _registry.GetValue(root, key, name);
            var text = raw switch {
                null => null,
                string s => s,
                string[] m => string.Join("|", m),
                byte[] bytes => Convert.ToHexString(bytes.AsSpan(0, Math.Min(bytes.Length, MaxValueLength / 2))),
                var other => Convert.ToString(other, CultureInfo.InvariantCulture)
            };
            if (text == null)
                return null;
            return text.Length > MaxValueLength ? text[..MaxValueLength] : text;
        }

        /// <summary>
        /// One level under the Services key; each subkey becomes a service entry with its ImagePath
        /// and DisplayName, first entry kept per name.
        /// </summary>
        private void ReadServices(InstallSnapshot snapshot) {
            const string Root = @"SYSTEM\CurrentControlSet\Services";
            foreach (var name in _registry.GetSubKeyNames(RegistryRoot.LocalMachine, Root)) {
                var key = Root + @"\" + name;
                snapshot.Services.TryAdd(name, new SnapshotService(name,
                    _registry.GetString(RegistryRoot.LocalMachine, key, "ImagePath"),
                    _registry.GetString(RegistryRoot.LocalMachine, key, "DisplayName")));
            }
        }

        /// <summary>
        /// Each value under FirewallRules is one rule; values the parser returns null for are
        /// skipped, and the first entry per value name is kept.
        /// </summary>
        private void ReadFirewallRules(InstallSnapshot snapshot) {
            const string Key = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules";
            foreach (var ruleName in _registry.GetValueNames(RegistryRoot.LocalMachine, Key)) {
                var rule = FirewallRuleParser.Parse(ruleName, _registry.GetString(RegistryRoot.LocalMachine, Key, ruleName));
                if (rule != null)
                    snapshot.FirewallRules.TryAdd(ruleName, new SnapshotFirewallRule(rule.Id, rule.Name, rule.Application));
            }
        }
    }
}
