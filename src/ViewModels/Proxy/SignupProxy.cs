/*
 * Specializes the generic BindingProxy for NewClientScreenViewModel, adding no members.
 */
using Galroza.Util.Wpf;

namespace Galroza.ViewModels.Proxy
{
	public class SignupProxy : BindingProxy<NewClientScreenViewModel>
	{
		
	}
}
