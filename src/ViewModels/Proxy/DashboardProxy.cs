/*
 * Specializes the generic BindingProxy for DashboardViewModel, adding no members.
 */
using Galroza.Util.Wpf;

namespace Galroza.ViewModels.Proxy
{
	public class DashboardProxy : BindingProxy<DashboardViewModel>
	{
		
	}
}
