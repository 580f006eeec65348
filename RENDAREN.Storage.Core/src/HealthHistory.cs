using System.IO;
using System.Text.Json;

namespace RENDAREN.Storage;

/// <summary>
/// Одна точка истории SMART: показания диска на момент снимка; чего диск не
/// сообщил — null.
/// </summary>
public sealed record HealthSample(
    DateTime TakenAtUtc,
    ulong? PowerOnHours,
    int? WearPercent,
    ulong? WrittenBytes,
    ulong? Reallocated,
    ulong? Pending,
    ulong? Uncorrectable,
    ulong? MediaErrors,
    ulong? CableErrors,
    int? TemperatureCelsius);

/// <summary>
/// Накопленная история SMART по ключу «модель + серийный номер», по одной точке
/// в день на диск и не больше <see cref="PerDrive"/> точек. Хранится в JSON-файле,
/// так что наблюдение живёт сквозь перезапуски.
/// </summary>
public sealed class HealthHistory
{
    private const int PerDrive = 1000;

    private readonly string? path;

    /// <summary>Почему файл не прочитался или не записался; null — всё в порядке.</summary>
    public string? Error { get; private set; }

    /// <summary>Документ в файле: версия для перехода и словарь по ключу диска.</summary>
    public sealed record Document(int Version, Dictionary<string, List<HealthSample>> Drives);

    /// <summary>
    /// Путь пользовательской истории по умолчанию. Переменная окружения побеждает
    /// папку — это же лазейка для тестов и для нестандартных установок БЕЗ повторной
    /// компиляции.
    /// </summary>
    public static string DefaultPath =>
        Environment.GetEnvironmentVariable("RENDAREN_STORAGE_HISTORY_PATH")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RENDAREN", "storage-health-history.json");

    /// <summary>
    /// Путь общей для машины истории — в общих данных приложений. Переменная
    /// окружения, своя для этого пути, побеждает папку.
    /// </summary>
    public static string MachinePath =>
        Environment.GetEnvironmentVariable("RENDAREN_STORAGE_MACHINE_HISTORY_PATH")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "RENDAREN", "storage-health-history.json");

    /// <summary>
    /// Объединяет две истории одного диска: по одной точке в день, новейшая побеждает.
    /// Результат упорядочен по времени.
    /// </summary>
    public static IReadOnlyList<HealthSample> Combine(
        IEnumerable<HealthSample> first, IEnumerable<HealthSample> second) =>
        first.Concat(second)
             .GroupBy(s => s.TakenAtUtc.ToLocalTime().Date)
             .Select(day => day.MaxBy(s => s.TakenAtUtc)!)
             .OrderBy(s => s.TakenAtUtc)
             .ToList();

    private Document document = new(1, []);

    /// <summary>Читает файл; что пошло не так — в <see cref="Error"/>, дальнейшая работа с памятью.</summary>
    public HealthHistory(string? path = null)
    {
        this.path = path;
        try
        {
            if (path is not null && File.Exists(path))
            {
                var stored = JsonSerializer.Deserialize<Document>(File.ReadAllText(path));
                // Json «null» десериализуется в null, а чужой — с пустыми внутренностями.
                // Оба случая — «как пустой», потому что мусор в памяти так же бесполезен,
                // как и отсутствие файла, зато запись поверх него его почистит.
                if (stored is { Version: 1, Drives: not null } &&
                    stored.Drives.Values.All(list => list is not null && list.All(s => s is not null)))
                    document = stored;
                else
                    Error = StorageTexts.HistoryUnreadable;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            Error = StorageTexts.HistoryUnreadable;
        }
    }

    /// <summary>
    /// Ключ накопления: модель и серийный номер вместе. Только серийник — две модели
    /// от разных вендоров вправе совпасть; только модель — сливаются разные копии
    /// одной линейки. Без серийника вовсе нет ключа: история размазала бы разные
    /// диски в одну, и решения по ней были бы хуже, чем без неё.
    /// </summary>
    public static string? KeyOf(StorageDrive drive)
    {
        var serial = drive.SerialNumber.Trim();
        return serial.Length > 0 ? drive.Model.Trim() + "|" + serial : null;
    }

    /// <summary>Самое позднее время точки по всем дискам; null, пока истории нет.</summary>
    public DateTime? Latest =>
        document.Drives.Values.SelectMany(s => s).Max(s => (DateTime?)s.TakenAtUtc);

    /// <summary>История диска; на диск без ключа и без истории — пустая.</summary>
    public IReadOnlyList<HealthSample> For(StorageDrive drive) =>
        KeyOf(drive) is { } key && document.Drives.TryGetValue(key, out var list) ? list : [];

    /// <summary>
    /// Истории всех дисков сразу, без дисков, о которых ничего не известно. Для
    /// каждого ключа пользовательская и машинная истории сводятся через
    /// <see cref="Combine"/>.
    /// </summary>
    public static Dictionary<string, List<HealthSample>> Of(
        IEnumerable<StorageDrive> drives, HealthHistory user, HealthHistory machine) =>
        drives.Where(d => KeyOf(d) is not null)
              .GroupBy(d => KeyOf(d)!)
              .Select(g => (Key: g.Key!, Samples: Combine(
                  user.For(g.First()), machine.For(g.First()))))
              .Where(p => p.Samples.Count > 0)
              .ToDictionary(p => p.Key, p => p.Samples.ToList());

    /// <summary>Снимает SMART каждого диска на указанный момент; кольцо держит точку в день.</summary>
    public void Record(IEnumerable<StorageDrive> drives, DateTime? nowUtc = null)
    {
        var now = nowUtc ?? DateTime.UtcNow;
        var changed = false;
        foreach (var drive in drives)
        {
            var key = KeyOf(drive);
            if (key is null) continue;
            // Диск без показаний — не сэмпл: пустая точка в компактной таблице
            // только захламила бы её и ничем не помогла.
            if (HealthTrend.Sample(drive, now) is not { } sample) continue;
            // Снимок того же дня заменяет прежний; старейшие точки сверх предела уходят.
            if (!document.Drives.TryGetValue(key, out var ring))
                document.Drives[key] = ring = [];
            if (ring.Count > 0 &&
                ring[^1].TakenAtUtc.ToLocalTime().Date == now.ToLocalTime().Date)
                ring[^1] = sample;
            else
                ring.Add(sample);
            if (ring.Count > PerDrive) ring.RemoveRange(0, ring.Count - PerDrive);
            changed = true;
        }
        // Файл пишется только тогда, когда что-то изменилось.
        if (changed) Save();
    }

    private void Save()
    {
        // Без пути история живёт только в памяти.
        if (path is null) return;
        // Запись через временный файл с уникальным именем и подменой: недописанный
        // файл не окажется на месте истории.
        var destination = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(destination, JsonSerializer.Serialize(document));
            File.Move(destination, path, overwrite: true);
            Error = null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Причина остаётся в Error, временный файл убирается по возможности.
            Error = StorageTexts.HistoryUnwritable(e.Message);
            try
            {
                File.Delete(destination);
            }
            catch (Exception e2) when (e2 is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
