/*
 * Immutable records carry one benchmark run's recognized words and their latency and confidence
 * statistics, along with its start time and status.
 */
namespace Prisalin.Companion.App;

public sealed record BenchmarkWord(string Text, double LatencyMs, double? Confidence, bool Final);

/// <summary>
/// Every statistic except Count is nullable.
/// </summary>
public sealed record MetricStatistics(
    int Count,
    double? Minimum,
    double? LowOnePercentAverage,
    double? Median,
    double? Average,
    double? P99,
    double? HighOnePercentAverage,
    double? Maximum);

public sealed record BenchmarkSnapshot(
    string Id,
    string Transcript,
    IReadOnlyList<BenchmarkWord> Words,
    MetricStatistics Latency,
    MetricStatistics Confidence,
    DateTimeOffset? StartedAt,
    string Status);
