/*
 * Specializes the generic BindingProxy for HomeScreenViewModel, adding no members.
 */
using Galroza.HomeScreen;
using Galroza.UI;
using Galroza.Util.Wpf;
using Galroza.WorkScheduler;
using Prism.Events;

namespace Galroza.ViewModels.Proxy
{
	public class HomeScreenProxy : BindingProxy<HomeScreenViewModel>
	{
		
	}
}
