/*
 * Declares a single backward-navigation operation that views can request.
 */
namespace FenbeTor.Views
{
	public interface INavigationProvider
	{
		void GoBack();
	}
}
