/*
 * Exercises Store's XML round trip, replacement of an existing file, the default on a missing
 * file, refusal of a DTD and the rules of Add. xUnit builds a new instance for each test, so each
 * test gets its own unique temp folder, which Dispose deletes with all its contents.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using TeldeRa.SlmDisplay;
using Xunit;

namespace SLM.Tests
{
    public class StoreTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "slm-store-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        /// <summary>
        /// Every field differs from its default, so a round trip that dropped one would fail; only
        /// Id and R vary between calls.
        /// </summary>
        private static Result Trade(string id, double r = 1)
        {
            return new Result { Id = id, Entry = 100.25, Exit = 101.5, Net = -12.5, R = r };
        }

        [Fact]
        public void SaveIntoANewFolderThenLoadGivesItBack()
        {
            string path = Path.Combine(folder, "prefs", "display.xml");
            var store = new Store { Links = false, Review = true, Details = true, HasViewPreferences = true };
            store.Add(Trade("run:1", 1.5));
            // A NaN R checks that a non-number survives being written as text and read back.
            store.Add(Trade("run:2", double.NaN));
            store.Save(path);

            Store loaded = Store.Load(path);
            Assert.False(loaded.Links);
            Assert.True(loaded.Review);
            Assert.True(loaded.Details);
            Assert.True(loaded.HasViewPreferences);
            Assert.Equal(new[] { "run:1", "run:2" }, loaded.Results.Select(r => r.Id));
            Result first = loaded.Results[0];
            Assert.Equal(100.25, first.Entry);
            Assert.Equal(101.5, first.Exit);
            Assert.Equal(-12.5, first.Net);
            Assert.Equal(1.5, first.R);
            Assert.True(double.IsNaN(loaded.Results[1].R));
            // Only the target file may remain in the folder, so a save that leaves a temporary or
            // helper file behind fails.
            Assert.Equal(new[] { path }, Directory.GetFiles(Path.GetDirectoryName(path)));
        }

        [Fact]
        public void SecondSaveReplacesTheFile()
        {
            string path = Path.Combine(folder, "display.xml");
            new Store { Review = true }.Save(path);
            new Store { Review = false, Details = true }.Save(path);

            Store loaded = Store.Load(path);
            Assert.False(loaded.Review);
            Assert.True(loaded.Details);
            Assert.Equal(new[] { path }, Directory.GetFiles(folder));
        }

        [Fact]
        public void LoadOfAMissingFileGivesANewStore()
        {
            Store loaded = Store.Load(Path.Combine(folder, "none.xml"));
            Assert.True(loaded.Links);
            Assert.False(loaded.HasViewPreferences);
            // A missing file yields a default Store: Links on, no view preferences and no results.
            Assert.Empty(loaded.Results);
        }

        [Fact]
        public void LoadRefusesADtd()
        {
            string path = Path.Combine(folder, "display.xml");
            Directory.CreateDirectory(folder);
            File.WriteAllText(path, "<?xml version=\"1.0\"?><!DOCTYPE Store [<!ENTITY x \"y\">]><Store><Links>false</Links></Store>");
            // An inline DTD must make Load throw InvalidOperationException wrapping an
            // XmlException, instead of expanding the entity.
            var refused = Assert.Throws<InvalidOperationException>(() => Store.Load(path));
            Assert.IsType<XmlException>(refused.InnerException);
        }

        [Fact]
        public void AddIgnoresAStoredIdAndKeepsTheNewest500()
        {
            var store = new Store();
            store.Add(Trade("a", 1));
            store.Add(Trade("a", 2));
            Assert.Single(store.Results);
            // The second Add with an existing Id is dropped, so the first R of 1 stays.
            Assert.Equal(1, store.Results[0].R);

            for (int i = 0; i < 600; i++)
                store.Add(Trade("t" + i));
            Assert.Equal(500, store.Results.Count);
            // The 601 entries ("a" plus t0 to t599) exceed the cap of 500, so the oldest 101, "a"
            // and t0 to t99, go and t100 to t599 remain in order.
            Assert.Equal(Enumerable.Range(100, 500).Select(i => "t" + i), store.Results.Select(r => r.Id));
        }
    }
}
