/*
 * Contract for one repair: Title labels its task, NeedsThisFix checks, and ApplyFix repairs and
 * reports on the task.
 */
using Galroza.Config;
using Galroza.Data;
using Galroza.Util.Wpf;

namespace Galroza.Services.DataFixes.Fixer
{
	public interface IDataFixer
	{
		string Title { get;  }
		bool NeedsThisFix(IDaoFactory factory, MachineOptions options);
		void ApplyFix(IDaoFactory factory, MachineOptions options, TaskDescription taskInProgress);
	}
}
