/*
 * Classifies a device's recorded connection failures for the intervention wizards. Most predicates
 * test the exception type of the main failure. That is the first ConnectionFailures entry that is
 * not an InUseByOtherHardwarePieceException and, unless timeouts are included, not a
 * TimeoutException. An empty list yields no main failure, so those predicates return false.
 * ListFailures renders the same filtered failures as the text shown on the support prompt.
 */
using System.Linq;
using Galroza.Services.ForceCell.Exceptions;
using Galroza.Services.ForceCell.HardwareStates;
using Galroza.Services.ForceCell.HardwareTypes;
using Galroza.Services.ForceCell.LoadCell;
using Galroza.Services.ForceCell.LoadCell.Connecting;

namespace Galroza.Services.ForceCell.Intervention
{
    public static class IntervenableExtensions
    {
        /// <summary>
        /// With failures [TimeoutException, DataSourceDoesNotExistException], includeTimeouts false
        /// skips the timeout and returns true. With true, the timeout becomes the main failure and
        /// the result is false.
        /// </summary>
        public static bool DidNotExist<TDeviceCommunication>(this IIntervenable<TDeviceCommunication> intervenable, bool includeTimeouts = false) where TDeviceCommunication : IReaderIdentifier
        {
            return MainFailure(intervenable, includeTimeouts)?.FailureReason is DataSourceDoesNotExistException;
        }

        private static HardwareFindResult<TDeviceCommunication> MainFailure<TDeviceCommunication>(this IIntervenable<TDeviceCommunication> intervenable, bool includeTimeouts) where TDeviceCommunication : IReaderIdentifier
        {
            return intervenable.ConnectionFailures.FirstOrDefault(f => IsMainFailure(f, includeTimeouts));
        }

        /// <summary>
        /// Matches only while the device's Status is ConnectionError and its main failure is an
        /// UnauthorizedAccessException.
        /// </summary>
        public static bool WasElectricalInterference<TDeviceCommunication>(this IIntervenable<TDeviceCommunication> intervenable, bool includeTimeouts = false) where TDeviceCommunication : IReaderIdentifier
        {
            var mainFailureReason = intervenable.MainFailure(includeTimeouts);
            if (intervenable.IsInErrorState())
            {
                return (mainFailureReason?.FailureReason is System.UnauthorizedAccessException);
            }
            return false;
            
        }

        private static bool IsInErrorState<TDeviceCommunication>(this IIntervenable<TDeviceCommunication> intervenable) where TDeviceCommunication : IReaderIdentifier
        {
            return intervenable.Status == ConnectivityStatus.ConnectionError;
        }

        public static bool IsConnected<TDeviceCommunication>(this IIntervenable<TDeviceCommunication> intervenable) where TDeviceCommunication : IReaderIdentifier
        {
            return intervenable.Status == ConnectivityStatus.Connected || intervenable.Status == ConnectivityStatus.ConnectedButWarning;
        }

        public static bool CouldNotRead<TDeviceCommunication>(this IIntervenable<TDeviceCommunication> intervenable) where TDeviceCommunication : IReaderIdentifier
        {
            // True only for an InitializationException whose Type is NoDataRead; other
            // initialization errors do not count.
            return (intervenable.MainFailure(false)?.FailureReason is InitializationException f && f.Type == InitializationErrorType.NoDataRead);
        }

        /// <summary>
        /// Always includes timeouts, since otherwise a TimeoutException could never be the main
        /// failure.
        /// </summary>
        public static bool TimedOut<TDeviceCommunication>(this IIntervenable<TDeviceCommunication> intervenable) where TDeviceCommunication : IReaderIdentifier
        {
            return (intervenable.MainFailure(true)?.FailureReason is System.TimeoutException);
        }

        /// <summary>
        /// Also requires a non-empty RememberedSource, so a device with no remembered port never
        /// matches.
        /// </summary>
        public static bool RememberedSourceDoesNotExist<TDeviceCommunication>(this IIntervenable<TDeviceCommunication> intervenable, bool includeTimeouts) where TDeviceCommunication : IReaderIdentifier
        {
            return (intervenable.DidNotExist(includeTimeouts) && !string.IsNullOrEmpty(intervenable.RememberedSource));
        }

        public static bool WasSocketFailure<TDeviceCommunication>(this IIntervenable<TDeviceCommunication> intervenable) where TDeviceCommunication : IReaderIdentifier
        {
            return (intervenable.MainFailure(false)?.FailureReason is System.Net.Sockets.SocketException);
        }

        /// <summary>
        /// A connected device gets only the "OK" header. Otherwise a "Connection Failures:" heading
        /// follows, and each main failure adds a newline plus its message or type name. For "Force"
        /// with [SocketException], the text ends "Force Connection Failures:\n\nSocketException".
        /// With no main failures, only the heading is appended.
        /// </summary>
        public static string ListFailures<TDeviceCommunication>(this IIntervenable<TDeviceCommunication> intervenable, string nameOfDevice, bool includeTimeouts) where TDeviceCommunication : IReaderIdentifier
        {
            var output = nameOfDevice + " Connection Status: " + (intervenable.IsConnected() ? "OK" : "Error") + "\n\n";
            if (!intervenable.IsConnected())
            {
                output += intervenable.ConnectionFailures.Where(f => IsMainFailure(f, includeTimeouts)).Aggregate(nameOfDevice + " Connection Failures:\n", (currentString, currentFailureFindResult) =>
                {
                    var newString = currentString + "\n";
                    if (ShowExceptionMessage(currentFailureFindResult))
                    {
                        newString += currentFailureFindResult.FailureReason.Message;
                    }
                    else
                    {
                        // Without a FailureReason, the result's Status is shown instead.
                        newString += currentFailureFindResult.FailureReason?.GetType().Name ?? currentFailureFindResult.Status.ToString();
                    }

                    return newString;
                });
            }
            return output;
        }

        /// <summary>
        /// Equivalent to: not an InUseByOtherHardwarePieceException, and either timeouts are
        /// included or the reason is not a TimeoutException. A null FailureReason passes.
        /// </summary>
        private static bool IsMainFailure<TDeviceCommunication>(HardwareFindResult<TDeviceCommunication> f, bool includeTimeouts) where TDeviceCommunication : IReaderIdentifier
        {
            return !(f.FailureReason is InUseByOtherHardwarePieceException) &&
                   ((!includeTimeouts && !(f.FailureReason is System.TimeoutException)) || includeTimeouts);
        }

        /// <summary>
        /// True only when the device has recorded no failures and the data source lists no
        /// identifiers.
        /// </summary>
        public static bool HasNoSources<TDeviceCommunication>(this IIntervenable<TDeviceCommunication> intervenable, DataSource.DataSourceState sources) where TDeviceCommunication : IReaderIdentifier
        {
            return !intervenable.ConnectionFailures.Any() && !sources.SourceIdentifiers.Any();
        }

        /// <summary>
        /// Messages are shown for an exact System.Exception (not its subclasses), and for
        /// ShouldNeverHappenException, InitializationException or InvalidOperationException
        /// including subclasses. Other types show only their type name.
        /// </summary>
        internal static bool ShowExceptionMessage<TDeviceCommunication>(HardwareFindResult<TDeviceCommunication> currentFailureFindResult) where TDeviceCommunication : IReaderIdentifier
        {
            return currentFailureFindResult.FailureReason != null && (currentFailureFindResult.FailureReason.GetType() == typeof(System.Exception) ||
                   currentFailureFindResult.FailureReason is Galroza.Util.Exceptions.ShouldNeverHappenException ||
                   currentFailureFindResult.FailureReason is InitializationException ||
                   currentFailureFindResult.FailureReason is System.InvalidOperationException);
        }

    }
}
