/*
 * Typed helpers over view state that store values by key and read them back with a fallback.
 */
using System.Web.UI;

namespace TorviVia.Web.Controls {
    public static class StateBagExtensions {
        public static void SaveValue<T>(this StateBag viewState, string key, T value) {
            viewState[key] = value;
        }

        public static T GetValue<T>(this StateBag viewState, string key) {
            return GetValue<T>(viewState, key, default(T));
        }

        public static T GetValue<T>(this StateBag viewState, string key, T defaultValue) {
            // A missing key, a stored null or a value of another type all yield defaultValue
            // rather than throwing.
            if (viewState[key] is T) {
                return (T)viewState[key];
            }

            return defaultValue;
        }
    }
}
