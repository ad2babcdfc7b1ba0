namespace SolreVan
{
	/// <summary>
	/// Angle conversions used by the navigation code.
	/// </summary>
	public static class Math
	{
		/// <summary>
		/// Degrees to radians: multiply degrees by D2R, divide radians by it.
		/// </summary>
		public const double D2R = Units.DEGREES;
	}
}
