namespace BrimerelFisher.Licensing
{
	/// <summary>
	/// Determines the type of license; increment or feature.
	/// </summary>
	public enum FeatureType
	{
		/// <summary>
		/// The license is an increment.
		/// </summary>
		Increment,

		/// <summary>
		/// The license is a feature.
		/// </summary>
		Feature
	}
}
