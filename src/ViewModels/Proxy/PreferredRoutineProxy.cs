/*
 * Specializes the generic BindingProxy for PreferredRoutineScreenViewModel, adding no members.
 */
using Galroza.Util.Wpf;

namespace Galroza.ViewModels.Proxy
{
	public class PreferredRoutineProxy : BindingProxy<PreferredRoutineScreenViewModel>
	{
		
	}
}
