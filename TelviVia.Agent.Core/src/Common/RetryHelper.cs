/*
 * Runs an asynchronous operation up to a set number of attempts with a pause between tries, and
 * gathers the failures into one AggregateException when no attempt succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace TelviVia.Agent.Core.Common
{
    public static class RetryHelper
    {
        public static async Task<T> DoAsync<T>(Func<Task<T>> action, TimeSpan retryInterval, int maxAttemptCount = 3)
        {
            var exceptions = new List<Exception>();

            for (int attempted = 0; attempted < maxAttemptCount; attempted++)
            {
                try
                {
                    // Only attempts after the first wait, so three attempts wait two intervals in
                    // total.
                    if (attempted > 0)
                    {
                        await Task.Delay(retryInterval);
                    }

                    return await action();
                }
                catch (InvalidDataException)
                {
                    // InvalidDataException stops retrying at once and propagates unchanged.
                    throw;
                }
                catch (Exception ex)
                {
                    exceptions.Add(ex);
                }
            }

            // Reached after every attempt failed; a maxAttemptCount of zero or less skips the loop
            // and throws an empty aggregate.
            throw new AggregateException(exceptions);
        }
    }
}
