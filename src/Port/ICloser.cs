namespace Port
{
	/// <summary>
	/// Stops, ends or closes an object.
	/// </summary>
	public interface ICloser
	{
		/// <summary>
		/// Distinct from the internal Port.Lifecycle.ICloser despite the same shape.
		/// </summary>
		void Close();
	}
}
