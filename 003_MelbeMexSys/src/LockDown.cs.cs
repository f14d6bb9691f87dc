namespace MelbeMex.Sys
{
	/// <summary>
	/// Summary description for LockDown.
	/// </summary>
	public class LockDown
	{
		/// <summary>
		/// Has no state or behaviour.
		/// </summary>
		public LockDown()
		{
		}
	}
}
