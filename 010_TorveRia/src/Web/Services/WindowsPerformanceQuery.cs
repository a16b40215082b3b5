using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TorveRia.Web.Services;

/// <summary>
/// One Performance Counter query kept alive across polls. A non-rate counter
/// (<c>% Processor Time</c>, <c>% Idle Time</c>) needs two samples before it has
/// a value, so CPU and disk load start reporting from the second poll.
/// </summary>
internal sealed class WindowsPerformanceQuery : IDisposable
{
	private const uint PdhSuccess = 0;
	/// <summary>
	/// PDH_MORE_DATA: the buffer size query returns this on success, not PdhSuccess.
	/// </summary>
	private const uint PdhMoreData = 0x800007D2;
	private const uint PdhFmtDouble = 0x00000200;
	/// <summary>
	/// Without NOCAP100, multi-core or summed values are clamped at 100.
	/// </summary>
	private const uint PdhFmtNoCap100 = 0x00008000;
	private const uint PdhCstatusNewData = 1;

	[StructLayout(LayoutKind.Sequential)]
	private struct CounterItem
	{
		public IntPtr Name;
		public uint Status;
		public double Value;
	}

	[DllImport("pdh.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
	private static extern uint PdhOpenQueryW(string? source, IntPtr userData, out IntPtr query);

	[DllImport("pdh.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
	private static extern uint PdhAddEnglishCounterW(IntPtr query, string path, IntPtr userData, out IntPtr counter);

	[DllImport("pdh.dll")] private static extern uint PdhCollectQueryData(IntPtr query);

	[DllImport("pdh.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
	private static extern uint PdhGetFormattedCounterArrayW(IntPtr counter, uint format,
		ref uint size, out uint count, IntPtr buffer);

	[DllImport("pdh.dll")] private static extern uint PdhCloseQuery(IntPtr query);

	private IntPtr _query;
	private readonly Dictionary<string, IntPtr> _counters = new();

	public WindowsPerformanceQuery()
	{
		// On failure _query stays zero, no counters are added, and Collect and Read always return
		// false or empty.
		if (PdhOpenQueryW(null, IntPtr.Zero, out _query) != PdhSuccess) return;
		Add("cpu", @"\Processor(_Total)\% Processor Time");
		Add("gpu", @"\GPU Engine(*)\Utilization Percentage");
		Add("diskIdle", @"\PhysicalDisk(*)\% Idle Time");
		Add("driveIo", @"\LogicalDisk(*)\Disk Bytes/sec");
		// Primes every non-rate counter so the next collection yields values.
		Collect();
	}

	private void Add(string key, string path)
	{
		// A counter that fails to add, such as GPU Engine on machines without it, is simply left
		// out; Read then returns empty for its key.
		if (PdhAddEnglishCounterW(_query, path, IntPtr.Zero, out IntPtr counter) == PdhSuccess) _counters[key] = counter;
	}

	public bool Collect() => _query != IntPtr.Zero && PdhCollectQueryData(_query) == PdhSuccess;

	/// <summary>
	/// Instance name -> value for one counter set; empty before the counter has
	/// its two samples, or if the query failed.
	/// </summary>
	public Dictionary<string, double> Read(string key)
	{
		var result = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
		if (!_counters.TryGetValue(key, out var counter)) return result;

		uint size = 0;
		int itemSize = Marshal.SizeOf<CounterItem>();
		// The instance set can grow between the size query and the fill, so the sizing is retried
		// up to three times before giving up with an empty result.
		for (int attempt = 0; attempt < 3; attempt++)
		{
			if (PdhGetFormattedCounterArrayW(counter, PdhFmtDouble | PdhFmtNoCap100, ref size, out _, IntPtr.Zero)
			    != PdhMoreData || size == 0) return result;
			IntPtr buffer = Marshal.AllocHGlobal((int)size);
			try
			{
				uint status = PdhGetFormattedCounterArrayW(counter, PdhFmtDouble | PdhFmtNoCap100,
					ref size, out uint count, buffer);
				if (status == PdhMoreData) continue;          // another counter appeared; resize
				if (status != PdhSuccess) return result;
				for (int i = 0; i < count; i++)
				{
					var item = Marshal.PtrToStructure<CounterItem>(buffer + i * itemSize);
					// Status 0 (valid) and 1 (new data) are accepted; anything higher marks an
					// instance without a usable sample.
					if (item.Status > PdhCstatusNewData || !double.IsFinite(item.Value)) continue; // invalid / no sample yet
					string? name = Marshal.PtrToStringUni(item.Name);
					// Negative readings, which can show up in rate counters around resets, are
					// floored to zero.
					if (name != null) result[name] = Math.Max(0, item.Value);
				}
				return result;
			}
			finally { Marshal.FreeHGlobal(buffer); }
		}
		return result;
	}

	public void Dispose()
	{
		if (_query != IntPtr.Zero) PdhCloseQuery(_query);
		// Zeroing the handle makes a second Dispose a no-op and makes Collect return false
		// afterwards.
		_query = IntPtr.Zero;
		_counters.Clear();
	}
}
