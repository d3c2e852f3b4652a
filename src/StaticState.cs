/*
 * Process-wide store of objects under fresh Guid keys, each with an expiry time. Store adds an
 * entry and makes sure a collector timer is running. The collector fires two seconds later,
 * removes and disposes expired entries, and restarts itself until the store is empty. It then
 * drops the timer, so the next Store creates a new one. Access to the dictionary and to the timer
 * field goes through one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Threading;

namespace TorviVia {
    public static class StaticState {
        /// <summary>
        /// Entries stay here after they expire until the collector removes them, so readers check
        /// Expires themselves.
        /// </summary>
        private static IDictionary<Guid, StateEntry> storage = new Dictionary<Guid, StateEntry>();
        private static object __collectionLock = new object();

        class StateEntry {
            public object Data { get; set; }

            public DateTime Expires { get; set; }
        }

        public static T Retrieve<T>(Guid key) {
            lock (__collectionLock) {
                if (storage.ContainsKey(key)) {
                    StateEntry entry = storage[key];


                    // An expired entry reads as default(T) even before the collector removes it; a
                    // stored value of another type throws InvalidCastException on the cast.
                    if (DateTime.Now <= entry.Expires) {
                        return (T)entry.Data;
                    }
                }

                return default(T);
            }
        }

        public static Guid Store<T>(T item, TimeSpan expires) {
            var id = Guid.NewGuid();

            lock (__collectionLock) {
                // Expiry is an absolute local time: stored at 10:00:00 for 30 seconds, the item is
                // readable until 10:00:30 and is collected on the first tick after that.
                storage.Add(id, new StateEntry { Data = item, Expires = DateTime.Now + expires });
            }

            UpdateCollector();

            return id;
        }

        /// <summary>
        /// Unknown keys are ignored, and unlike the collector this does not dispose the removed
        /// data.
        /// </summary>
        public static void Forget(Guid key) {
            lock (__collectionLock) {
                if (storage.ContainsKey(key)) {
                    storage.Remove(key);
                }
            }
        }

        public static T GetAndForget<T>(Guid key) {
            lock (__collectionLock) {
                if (storage.ContainsKey(key)) {
                    StateEntry entry = storage[key];

                    if (DateTime.Now <= entry.Expires) {
                        T result = (T)entry.Data;

                        // Removing under the same lock means only one caller can take the value.
                        storage.Remove(key);

                        return result;
                    }
                }

                return default(T);
            }
        }

        private static System.Timers.Timer collectorTimer;
        public static void UpdateCollector() {
            // Under the lock that the handler clears the field with, so only one timer is made.
            lock (__collectionLock) {
                if (collectorTimer == null) {
                    collectorTimer = new System.Timers.Timer();
                    collectorTimer.AutoReset = false;
                    collectorTimer.Interval = TimeSpan.FromSeconds(2).TotalMilliseconds;
                    collectorTimer.Elapsed += new ElapsedEventHandler(collectorTimer_Elapsed);
                    collectorTimer.Start();
                }
            }
        }

        static void collectorTimer_Elapsed(object sender, ElapsedEventArgs e) {
            lock (__collectionLock) {
                var expired = storage.Where(p => DateTime.Now > p.Value.Expires).ToList();

                foreach (var item in expired) {
                    
                    storage.Remove(item.Key);
                    if (item.Value.Data is IDisposable) {
                        ((IDisposable)item.Value.Data).Dispose();
                    }
                }

                if (storage.Count == 0) {
                    if (collectorTimer != null) {
                        collectorTimer.Stop();
                        collectorTimer = null;
                    }
                } else {
                    collectorTimer.Start();
                }
            }
        }
    }
}
