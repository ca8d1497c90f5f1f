/*
 * Carries counted and excluded totals, an exclusion text, and baseline, candidate and change
 * values that stay NaN until set.
 */
namespace SyvoNor.Core {
 public sealed class HistoryComparison {
  public int Counted { get; internal set; }
  public int Excluded { get; internal set; }
  public double ChangeMs { get; internal set; } = double.NaN;
  public double BaselineMs { get; internal set; } = double.NaN;
  public double CandidateMs { get; internal set; } = double.NaN;
  public string Exclusion { get; internal set; } = "";
 }
}
