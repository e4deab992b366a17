namespace FenneTro
{
	/// <summary>
	/// What a worker thread reports to a progress dialog; every member may be called from that thread.
	/// </summary>
	public interface IProgressCallback
	{
		void Begin( int minimum, int maximum );
		void SetText( string text );
		void StepTo( int val );
		/// <summary>
		/// True once the user has asked to cancel.
		/// </summary>
		bool IsAborting { get; }
		/// <summary>
		/// Closes the dialog, also when it has not appeared yet.
		/// </summary>
		void End();
	}
}
