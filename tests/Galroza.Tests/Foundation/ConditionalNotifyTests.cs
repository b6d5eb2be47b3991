/*
 * Tests RaiseConditionally, an extension called on an event's handler delegate that raises an
 * exception notification only while the options object passed with it still allows it. The first
 * test shows that each options instance keeps its own count, and that the factory building the
 * event args is skipped once the limit is reached. The second shows that options without a limit
 * raise every time. Both tests subscribe to a private event of the test class and raise it through
 * that delegate.
 */
using System;
using System.Collections.Generic;
using Galroza.Util.Extensions;
using Galroza.Util.NotifyException;
using Xunit;

namespace Galroza.Tests.Foundation
{
    public class ConditionalNotifyTests
    {
        /// <summary>
        /// Null until a test subscribes. xUnit makes a fresh class instance for each test, so
        /// handlers added in one test never fire in another.
        /// </summary>
        private event EventHandler<NotifyExceptionEventArgs> OnException;

        [Fact]
        public void ARepeatingFaultIsNotifiedOnlyUpToItsLimitAndEachLimitCountsOnItsOwn()
        {
            var received = new List<string>();
            var argsBuilt = 0;
            OnException += (sender, args) => received.Add(args.Subject);
            var syncErrors = new ConditionallyNotifyOptions(2);
            var timeouts = new ConditionallyNotifyOptions(1);

            for (var i = 1; i <= 4; i++)
            {
                // The lambda captures a copy of the loop variable, so each subject records the
                // attempt number of its own iteration.
                var attempt = i;
                OnException.RaiseConditionally(this, () =>
                {
                    argsBuilt++;
                    return new NotifyExceptionEventArgs($"sync failed {attempt}", new Exception());
                }, syncErrors);
            }

            OnException.RaiseConditionally(this, () => new NotifyExceptionEventArgs("read timed out", new Exception()), timeouts);
            OnException.RaiseConditionally(this, () => new NotifyExceptionEventArgs("read timed out again", new Exception()), timeouts);

            // The timeouts options, limited to 1, still pass their first raise after syncErrors
            // has used up its own limit of 2. This shows that counts are kept per options
            // instance.
            Assert.Equal(new[] { "sync failed 1", "sync failed 2", "read timed out" }, received);
            // Four raises but only two factory calls: the factory runs only for raises within the
            // limit, so no args are built for refused ones.
            Assert.Equal(2, argsBuilt);
        }

        [Fact]
        public void OptionsWithoutALimitAlertEveryTimeWhenAskedTo()
        {
            var received = 0;
            OnException += (sender, args) => received++;
            // The parameterless constructor sets no limit, and all three raises below are expected
            // to reach the handler.
            var rollbacks = new ConditionallyNotifyOptions { AttemptAlert = true, ShowConsoleStackTrace = true };

            for (var i = 0; i < 3; i++)
            {
                OnException.RaiseConditionally(this, () => new NotifyExceptionEventArgs("rolled back", new InvalidOperationException("db")), rollbacks);
            }

            Assert.Equal(3, received);
        }
    }
}
