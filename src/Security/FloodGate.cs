/*
 * Throttles repeated operations per client address of the current web request, keeping one record
 * per address with a failure count and an expiry. Each Assert first drops expired records, then
 * creates a record or updates the existing one, and throws the caller-built exception once the
 * count reaches the limit. A record lives only while calls keep arriving before its expiry, so a
 * long enough pause resets the count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace TorviVia.Security
{
    public class FloodGate
    {
        public FloodGate(TimeSpan minimumDelayBetweenOperations, int maximumAttemps, TimeSpan lockoutDuration, Func<string, Exception> onError)
        {
            this._operators = new Dictionary<string, Attempt>();
            this._throw = onError;
            this._minimumDelayBetweenOperations = minimumDelayBetweenOperations;
            this._lockoutDuration = lockoutDuration;
            this._maximumAttempts = maximumAttemps;
        }

        /// <summary>
        /// Uses the minimum delay as the lockout duration too.
        /// </summary>
        public FloodGate(TimeSpan minimumDelayBetweenOperations, int maximumAttemps, Func<string, Exception> onError)
            : this(minimumDelayBetweenOperations, maximumAttemps, minimumDelayBetweenOperations, onError)
        {
        }

        public void Assert()
        {
            this.Assert(true);
        }

        public void Assert(bool countAsFail)
        {
            // Outside a web request nothing is checked or recorded.
            if (HttpContext.Current != null)
            {
                // One gate serves concurrent requests, so its table is read and written under a lock.
                lock (this._operators)
                {
                    this.Cleanup();
                    string userHostAddress = HttpContext.Current.Request.UserHostAddress;
                    if (this._operators.ContainsKey(userHostAddress))
                    {
                        Attempt attempt = this._operators[userHostAddress];
                        if (countAsFail)
                        {
                            attempt.Counter++;
                        }
                        // The limit is checked only for an existing record, so with a limit of 3
                        // and every call failing, calls one and two pass and call three throws; a
                        // limit of 1 throws on the second call. Each further call while locked out
                        // counts again and pushes the lockout forward.
                        if (attempt.Counter >= this._maximumAttempts)
                        {
                            attempt.Expires = DateTime.Now + this._lockoutDuration;
                            throw this._throw(userHostAddress);
                        }
                        attempt.Expires = DateTime.Now + this._minimumDelayBetweenOperations;
                        return;
                    }
                    this._operators[userHostAddress] = new Attempt
                    {
                        Counter = countAsFail ? 1 : 0,
                        Expires = DateTime.Now + this._minimumDelayBetweenOperations
                    };
                }
            }
        }

        private void Cleanup()
        {
            List<KeyValuePair<string, Attempt>> list =
                (
                    from p in this._operators
                    where DateTime.Now > p.Value.Expires
                    select p
                ).ToList();
            foreach (KeyValuePair<string, Attempt> current in list)
            {
                this._operators.Remove(current.Key);
            }
        }

        private class Attempt
        {
            public DateTime Expires;

            public int Counter;
        }

        /// <summary>
        /// Keyed by the client host address; a key disappears when Cleanup finds its expiry has
        /// passed.
        /// </summary>
        private Dictionary<string, Attempt> _operators;

        private Func<string, Exception> _throw;

        private TimeSpan _minimumDelayBetweenOperations;

        private TimeSpan _lockoutDuration;

        private int _maximumAttempts;
    }

    public class FloodingException : Exception
    {
        public FloodingException(string message)
            : base(message)
        {
            
        }
    }
}
