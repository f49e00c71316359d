using rallavio.aip;
using rallavio.aip.message;
using rallavio.unitman.message;
using rallavio.utils;

namespace rallavio.unitman
{
  /// <summary>
  /// Explicit numbers; Wmi is 0 and so is the default value of the enum.
  /// </summary>
  public enum SourceTypes
  {
    Wmi = 0,
    WmiPerf = 1,
    Benchmark = 2,
    Counters = 3,
    // the client's names for the same sources
    wmi = Wmi,
    wmiperf = WmiPerf,
    bench = Benchmark,
    process = Counters,
  }
}
