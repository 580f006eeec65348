namespace RENDAREN.Storage;

using System.Linq;

/// <summary>Looks at a drive's own past readings and turns the series into notices.</summary>
public static class HealthTrend
{
  /// <summary>The reading as a sample, or <see langword="null"/> when the drive has said nothing.</summary>
  public static HealthSample? Sample(StorageDrive d, DateTime takenAtUtc)
  {
    var sample = new HealthSample(
      takenAtUtc,
      StorageHealth.Hours(d),
      StorageHealth.Wear(d),
      StorageHealth.Written(d),
      d.Smart.FirstOrDefault(a => a.Id == 5)?.Raw,
      d.Smart.FirstOrDefault(a => a.Id == 197)?.Raw,
      d.Smart.FirstOrDefault(a => a.Id == 198)?.Raw,
      d.Nvme?.MediaErrors,
      d.Smart.FirstOrDefault(a => a.Id == 199)?.Raw,
      StorageHealth.Temperature(d));
    return sample with { TakenAtUtc = default } == new HealthSample(default, null, null, null, null, null, null, null, null, null) ? null : sample;
  }

  /// <summary>How the drive has moved; the order of the history does not matter.</summary>
  public static IReadOnlyList<HealthCheck> Checks(IReadOnlyList<HealthSample> history, StorageDrive d, DateTime asOfUtc)
  {
    List<HealthCheck> notes = [];
    HealthSample? now = Sample(d, asOfUtc);
    if (now is null) return notes;

    // Today's earlier readings give way to the current one, and only the last two years count.
    DateTime day = asOfUtc.ToLocalTime().Date;
    List<HealthSample> trail = history
      .Where(s => s.TakenAtUtc < asOfUtc && s.TakenAtUtc.ToLocalTime().Date != day && s.TakenAtUtc >= asOfUtc.AddYears(-2))
      .OrderBy(s => s.TakenAtUtc)
      .Append(now)
      .ToList();

    // The pace of wear is extended to the point where it runs out. A month is needed before the pace
    // means anything, and a drive already worn out has nothing left to forecast.
    List<HealthSample> wear = trail.Where(s => s.WearPercent.HasValue).ToList();
    if (wear.Count >= 2 && (wear[^1].TakenAtUtc - wear[0].TakenAtUtc).TotalDays >= 30 && now.WearPercent is { } worn && worn < 100)
    {
      double perDay = Slope(wear.Select(s => ((s.TakenAtUtc - wear[0].TakenAtUtc).TotalDays, (double)s.WearPercent!.Value)).ToList());
      if (perDay > 0.0005)
      {
        double daysLeft = (100 - worn) / perDay;
        DateTime? forecast = daysLeft < 7300 ? asOfUtc.AddDays(daysLeft) : null;
        notes.Add(new HealthCheck(StorageTexts.CheckWearForecast, StorageTexts.WearForecastValue(forecast),
          daysLeft <= 365 ? CheckLevel.Warn : CheckLevel.Neutral,
          StorageTexts.MeaningWearForecast(perDay * 30.44, wear[0].TakenAtUtc, forecast)));
      }
    }

    // The average written per day since the earliest reading, over at least a week.
    List<HealthSample> written = trail.Where(s => s.WrittenBytes.HasValue).ToList();
    if (written.Count >= 2 && (written[^1].TakenAtUtc - written[0].TakenAtUtc).TotalDays is var days && days >= 7
        && written[^1].WrittenBytes is { } w1 && written[0].WrittenBytes is { } w0 && w1 >= w0)
      notes.Add(new HealthCheck(StorageTexts.CheckWriteLoad, StorageTexts.PerDay((long)((w1 - w0) / days)),
        CheckLevel.Good, StorageTexts.MeaningWriteLoad(written[0].TakenAtUtc)));

    // A count that has grown over the past year is worth watching; a count above zero that has held
    // still for a month is reported as steady.
    (string Label, Func<HealthSample, ulong?> Value)[] counters =
    [
      (StorageTexts.CheckReallocated, s => s.Reallocated),
      (StorageTexts.CheckPending, s => s.Pending),
      (StorageTexts.CheckUncorrectable, s => s.Uncorrectable),
      (StorageTexts.CheckMediaErrors, s => s.MediaErrors),
      (StorageTexts.CheckCable, s => s.CableErrors),
    ];
    foreach ((string label, Func<HealthSample, ulong?> value) in counters)
    {
      List<HealthSample> readings = trail.Where(s => s.TakenAtUtc >= asOfUtc.AddYears(-1) && value(s) is not null).ToList();
      if (readings.Count < 2 || value(now) is not { } now_)
        continue;
      HealthSample earlier = readings[0];
      if (value(earlier) is not { } before)
        continue;
      if (now_ > before)
        notes.Add(new HealthCheck(StorageTexts.TrendLabel(label), StorageTexts.TrendRising(now_ - before, earlier.TakenAtUtc),
          CheckLevel.Watch, StorageTexts.MeaningTrendRising(before, now_)));
      else if (now_ == before && now_ > 0 && (asOfUtc - earlier.TakenAtUtc).TotalDays >= 30)
        notes.Add(new HealthCheck(StorageTexts.TrendLabel(label), StorageTexts.TrendSteady(earlier.TakenAtUtc),
          CheckLevel.Good, StorageTexts.MeaningTrendSteady(earlier.TakenAtUtc)));
    }

    return notes;
  }

  /// <summary>Least squares slope, so one noisy reading does not forecast anything.</summary>
  internal static double Slope(IReadOnlyList<(double X, double Y)> points)
  {
    double meanX = points.Average(p => p.X), meanY = points.Average(p => p.Y);
    double numerator = points.Sum(p => (p.X - meanX) * (p.Y - meanY));
    double denominator = points.Sum(p => (p.X - meanX) * (p.X - meanX));
    return denominator == 0 ? 0 : numerator / denominator;
  }
}
