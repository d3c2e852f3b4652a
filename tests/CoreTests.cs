/*
 * Unit tests of the core helpers, each independent of the others, mostly without a database or
 * request. They cover date-range arithmetic against DateTime, in-place shuffling, the timed
 * StaticState store, exception text and data helpers, XML merging with placeholders, and the SMTP
 * messaging section read from the test configuration. Noon is a fixed anchor, so the range checks
 * have exact expectations. The StaticState test relies on real waits: it sleeps past a 100 ms
 * lifetime, then polls for disposal.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using TorviVia.Diagnostics;
using TorviVia.Providers;
using TorviVia.Xml;
using Xunit;

namespace TorviVia.Tests
{
    public class CoreTests
    {
        private static readonly DateTime Noon = new DateTime(2026, 12, 14, 12, 0, 0);

        [Fact]
        public void DateRangeRefusesNonPositiveDurationAndCompares()
        {
            // A range needs a positive length, so equal start and end, or a zero duration, both
            // throw.
            Assert.Throws<ArgumentException>(() => new DateRange(Noon, Noon));
            Assert.Throws<ArgumentException>(() => new DateRange(Noon, TimeSpan.Zero));

            var range = new DateRange(Noon, TimeSpan.FromHours(2));
            Assert.Equal(TimeSpan.FromHours(2), range.Duration);
            // A time is greater than the range only past End, and less than it only before Start.
            // At noon + 2h it is >= (equal to End); at noon + 1h, inside the range, it is neither
            // > nor <.
            Assert.True(Noon.AddHours(3) > range);
            Assert.True(Noon.AddHours(2) >= range);
            Assert.False(Noon.AddHours(1) > range);
            Assert.True(Noon.AddHours(-1) < range);
            Assert.True(Noon <= range);
            Assert.False(Noon.AddHours(1) < range);
        }

        [Fact]
        public void DateRangeOverlapsContainsAndClips()
        {
            var range = new DateRange(Noon, Noon.AddHours(2));
            var later = new DateRange(Noon.AddHours(1), Noon.AddHours(5));
            var apart = new DateRange(Noon.AddHours(3), Noon.AddHours(4));

            Assert.True(range.Overlaps(later));
            // Disjoint ranges do not overlap, whichever side the call is made from.
            Assert.False(range.Overlaps(apart));
            Assert.False(apart.Overlaps(range));
            // IsInRange includes the End boundary.
            Assert.True(range.IsInRange(Noon.AddHours(2)));
            Assert.False(range.IsInRange(Noon.AddSeconds(-1)));
            // Clip gives the intersection, 1h to 2h after noon; with no overlap it returns null.
            var clipped = range.Clip(later);
            Assert.Equal(Noon.AddHours(1), clipped.Start);
            Assert.Equal(Noon.AddHours(2), clipped.End);
            Assert.Null(range.Clip(apart));
        }

        [Fact]
        public void ShuffleReordersTheSameListInPlace()
        {
            // With fifty items, an unchanged order after shuffling is vanishingly unlikely, so the
            // not-equal check is effectively deterministic.
            var list = new ArrayList(Enumerable.Range(0, 50).ToArray());

            var result = list.Shuffle();

            // Shuffle returns the same instance and keeps every element.
            Assert.Same(list, result);
            Assert.Equal(Enumerable.Range(0, 50), list.Cast<int>().OrderBy(p => p));
            Assert.NotEqual(Enumerable.Range(0, 50), list.Cast<int>());
        }

        /// <summary>
        /// Records disposal so the test can see an expired IDisposable being disposed.
        /// </summary>
        private class Resource : IDisposable
        {
            public bool Disposed;

            public void Dispose()
            {
                Disposed = true;
            }
        }

        [Fact]
        public void StaticStateStoresForgetsExpiresAndCollects()
        {
            var key = StaticState.Store("value", TimeSpan.FromMinutes(1));
            Assert.Equal("value", StaticState.Retrieve<string>(key));
            // GetAndForget returns the value once and removes it, so the second call gets null.
            Assert.Equal("value", StaticState.GetAndForget<string>(key));
            Assert.Null(StaticState.GetAndForget<string>(key));

            key = StaticState.Store("forgotten", TimeSpan.FromMinutes(1));
            StaticState.Forget(key);
            Assert.Null(StaticState.Retrieve<string>(key));

            var resource = new Resource();
            // After a 100 ms lifetime and a 200 ms sleep the value is gone. Disposal may come
            // later, so the loop waits up to 50 × 100 ms.
            key = StaticState.Store(resource, TimeSpan.FromMilliseconds(100));
            Thread.Sleep(200);
            Assert.Null(StaticState.Retrieve<Resource>(key));
            for (int i = 0; i < 50 && !resource.Disposed; i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(resource.Disposed);
        }

        [Fact]
        public void ExceptionTextStartsWithInnerExceptionAndListsData()
        {
            var error = new InvalidOperationException("outer", new ArgumentException("inner"));
            error.Data["order"] = 7;
            error.Data["empty"] = null;

            // The innermost exception comes first, each bracketed and followed by the separator.
            // Data entries are indented four spaces as key = value, and a null value prints as
            // empty.
            string text = error.ToString("|");

            Assert.StartsWith("[System.ArgumentException: inner]|", text);
            Assert.Contains("[System.InvalidOperationException: outer]|", text);
            Assert.Contains("    order = 7|", text);
            Assert.Contains("    empty = |", text);
        }

        private class Order
        {
            public int Id { get; set; }
        }

        [Fact]
        public void AddDataKeysWithCallerAndMemberName()
        {
            var error = new Exception();
            var order = new Order { Id = 42 };

            // Keys join the calling class, the method and the member or given name, and values are
            // stored as strings, so 42 becomes "42".
            error.AddData(() => order.Id);
            error.AddData("customer", "Ann");
            string note = null;
            error.AddData(() => note);
            error.AddData("none", null);

            Assert.Equal("42", error.Data["TorviVia.Tests.CoreTests.AddDataKeysWithCallerAndMemberName.Id"]);
            Assert.Equal("Ann", error.Data["TorviVia.Tests.CoreTests.AddDataKeysWithCallerAndMemberName.customer"]);
            // Null values are still added: four calls give four entries.
            Assert.Equal(4, error.Data.Count);
        }

        /// <summary>
        /// Parses both strings, merges the second document into the first and returns the first.
        /// Each override is split on '=' into a placeholder name and value.
        /// </summary>
        private static XmlDocument Merge(string source, string transform, params string[] overrides)
        {
            var document = new XmlDocument();
            document.LoadXml(source);
            var transformation = new XmlDocument();
            transformation.LoadXml(transform);
            new XmlMerger(document.DocumentElement).ApplyMerge(transformation.DocumentElement,
                overrides.ToDictionary(p => p.Split('=')[0], p => p.Split('=')[1]));
            return document;
        }

        [Fact]
        public void XmlMergerMatchesByNameKeyOrElementAndReplacesPlaceholders()
        {
            // Items match by name, add elements by key and other elements by element name. Matched
            // attributes are overwritten while others such as keep stay. Unmatched elements (y,
            // extra) are appended, and {{n}} and {{m}} take the override values.
            var merged = Merge(
                "<c><item name='a' v='1' keep='k' /><item name='b' v='2' /><add key='x' v='3' /><title>old</title></c>",
                "<c><item name='b' v='{{n}}-{{m}}' /><add key='x' v='4' /><add key='y' v='5' /><title>new</title><extra /></c>",
                "n=9", "m=8");

            Assert.Equal("1", merged.SelectSingleNode("/c/item[@name='a']/@v").Value);
            Assert.Equal("k", merged.SelectSingleNode("/c/item[@name='a']/@keep").Value);
            Assert.Equal("9-8", merged.SelectSingleNode("/c/item[@name='b']/@v").Value);
            Assert.Equal("4", merged.SelectSingleNode("/c/add[@key='x']/@v").Value);
            Assert.Equal("5", merged.SelectSingleNode("/c/add[@key='y']/@v").Value);
            Assert.Equal("new", merged.SelectSingleNode("/c/title").InnerText);
            Assert.Equal("extra", merged.DocumentElement.LastChild.Name);
        }

        [Fact]
        public void XmlMergerRefusesTextIntoMixedContent()
        {
            // Setting text on an element that already mixes text and child elements throws.
            Assert.Throws<Exception>(() => Merge("<c><p>a<b /></p></c>", "<c><p>text</p></c>"));
        }

        [Fact]
        public void SmtpMessagingSectionReadsEntriesAndDefaults()
        {
            var section = (SmtpMessagingConfigurationSection)ConfigurationManager.GetSection("torviVia/smtpMessaging");

            Assert.Equal("~/templates", section.TemplateRoot);
            Assert.Equal("test@example.org", section.ForceRecipient);
            var welcome = section.Messages["welcome"];
            Assert.Equal("shop@example.org", welcome.From);
            Assert.True(welcome.AsHtml);
            // Messages are indexed by name or by position, and an unknown name yields null.
            var reminder = section.Messages[1];
            Assert.Equal("reminder", reminder.Name);
            Assert.Equal("[FROM]", reminder.From);
            Assert.Equal("[TO]", reminder.To);
            Assert.False(reminder.AsHtml);
            Assert.Null(section.Messages["missing"]);
        }
    }
}
