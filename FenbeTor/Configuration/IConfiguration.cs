/*
 * Declares reading, writing and clearing named configuration parameters, where reads take a typed
 * default.
 */
using System;


namespace FenbeTor.Configuration
{
	public interface IConfiguration
	{
		TValue GetParameter<TValue>(string parameterName, TValue defaultValue);

		void SetParameter(string parameterName, Object newValue);

		void RemoveAllParameters();
	}
}
