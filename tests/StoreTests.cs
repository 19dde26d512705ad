/*
 * Tests for Store persistence in a temporary folder. xUnit creates a new class instance for each
 * test, so every test gets its own Guid-named folder, which Dispose removes. Data written through
 * one Store must come back intact from a second Store opened on the same folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace Allarel.Tests
{
    public class StoreTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), "allarel-store-" + Guid.NewGuid().ToString("N"));
        public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

        [Fact]
        public void SavedStateComesBackProtected()
        {
            var store = new Store(folder);
            store.Data["account"] = new Dictionary<string, object> { { "token", "secret-session-token" }, { "user", new Dictionary<string, object> { { "id", 7 }, { "username", "amy" } } } };
            store.Data["pending"] = new Dictionary<string, object> { { "private_key", "pending-key" } };
            store.Data["routing_mode"] = "global";
            store.Save();
            // The raw file bytes must not contain the token as plain UTF-8 text, and saving must
            // leave exactly one file behind.
            Assert.DoesNotContain("secret-session-token", Encoding.UTF8.GetString(File.ReadAllBytes(store.FileName)));
            Assert.Equal(new[] { store.FileName }, Directory.GetFiles(folder));
            var reopened = new Store(folder);
            Assert.Equal("secret-session-token", Json.Text(reopened.Account, "token"));
            Assert.Equal(7, Json.Int(Json.Map(reopened.Account, "user"), "id"));
            Assert.Equal("pending-key", Json.Text(Json.Map(reopened.Data, "pending"), "private_key"));
            Assert.Equal("global", Json.Text(reopened.Data, "routing_mode"));
        }

        [Fact]
        public void SaveProfileKeepsOneProfileForEachAccountAndNode()
        {
            var store = new Store(folder);
            store.Data["pending"] = new Dictionary<string, object> { { "private_key", "pending-key" } };
            store.SaveProfile(new Dictionary<string, object> { { "account_id", 7 }, { "node_id", 1 }, { "token", "first" } });
            store.SaveProfile(new Dictionary<string, object> { { "account_id", 7 }, { "node_id", 2 }, { "token", "other node" } });
            // Saving account 7 and node 1 again replaces the first profile. The reopened list
            // shows the replacement after node 2's profile, not in the old place.
            store.SaveProfile(new Dictionary<string, object> { { "account_id", 7 }, { "node_id", 1 }, { "token", "retry" } });
            var profiles = new Store(folder).Profiles;
            Assert.Equal(new[] { "other node", "retry" }, profiles.ConvertAll(p => Json.Text(p, "token")));
            // SaveProfile also removes the pending entry held in Data.
            Assert.Null(Json.Map(store.Data, "pending"));
        }
    }
}
