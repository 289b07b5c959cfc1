/*
 * First-order low-pass smoothing: each Y call moves the held output the fraction k toward the
 * input.
 */
namespace SignalFilters {
	public class LPFilter {
		private double y;
		public LPFilter(double x0, double Ts, double T) {
			y = x0;
			SetTimeConst(Ts,T);
		}
		public double k { get; set; }
		public double Y(double x) {
			y += k*(x-y);
			return y;
		}
		public void Set(double x) {
			y = x;
		}
		private void SetFreq(double Ts, double f) {
			var T = 1/(2*System.Math.PI*f);
			k = Ts/(T+Ts);
		}
		private void SetTimeConst(double Ts, double T) {
			// For example, Ts=1 and T=9 give k=0.1.
			k = Ts/(T+Ts);
		}
	}
}
