/*
 * Gives the wait before each of five retry attempts by stretching a fixed base delay by up to 20%
 * from a jitter value the caller supplies.
 */
namespace GALRALIX.Connector.Application.Jobs;
using System;
/// <summary>Calcula esperas com jitter determinístico, evitando sincronização de picos entre instalações.</summary>
public static class RetrySchedule
{
	private static readonly TimeSpan[] BaseDelays = [TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(30), TimeSpan.FromHours(2)];
	public static TimeSpan GetDelay(int attempt,double jitterUnit)
	{
		if(attempt<1||attempt>BaseDelays.Length) throw new ArgumentOutOfRangeException(nameof(attempt));
		if(jitterUnit<0||jitterUnit>1) throw new ArgumentOutOfRangeException(nameof(jitterUnit));
		// A jitterUnit of 0.5 gives a factor of 1.1, so attempt 2 waits 120 s × 1.1 = 132 s; the
		// factor ranges from 1.0 to 1.2.
		double jitter=1+(0.2*jitterUnit);
		return TimeSpan.FromMilliseconds(BaseDelays[attempt-1].TotalMilliseconds*jitter);
	}
}
