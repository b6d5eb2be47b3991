/*
 * Builds a connection-error state from a NeedsInterventionException. The exception's title, or a
 * generic prompt when the title is null, becomes MainStatus and its message becomes SubStatus. The
 * details go to the console, and the state's buttons are assembled.
 */
using System;
using System.Collections.ObjectModel;
using Galroza.Services.ForceCell.Exceptions;
using Galroza.Services.ForceCell.LoadCell;
using Galroza.Util.Extensions;


namespace Galroza.Services.ForceCell.HardwareStates
{
    public sealed class NeedsInterventionState : BaseState
    {
        public override ConnectivityStatus Status { get; } = ConnectivityStatus.ConnectionError;

        public NeedsInterventionState(IBeginConnecting context, NeedsInterventionException exception, ObservableCollection<ButtonDescription> additionalButtons = null)
        {
            MainStatus = exception.Title ?? "We need your input";
            SubStatus = exception.Message;

            Console.WriteLine("GOT TO A POINT WHERE USER INTERVENTION WAS NEEDED!");
            Console.WriteLine(MainStatus);
            Console.WriteLine(SubStatus);

            if(exception.InnerException != null)
            {
                Console.WriteLine(exception.InnerException.Message);
                // Writes both the inner exception's message and its NiceLog output, so the console
                // shows the underlying cause alongside the user-facing text.
                Console.WriteLine(exception.InnerException.NiceLog());
            }

            // The retry button is added first, so any additionalButtons follow it in their given
            // order; it reconnects through context.BeginConnecting(false).
            if (exception.ShowTryConnectingAgain)
            {
                Buttons.Add(new ButtonDescription("Try Connecting Again", 
                    () => context.BeginConnecting(false)));
            }

            // A null additionalButtons adds nothing, leaving at most the retry button.
            if (additionalButtons != null)
            {
                foreach (var button in additionalButtons)
                {
                    Buttons.Add(button);
                }
            }
        }
    }
}
