/*
 * Builds the driver and device check list from one DriverProbe snapshot as pure logic, without
 * touching the system. Evaluate is the entry point: it runs the private builders for problem
 * devices, unsigned drivers, old drivers, the update info row and backup, and merges in rows from
 * DriverUpdateRules and RuntimeComponentRules. Each builder returns DriverCheck records with an
 * id, group, localized text, severity, an ok flag, a DriverFix and actions. Among the checks built
 * here, only the backup row carries DriverFix.ExportAll, the one fix IsSafeToAutoApply accepts.
 */
using System.Globalization;

using Vallevan.Core.Localization;
using Vallevan.Core.Modules;
using Vallevan.Core.Util;
using Vallevan.Windows.Parsing;

namespace Vallevan.Windows.Rules;

/// <summary>Kötü sürücülerin ve aygıt durumlarının saf analizi.
/// Vallevan üçüncü taraf bir sürücü veritabanı kullanmadığı için "eski sürücü" tespiti
/// <i>güncellik ipucu</i>dur ve bunu her metinde şeffaf söyler. İmzasız sürücüler ayrı bir
/// kararlılık/güvenlik riski uyarısıdır. Sürücü kuran ya da değiştiren hiçbir işlem otomatik
/// uygulanmaz; yalnız yedekleme güvenli sayılır.</summary>
public static class DriverRules
{
	/// <summary>
	/// Only this many devices get their own row; any beyond it are summarized in a single
	/// "devices-more" row.
	/// </summary>
	public const int MaxProblemDevices = 20;
	public const int MaxUnsignedDriversListed = 5;
	/// <summary>
	/// The age threshold is subtracted from the probe's Now, so "old" means older than this many
	/// whole years before the scan time.
	/// </summary>
	public const int OldDriverYears = 3;
	/// <summary>
	/// Caps only the Items list of the old-drivers row; the count in its text still reports every
	/// old driver.
	/// </summary>
	public const int MaxOldDriversListed = 30;

	/// <summary>İmzasız sürücü uyarısı her taramada yinelenir (varlığı kararlılık/güvenlik
	/// riski); "yoksay" kaydı bu kadar gün bastırır, sonra yeniden uyarır.</summary>
	public const int UnsignedDriversAcknowledgeDays = 30;

	/// <summary>
	/// Action ids carried by DriverAction entries; the rescan, scan and export actions are created
	/// with RequiresElevation set.
	/// </summary>
	public const string ActionRescanDevices = "rescan-devices";
	public const string ActionScanUpdates = "scan-updates";
	public const string ActionExport = "export-drivers";
	public const string ActionOpenBackups = "open-backups";

	/// <summary>
	/// These targets are passed as the third DriverAction argument, for the Device Manager and
	/// optional-updates actions.
	/// </summary>
	public const string DeviceManagerTarget = "devmgmt.msc";
	public const string OptionalUpdatesTarget = "ms-settings:windowsupdate-optionalupdates";

	/// <summary>Yedek klasörü adı her zaman İnvaryant kültürle ve sabit biçimle üretilir.</summary>
	public const string BackupFolderFormat = "yyyyMMdd-HHmm";

	/// <summary>
	/// Group labels are properties, so L.T runs on every read and follows the current language
	/// instead of being fixed at type load.
	/// </summary>
	public static string GroupDevices => L.T("Aygıtlar");
	public static string GroupDrivers => L.T("Sürücüler");
	public static string GroupUpdates => L.T("Güncellemeler");
	public static string GroupBackup => L.T("Yedek");

	/// <summary>
	/// Appended to the device, unsigned, old-driver, update and backup texts.
	/// </summary>
	public static string NoDatabaseNote => L.T(
		"Vallevan üçüncü taraf sürücü veritabanı kullanmaz; güncel sürüm için üreticinin sitesi "
		+ "ve Windows Update önerilir.");

	public static string ProblemDeviceSteps => L.T(
		"Aygıt Yöneticisi'nde aygıta sağ tıklayıp 'Sürücüyü güncelleştir'i seçin; düzelmezse "
		+ "üreticinin sitesinden sürücüyü kurun.");

	/// <summary>Otomatik-uygula'ya güvenli sayılan TEK sürücü işlemi: tüm sürücüleri
	/// yedeklemek. Hiçbir sürücü değiştirilmez/indirilmez.</summary>
	public static bool IsSafeToAutoApply(DriverFix fix) => fix == DriverFix.ExportAll;

	/// <summary>Ana kontrol listesi. WingetAvailable yönetilen runtime satırlarının
	/// değerlendirmesine geçirilir. Sıra: güncelleme taraması varsa sürücü güncellemeleri →
	/// yönetilen runtime → aygıtlar → imzasız → eski → (tarama yoksa bilgi satırı → yönetilen
	/// runtime) → yedek.</summary>
	public static IReadOnlyList<DriverCheck> Evaluate(DriverProbe p)
	{
		List<DriverCheck> list = [];
		// Runtime checks are evaluated once and reused in whichever branch runs, so they appear
		// exactly once; a null Runtime yields none.
		IReadOnlyList<DriverCheck> runtime = p.Runtime is null
			? System.Array.Empty<DriverCheck>()
			: RuntimeComponentRules.Evaluate(p.Runtime, p.WingetAvailable);
		DriverUpdateInput? upd = p.Updates;
		if (upd is not null)
		{
			// The ids of the runtime checks that can be fixed are passed to DriverUpdateRules as
			// an array alongside the update input.
			list.AddRange(DriverUpdateRules.Evaluate(upd, [.. runtime.Where(c => c.CanFix).Select(c => c.Id)]));
			list.AddRange(runtime);
		}
		list.AddRange(Devices(p));
		list.Add(UnsignedDrivers(p));
		list.Add(OldDrivers(p));
		// Without an update scan, the static info row stands in for update results and the runtime
		// rows follow it instead of leading.
		if (upd is null)
		{
			list.Add(DriverUpdates());
			list.AddRange(runtime);
		}
		// Backup is added unconditionally and always comes last.
		list.Add(Backup(p));
		return list;
	}

	/// <summary><c>yyyyMMdd-HHmm</c> (sabit, İnvaryant kültür).</summary>
	public static string BackupFolderName(DateTimeOffset now)
		=> now.ToString(BackupFolderFormat, CultureInfo.InvariantCulture);

	/// <summary>Yedek klasörü adından zamanı çözer; çözülemeyen ad <c>null</c>.</summary>
	public static DateTimeOffset? ParseBackupFolderName(string name)
		=> DateTime.TryParseExact(name, BackupFolderFormat, CultureInfo.InvariantCulture,
			DateTimeStyles.AssumeLocal, out DateTime local) ? new DateTimeOffset(local) : null;

	/// <summary>Tarihi eşikten eski üçüncü taraf sürücüler: Windows'un yerleşik sürücüleri
	/// ve tarihsiz sürücüler hariç tutulur. Yinelemeler InfName + sürüm ile tekillenir;
	/// InfName'siz kayıtlarda ekran adı + sürüm + tarih anahtardır. En eski tarihli önce,
	/// eşit tarihlerde ekran adına göre.</summary>
	public static IReadOnlyList<PnpDriver> OldThirdPartyDrivers(
		IEnumerable<PnpDriver> drivers, DateTimeOffset now)
	{
		// With OldDriverYears at 3, a driver counts only if its date is strictly before now minus
		// three years; one dated exactly at that point is skipped by the >= test.
		DateTimeOffset oldBefore = now.AddYears(-OldDriverYears);
		// Case-insensitive so INF names differing only in letter case collapse to one entry.
		HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
		List<PnpDriver> result = [];
		foreach (PnpDriver d in drivers)
		{
			// Inbox and undated drivers are dropped first; this also guarantees every returned
			// driver has a DriverDate.
			if (d.IsMicrosoftInbox || d.DriverDate is null)
			{
				continue;
			}
			if (d.DriverDate >= oldBefore)
			{
				continue;
			}
			// For example InfName "oem12.inf" with version "1.0" gives "oem12.inf|1.0"; without an
			// InfName, the display name, version and round-trip ("O") date form the key.
			string key = d.InfName.Length > 0
				? d.InfName + "|" + d.DriverVersion
				: d.DisplayName + "|" + d.DriverVersion + "|" + d.DriverDate.Value.ToString("O");
			// The first driver with a given key wins; later duplicates are ignored.
			if (seen.Add(key))
			{
				result.Add(d);
			}
		}
		// Oldest first, with ties ordered by display name ignoring case; LINQ ordering is stable,
		// so full ties keep input order.
		return result.OrderBy(d => d.DriverDate).ThenBy(d => d.DisplayName, StringComparer.OrdinalIgnoreCase)
			.ToList();
	}

	/// <summary>
	/// An iterator, so rows are produced lazily when Evaluate's AddRange enumerates them.
	/// </summary>
	private static IEnumerable<DriverCheck> Devices(DriverProbe p)
	{
		// The same two action instances are shared by every device row.
		DriverAction device = new(ActionRescanDevices, L.T("Aygıtları yeniden tara"), RequiresElevation: true);
		DriverAction manager = new("device-manager", L.T("Aygıt Yöneticisi'ni aç"), DeviceManagerTarget);

		// Null means the device state could not be read (not ok), while an empty list means no
		// problem devices (ok); both are Info.
		if (p.ProblemDevices is null)
		{
			yield return new DriverCheck("devices", GroupDevices, L.T("Sorunlu aygıtlar"),
				L.T("Aygıt durumu okunamadı (Get-PnpDevice)."),
				Severity.Info, false, DriverFix.None, [manager]);
			yield break;
		}
		if (p.ProblemDevices.Count == 0)
		{
			yield return new DriverCheck("devices", GroupDevices, L.T("Sorunlu aygıtlar"),
				L.T("Bağlı tüm aygıtlar sorunsuz çalışıyor."),
				Severity.Info, true, DriverFix.None, [device, manager]);
			yield break;
		}
		// Counts each listed device, so a device without InstanceId gets its position as id, e.g.
		// the third one becomes "device:2".
		int index = 0;
		foreach (PnpDevice d in p.ProblemDevices.Take(MaxProblemDevices))
		{
			string id = "device:" + (d.InstanceId.Length > 0 ? d.InstanceId : index.ToString(CultureInfo.InvariantCulture));
			index++;
			// Class and InstanceId segments collapse to empty strings when those fields are empty.
			string cls = d.Class.Length > 0 ? " · " + L.T($"sınıf: {d.Class}") : "";
			string inst = d.InstanceId.Length > 0 ? " · " + d.InstanceId : "";
			// Error devices are High with manual steps; the rest are Info, described as a state
			// Windows cannot determine.
			if (d.IsError)
			{
				yield return new DriverCheck(id, GroupDevices, d.DisplayName,
					L.T($"Durum: {d.Status}{cls}{inst}. Sürücü eksik ya da hatalı olabilir. "
					+ $"'Aygıtları yeniden tara' (pnputil /scan-devices) donanım değişikliklerini "
					+ $"taratır; düzelmezse Aygıt Yöneticisi'nden sürücüyü güncelleyin ya da "
					+ $"üreticinin sitesinden kurun. {NoDatabaseNote}"),
					Severity.High, false, DriverFix.None, [device, manager],
					ManualSteps: ProblemDeviceSteps);
			}
			else
			{
				yield return new DriverCheck(id, GroupDevices, d.DisplayName,
					L.T($"Durum: {d.Status}{cls}{inst}. Windows aygıtın durumunu belirleyemiyor; "
					+ $"çoğu zaman zararsızdır."),
					Severity.Info, false, DriverFix.None, [device, manager]);
			}
		}
		// With 25 problem devices, 20 rows are listed and this row reports 5 more, at Medium if
		// any of those 5 is an error, else Info.
		if (p.ProblemDevices.Count > MaxProblemDevices)
		{
			List<PnpDevice> more = p.ProblemDevices.Skip(MaxProblemDevices).ToList();
			bool any = more.Any(c => c.IsError);
			yield return new DriverCheck("devices-more", GroupDevices, L.T("Diğer sorunlu aygıtlar"),
				L.T($"{more.Count} aygıt daha listelenmedi; tam liste Aygıt Yöneticisi'nde."),
				any ? Severity.Medium : Severity.Info, false, DriverFix.None, [manager],
				ManualSteps: any ? L.T("Aygıt Yöneticisi'ni açıp sarı ünlemli aygıtların sürücüsünü güncelleştirin.") : null);
		}
	}

	private static DriverCheck UnsignedDrivers(DriverProbe p)
	{
		string title = L.T("İmzasız sürücüler");
		DriverAction manager = new("device-manager", L.T("Aygıt Yöneticisi'ni aç"), DeviceManagerTarget);

		if (p.Drivers is null)
		{
			return new DriverCheck("unsigned-drivers", GroupDrivers, title,
				L.T("Sürücü imza durumu okunamadı (Win32_PnPSignedDriver)."),
				Severity.Info, false, DriverFix.None, [manager]);
		}
		// Only drivers whose IsSigned equals false are counted.
		List<PnpDriver> unsigned = p.Drivers.Where(d => d.IsSigned == false).ToList();
		if (unsigned.Count == 0)
		{
			return new DriverCheck("unsigned-drivers", GroupDrivers, title,
				L.T("Yüklü sürücülerin tümü imzalı."),
				Severity.Info, true, DriverFix.None, [manager]);
		}
		// Each shown entry looks like "Name (version, year, vendor)", with the parentheses omitted
		// when there is nothing extra; only the year of the date is used.
		IEnumerable<string> shown = unsigned.Take(MaxUnsignedDriversListed).Select(x =>
		{
			List<string> extra = [];
			if (x.DriverVersion.Length > 0)
			{
				extra.Add(L.T($"sürüm {x.DriverVersion}"));
			}
			if (x.DriverDate is { } dd)
			{
				extra.Add(dd.ToString("yyyy", CultureInfo.InvariantCulture));
			}
			if (x.VendorLabel.Length > 0)
			{
				extra.Add(x.VendorLabel);
			}
			return extra.Count > 0 ? $"{x.DisplayName} ({string.Join(", ", extra)})" : x.DisplayName;
		});
		// With 8 unsigned drivers, 5 are named and the suffix reports 3 more.
		string more = unsigned.Count > MaxUnsignedDriversListed
			? " " + L.T($"ve {unsigned.Count - MaxUnsignedDriversListed} sürücü daha")
			: "";
		// Not ok at Medium, with a 30-day acknowledge window and AcknowledgeAlways set, so an
		// acknowledgement suppresses it only for that period.
		return new DriverCheck("unsigned-drivers", GroupDrivers, title,
			L.T($"{unsigned.Count} imzasız sürücü: {string.Join("; ", shown)}{more}. "
			+ $"İmzasız sürücü Microsoft tarafından doğrulanmamıştır; kararlılık ve güvenlik riski "
			+ $"taşıyabilir. Üreticinin güncel imzalı sürümünü ya da Windows Update'i tercih edin. {NoDatabaseNote}"),
			Severity.Medium, false, DriverFix.None, [manager],
			ManualSteps: L.T("Bu aygıtların sürücüsünü üreticinin sitesinden ya da Windows Update'ten imzalı sürümle güncelleştirin."),
			AcknowledgeForDays: UnsignedDriversAcknowledgeDays, AcknowledgeAlways: true);
	}

	private static DriverCheck OldDrivers(DriverProbe p)
	{
		string title = L.T($"Eski sürücüler ({OldDriverYears} yıldan eski)");
		DriverAction optional = new("optional-updates", L.T("İsteğe bağlı güncellemeleri aç"), OptionalUpdatesTarget);
		DriverAction manager = new("device-manager", L.T("Aygıt Yöneticisi'ni aç"), DeviceManagerTarget);

		if (p.Drivers is null)
		{
			return new DriverCheck("old-drivers", GroupDrivers, title,
				L.T("Sürücü tarihleri okunamadı (Win32_PnPSignedDriver)."),
				Severity.Info, false, DriverFix.None, [manager]);
		}
		// Uses the probe's Now as the reference time.
		IReadOnlyList<PnpDriver> old = OldThirdPartyDrivers(p.Drivers, p.Now);
		if (old.Count == 0)
		{
			return new DriverCheck("old-drivers", GroupDrivers, title,
				L.T($"Üçüncü taraf sürücülerin tümü son {OldDriverYears} yıl içinde tarihlenmiş "
				+ $"(Windows'un yerleşik sürücüleri sayılmaz; tarihleri kasıtlı olarak eskidir)."),
				Severity.Info, true, DriverFix.None, [manager]);
		}
		// Each item reads "Name — vendor, version, date"; the date is always present because
		// undated drivers were filtered out.
		List<string> shown = old.Take(MaxOldDriversListed).Select(d =>
		{
			List<string> extra = [];
			if (d.VendorLabel.Length > 0)
			{
				extra.Add(d.VendorLabel);
			}
			if (d.DriverVersion.Length > 0)
			{
				extra.Add(L.T($"sürüm {d.DriverVersion}"));
			}
			extra.Add(L.T($"{d.DriverDate!.Value:d MMMM yyyy}"));
			return $"{d.DisplayName} — {string.Join(", ", extra)}";
		}).ToList();
		// The note about the first 30 appears only when the list was cut.
		string more = old.Count > MaxOldDriversListed ? " " + L.T($"İlk {MaxOldDriversListed} tanesi listelendi.") : "";
		return new DriverCheck("old-drivers", GroupDrivers, title,
			L.T($"{old.Count} üçüncü taraf sürücünün tarihi {OldDriverYears} yıldan eski (Windows'un "
			+ $"yerleşik sürücüleri sayılmaz). Eski tarih tek başına sorun değildir: donanım sorunsuz "
			+ $"çalışıyorsa değiştirmek gerekmez. {NoDatabaseNote}{more}"),
			Severity.Info, false, DriverFix.None, [optional, manager], Items: shown);
	}

	/// <summary>
	/// Used only when the probe has no update scan result; it is ok and offers the settings page
	/// plus an elevated scan.
	/// </summary>
	private static DriverCheck DriverUpdates()
	{
		return new DriverCheck(
			"driver-updates", GroupUpdates, L.T("Sürücü güncellemeleri Windows Update'ten gelir"),
			L.T($"Ayarlar › Windows Update › Gelişmiş seçenekler › İsteğe bağlı güncellemeler "
			+ $"altında üreticilerin Microsoft'a verdiği sürücüler listelenir. 'Şimdi ara' Windows "
			+ $"Update'in etkileşimli taramasını başlatır (UsoClient StartInteractiveScan); sonuç "
			+ $"Ayarlar penceresinde görünür. {NoDatabaseNote} "
			+ $"Sorunsuz çalışan bir sürücüyü sırf yeni sürümü var diye değiştirmek gerekmez."),
			Severity.Info, true, DriverFix.None, [
				new DriverAction("optional-updates", L.T("İsteğe bağlı güncellemeleri aç"), OptionalUpdatesTarget),
				new DriverAction(ActionScanUpdates, L.T("Şimdi ara"), RequiresElevation: true),
			]);
	}

	private static DriverCheck Backup(DriverProbe p)
	{
		string title = L.T("Tüm sürücüleri yedekle");
		IReadOnlyList<DriverAction> actions = [
			new DriverAction(ActionExport, L.T("Şimdi yedekle"), RequiresElevation: true),
			new DriverAction(ActionOpenBackups, L.T("Yedek klasörünü aç")),
		];
		// Undated backups sort as MinValue, so any dated backup is preferred; with none dated,
		// ordering is stable and the first one listed is taken.
		DriverBackup? newest = p.Backups
			.OrderByDescending(b => b.CreatedAt ?? DateTimeOffset.MinValue).FirstOrDefault();
		string existing;
		if (newest is null)
		{
			existing = " " + L.T("Henüz yedek yok.");
		}
		else
		{
			string when = newest.CreatedAt is { } created
				? TimeFormatter.Relative(created, p.Now)
				: L.T("tarihi okunamadı");
			// The total is mentioned only when more than one backup exists.
			string total = p.Backups.Count > 1 ? " " + L.T($"(toplam {p.Backups.Count} yedek)") : "";
			existing = " " + L.T($"Son yedek {when}: "
				+ $"{newest.DriverCount} sürücü paketi, {SizeFormatter.Format(newest.Bytes)}{total}.");
		}
		// When BackupRoot is null the text shows a fixed fallback path while Path stays null; this
		// ok row carries ExportAll, the auto-applicable fix.
		return new DriverCheck("driver-backup", GroupBackup, title,
			L.T($"pnputil /export-driver * ile üçüncü taraf sürücü paketleri (oem*.inf) "
			+ $"{p.BackupRoot ?? @"%APPDATA%\Ferah\surucu-yedek"} altında tarihli bir klasöre "
			+ $"kopyalanır; Windows'u yeniden kurduktan sonra Aygıt Yöneticisi › Sürücüyü güncelle "
			+ $"› Bilgisayarımda ara ile bu klasör gösterilir. Yönetici yetkisi ister, birkaç yüz MB "
			+ $"tutabilir ve birkaç dakika sürebilir. {NoDatabaseNote}{existing}"),
			Severity.Info, true, DriverFix.ExportAll, actions, Path: p.BackupRoot);
	}
}
