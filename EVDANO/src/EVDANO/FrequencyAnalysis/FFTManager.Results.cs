namespace EVDANO.FrequencyAnalysis
{
	/// <summary>
	/// Verwaltet die gesamte FFT in sich. Ich ziehe mal alles hier 'rein, was mglw. in einer oder mehreren spezielleren Klassen dieses
	/// Basismanager abgeleitet werden kann. Also mglw. beispielsweise verschiedene Fensterfunktionen.
	/// </summary>
	public partial class FFTManager : AnalyseBase
	{
		public delegate void ShowStatusDelegate(string sStatus);
		/// <summary>
		/// A struct, so a copy gets its own bOK but shares both arrays with the original.
		/// </summary>
		public struct FFTResult
		{
			public FFTResultSingle[] aFFTResults;
			public double[] adFrequenzen;
			public bool bOK;
		}

		/// <summary>
		/// A struct too; copying it copies dTime but leaves adFFT pointing at the same array.
		/// </summary>
		public struct FFTResultSingle
		{
			public double[] adFFT;
			public double dTime;
		}
	}
}
