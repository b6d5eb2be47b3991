/*
 * Specializes BindingProxy for the multi-user and single-user login view models, adding no
 * members.
 */
using Galroza.Util.Wpf;

namespace Galroza.ViewModels.Proxy
{
	public class MultiUserProxy : BindingProxy<MultiUserLoginViewModel>
	{
		
	}
	
	public class SingleUserProxy : BindingProxy<SingleUserLoginViewModel>
	{
		
	}
}
