/*
 * Tests Retry.UntilTrue and Retry.UntilNoException with three tries and a 1 ms pause between them,
 * plus a cancelled token. Each lambda counts its calls, so the assertions show how many attempts a
 * helper made before returning.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Galroza.Util;
using Xunit;

namespace Galroza.Tests.Foundation
{
    public class RetryTests
    {
        /// <summary>
        /// An expression-bodied property, so every access builds a new options object and no test
        /// shares one.
        /// </summary>
        private static RetryOptions ThreeQuickTries => new RetryOptions { NumTries = 3, RetryInterval = TimeSpan.FromMilliseconds(1) };

        [Fact]
        public async Task UntilTrue_TriesAgainUntilTheAttemptSucceeds()
        {
            var calls = 0;

            // ++calls == 3 is false on calls 1 and 2 and true on call 3, the last allowed try.
            var result = await Retry.UntilTrue(() => Task.FromResult(++calls == 3), ThreeQuickTries);

            Assert.True(result);
            Assert.Equal(3, calls);
        }

        [Fact]
        public async Task UntilTrue_GivesUpAfterItsTriesAndCountsAnExceptionAsAFailedTry()
        {
            var calls = 0;

            var result = await Retry.UntilTrue(() =>
            {
                calls++;
                // The throw expression throws synchronously from the delegate rather than
                // returning a faulted task. The test expects that to count as one failed try,
                // followed by two more tries that return false.
                return calls == 1 ? throw new InvalidOperationException("port busy") : Task.FromResult(false);
            }, ThreeQuickTries);

            Assert.False(result);
            Assert.Equal(3, calls);
        }

        [Fact]
        public async Task UntilNoException_ReturnsTheFirstResultThatCameBackOrDefaultWhenEveryTryThrew()
        {
            var calls = 0;
            // The first call throws and the second returns "written", so only two of the three
            // tries are used.
            var written = await Retry.UntilNoException(() => ++calls < 2 ? throw new System.IO.IOException("file locked") : "written", ThreeQuickTries);
            Assert.Equal("written", written);
            Assert.Equal(2, calls);

            calls = 0;
            var saved = await Retry.UntilNoException<bool>(() => { calls++; throw new System.IO.IOException("file locked"); }, ThreeQuickTries);
            // When all three tries throw, the result is default(bool), which is false.
            Assert.False(saved);
            Assert.Equal(3, calls);
        }

        [Fact]
        public async Task ACancelledTokenStopsTheTries()
        {
            using var cancellation = new CancellationTokenSource();
            var calls = 0;

            var result = await Retry.UntilNoException<bool>(() =>
            {
                calls++;
                // The token is cancelled inside the first try. With a 30 s interval, any further
                // try would be slow, and the test expects false after that single call.
                cancellation.Cancel();
                throw new System.IO.IOException("mailer not there");
            }, new RetryOptions { NumTries = 5, RetryInterval = TimeSpan.FromSeconds(30) }, cancellation.Token);

            Assert.False(result);
            Assert.Equal(1, calls);
        }
    }
}
