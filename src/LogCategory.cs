namespace BrimerelFisher.Licensing
{
	/// <summary>
	/// Categories run from most to least verbose.
	/// </summary>
	public enum LogCategory
	{
		// Most detailed information. Expect these logging entries to be extremely verbose.
		Debug,

		// Less information. Useful for tracking key events.
		Information,

		// Things are not going as planned, but nothing proliferated through to user.
		Warning,

		Error
	}
}
