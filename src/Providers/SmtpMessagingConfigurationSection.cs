/*
 * Binds a configuration section holding a template root, a forced-recipient value and a collection
 * of message entries. The collection is generic: it creates elements of the given type and keys
 * them by their ToString result.
 */
using System;
using System.Configuration;

namespace TorviVia.Providers {
    public class SmtpMessagingConfigurationSection : ConfigurationSection {
        //Create the messages collection property 
        [ConfigurationProperty("messages")]
        public ConfigurationElementCollection<SmtpMessageConfigurationEntry> Messages {
            get {
                // The as cast yields null rather than throwing if the stored value is not of this
                // collection type.
                return this["messages"] as ConfigurationElementCollection<SmtpMessageConfigurationEntry>; 
            }
        }

        [ConfigurationProperty("templateRoot")]
        public string TemplateRoot {
            get {
                return this["templateRoot"] as string;
            }
        }

        [ConfigurationProperty("forceRecipient")]
        public string ForceRecipient {
            get {
                return this["forceRecipient"] as string;
            }
        }
    }

    [ConfigurationCollection(typeof(ConfigurationElement))]
    public class ConfigurationElementCollection<T> : ConfigurationElementCollection
         where T : ConfigurationElement, new() {

        protected override ConfigurationElement CreateNewElement() {
            return new T();
        }

        protected override Object GetElementKey(ConfigurationElement element) {
            T config = (T)element;
            // The element's ToString text serves as its key, and the object indexer below looks
            // elements up by it.
            return config.ToString();
        }


        public T this[int idx] {
            get {
                return (T)BaseGet(idx);
            }
        }


        public T this[Object key] {
            get {
                return (T)BaseGet(key);
            }
        }
    }
}
