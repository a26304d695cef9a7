using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using ValheimEndgame;
using Xunit;

namespace Tests
{
    public class EndgameConfigurationTests : Started, IDisposable
    {
        /// <summary>
        /// RPC name of the catalog sync, used both to pick the server's outbox call and to deliver
        /// it on the client.
        /// </summary>
        private const string Sync = "JotunnRPC_EncounterConfiguration";
        private static readonly string Folder = Path.Combine(Paths.ConfigPath, "ValheimEndgame");
        private static readonly string[] Files = { "rooms.yaml", "rewards.yaml", "encounters.yaml", "creatures.yaml", "offerings.yaml" };

        private static ConfigEntry<bool> UseCustomConfiguration
        {
            get
            {
                // Looked up on each use, so it reads the entry bound in the current plugin config;
                // if none is bound, entry comes back null.
                Plugin.Instance.Config.TryGetEntry("Configuration", "UseCustomConfiguration", out ConfigEntry<bool> entry);
                return entry;
            }
        }

        void IDisposable.Dispose()
        {
            // Resetting to embedded mode and deleting the written files means the next test starts
            // from the embedded catalog.
            UseCustomConfiguration.Value = false;
            foreach (string file in Files) File.Delete(Path.Combine(Folder, file));
            // The explicit interface method can't be called by its simple name, so this call
            // resolves to a Dispose on Started rather than recursing.
            Dispose();
        }

        /// <summary>Starts a new world and returns what the plugins logged meanwhile.</summary>
        private static string StartWorld(bool server = true)
        {
            TextWriter output = System.Console.Out;
            var log = new StringWriter();
            System.Console.SetOut(log);
            // The finally block restores the previous writer even if the start throws, so later
            // tests print normally.
            try
            {
                StandInWorld.Start(server: server);
                StandInWorld.Frames();
            }
            finally { System.Console.SetOut(output); }
            return log.ToString();
        }

        [Fact]
        public void TheServerLoadsTheEmbeddedCatalogAtWorldStart()
        {
            string log = StartWorld();
            EncounterCatalog catalog = Plugin.Instance.Catalog;
            Assert.Contains($"Loaded embedded server configuration with {catalog.Events.Count} endgame encounter(s).", log);
            Assert.True(catalog.Events.Count > 0);
            // Tier 1 and tier 15 are checked together as the lowest and highest tablet tiers the
            // tests use.
            Assert.True(catalog.CanResolve(1) && catalog.CanResolve(15) && catalog.CanResolveUber("VE_UberEikthyr"));
            Assert.Contains(catalog.Offerings.Events, e => e.Id == "boss_eikthyr" && e.Enabled);
            // Embedded mode reads from inside the plugin and writes none of the five files.
            Assert.DoesNotContain(Files, file => File.Exists(Path.Combine(Folder, file)));
        }

        [Fact]
        public void ACustomFolderIsWrittenOutAndReadAtWorldStart()
        {
            UseCustomConfiguration.Value = true;
            string log = StartWorld();
            Assert.All(Files, file => Assert.True(File.Exists(Path.Combine(Folder, file))));
            Assert.Contains($"Loaded custom server configuration with {Plugin.Instance.Catalog.Events.Count} endgame encounter(s).", log);

            // An escort wave of 100 is allowed, and its Uber encounter still resolves.
            string creatures = Path.Combine(Folder, "creatures.yaml");
            // Relies on the written file holding this exact escort text of 4 Seekers.
            File.WriteAllText(creatures, File.ReadAllText(creatures).Replace("{ prefab: Seeker, amount: 4 }", "{ prefab: Seeker, amount: 100 }"));
            StartWorld();
            // The resolved Uber's MaxAlive follows the amount just written, 100.
            Assert.Equal(100, Plugin.Instance.Catalog.ResolveUber("VE_UberEikthyr").MaxAlive);
        }

        [Fact]
        public void AFileTheValidationRejectsDisablesEncounters()
        {
            UseCustomConfiguration.Value = true;
            Directory.CreateDirectory(Folder);
            string rooms = Path.Combine(Folder, "rooms.yaml");
            // An empty enabledRooms list fails validation, so the catalog stays null.
            File.WriteAllText(rooms, "enabledRooms: []\nthemes: {}\nbossRooms: {}\n");
            string log = StartWorld();
            Assert.Null(Plugin.Instance.Catalog);
            Assert.Contains("Server endgame configuration rejected; encounters disabled: Invalid configuration in " + rooms
                + ": At least one unique room ID must be enabled in rooms.yaml.", log);
        }

        [Fact]
        public void AJoiningClientTakesTheCatalogFromTheServerOnly()
        {
            // The package is captured while this world is still the server, before the restart as
            // a client.
            ZNetPeer client = ZNet.instance.Connect(7L, "client", "Client");
            ZPackage sent = client.Outbox.Single(call => call.Key == Sync).Value;

            StartWorld(server: false);
            ZNet.instance.Connect(1L, "server", "Server");
            EncounterCatalog before = Plugin.Instance.Catalog;
            // Peer 9 is not the connected server, so its package leaves the catalog untouched.
            ZRoutedRpc.instance.Receive(9L, Sync, new ZPackage(sent.GetArray()));
            StandInWorld.Frames();
            Assert.Same(before, Plugin.Instance.Catalog);

            // From peer 1 the same bytes build a new catalog with equal event IDs and themes.
            ZRoutedRpc.instance.Receive(1L, Sync, new ZPackage(sent.GetArray()));
            StandInWorld.Frames();
            EncounterCatalog received = Plugin.Instance.Catalog;
            Assert.NotSame(before, received);
            Assert.Equal(before.Events.Select(e => e.Id), received.Events.Select(e => e.Id));
            Assert.Equal(before.Rooms.Themes, received.Rooms.Themes);
            Assert.True(received.CanResolve(15) && received.CanResolveUber("VE_UberEikthyr"));
        }
    }
}
