using System;

namespace DalveTra.LanreLio.Core
{
	/// <summary>
	/// A command failed; the inner exception is a LanreLioQuerySet.GeneralException or ServerException.
	/// </summary>
	public class ComCommandException : Exception
	{
		public ComCommandException(string message, Exception inner) : base(message, inner)
		{
		}
	}
}
