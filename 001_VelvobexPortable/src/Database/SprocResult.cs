using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Velvobex.Portable.Database
{
	/// <summary>
	/// Holds a stored procedure's return value along with any named output parameter values read
	/// after it ran.
	/// </summary>
	public class SprocResult<T>
	{
		/// <summary>
		/// The result from executing a sproc
		/// </summary>
		public T Result { get; set; }

		/// <summary>
		/// Results of parameters. New out parameters can be added here without breaking existing code.
		/// </summary>
		public Dictionary<string, object> ParameterResults { get; set; }

		public SprocResult(T result)
		{
			Result = result;
			ParameterResults = new Dictionary<string, object>();
		}

		/// <summary>
		/// Results of the out parameters
		/// </summary>
		public void SetParameterResult(string name, object result)
		{
			// Setting a name that is already present overwrites its value instead of throwing, so
			// the last value set for a name wins.
			if (ParameterResults.ContainsKey(name))
			{
				ParameterResults[name] = result;
			}
			else
			{
				ParameterResults.Add(name, result);
			}
		}
	}
}
