namespace FenneTro
{
	/// <summary>
	/// The database of one user; DBUser holds one per user.
	/// </summary>
	public class DBase
	{
	}
}
