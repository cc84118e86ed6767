/*
 * Declares types under the namespaces and member names that the optional-mod bridges look for: a
 * gib check, a sentry registry, report presenters at protocols 1 and 2, and a HUD settings host
 * with a dropdown row. It then checks that each bridge stays silent and unbound when its mod is
 * absent and binds through these contracts when present. The report writer link gets closures for
 * the loaded state, the presenter type and a warning sink.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using MelvoDex.UITheme;
using Xunit;

namespace ZENRIRIXCompany.Experience.BloodFX
{
    public static class BloodFXGibApi
    {
        /// <summary>
        /// Only slot 2 is gibbed, which is what the bound delegate's true and false checks rely on.
        /// </summary>
        public static bool IsBodyGibbed(int playerSlot) => playerSlot == 2;
    }
}

namespace MelvoDex.Weapons
{
    public static class PortalSentryRegistry
    {
        /// <summary>
        /// The test sets this to the spawned turret's network id, and IsSentry matches that id
        /// exactly.
        /// </summary>
        public static ulong Sentry;
        public static bool IsSentry(ulong networkObjectId) => networkObjectId == Sentry;
    }
}

namespace MelvoDex.Tests
{
    public static class FakeReportPresenter
    {
        public const int ProtocolVersion = 1;
        /// <summary>
        /// Flipping this decides between ContractedPending and Upgrades, and whether the link keeps
        /// waiting.
        /// </summary>
        public static bool Pending;
        public static bool IsReportWritePending() => Pending;
        public static bool IsReportApplied() => false;
    }

    public static class FakeReportPresenterV2
    {
        /// <summary>
        /// Protocol 2 is newer than the supported 1, so the link warns but still treats the writer
        /// as Contracted.
        /// </summary>
        public const int ProtocolVersion = 2;
    }

    public class FakeHudControl { }

    public class FakeHudDropdown : FakeHudControl
    {
        public readonly Func<int> Read;
        public readonly Action<int> Commit;
        public FakeHudDropdown(string id, string label, string description, IReadOnlyList<string> options, int defaultIndex,
            Func<int> read, Action<int> commit, Action<int> preview) { Read = read; Commit = commit; }
    }

    public class FakeHudHost
    {
        public readonly List<FakeHudControl> Rows = new List<FakeHudControl>();
        public bool Register(string section, FakeHudControl row) { Rows.Add(row); return true; }
    }

    public static class FakeCapabilityRegistry
    {
        public static FakeHudHost Host;
        /// <summary>
        /// Returns the HUD host only for the bridge's own capability id, and null for any other id
        /// or type.
        /// </summary>
        public static T Get<T>(string capabilityId) where T : class => capabilityId == OptionalHudSettingsBridge.CapabilityId ? Host as T : null;
    }

    public class OptionalBridgesTests
    {
        [Fact]
        public void AbsentModsLeaveTheBridgesQuietAndUnbound()
        {
            Host.Load();
            var warnings = new List<string>();
            // BepInEx orders Fatal, Error and Warning below the other levels, so <= Warning
            // collects exactly those.
            void Listen(ManualLogSource source, LogLevel level, object data) { if (level <= LogLevel.Warning) warnings.Add(data.ToString()); }
            ManualLogSource.Listeners += Listen;
            try
            {
                Assert.False(OptionalHudSettingsBridge.IsRegistered);
                Assert.False(OptionalBloodFxBridge.IsBodyGibbed(2));
                Assert.Null(OptionalBloodFxBridge.BindIsBodyGibbed(typeof(object).Assembly));
                Assert.False(OptionalHudSettingsBridge.TryRegister());
                Assert.Empty(warnings);
            }
            finally { ManualLogSource.Listeners -= Listen; }
        }

        [Fact]
        public void PresentModsAreFoundThroughTheirContracts()
        {
            Host.Load();
            Func<int, bool> gibbed = OptionalBloodFxBridge.BindIsBodyGibbed(typeof(OptionalBridgesTests).Assembly);
            Assert.True(gibbed(2));
            Assert.False(gibbed(1));

            OptionalHudSettingsBridge.ResetForTests();
            // Maps each type name the bridge asks for to the classes above. Any other name gives
            // null, as if the type were absent.
            OptionalHudSettingsBridge.TypeResolver = name =>
                name.StartsWith("ZENRIRIXCore.Modules.ModuleCapabilityRegistry") ? typeof(FakeCapabilityRegistry)
                : name.Contains("IHudSettingsHost") ? typeof(FakeHudHost)
                : name.Contains("HudSettingsControl") ? typeof(FakeHudControl)
                : name.Contains("HudSettingsDropdown") ? typeof(FakeHudDropdown) : null;
            FakeCapabilityRegistry.Host = new FakeHudHost();
            int saved = 0;
            try
            {
                OptionalHudSettingsBridge.Install(() => saved, index => saved = index, null);
                Assert.True(OptionalHudSettingsBridge.IsRegistered);
                // Install must register exactly one dropdown whose commit writes the local saved
                // value and whose read returns it.
                var row = Assert.IsType<FakeHudDropdown>(Assert.Single(FakeCapabilityRegistry.Host.Rows));
                row.Commit(2);
                Assert.Equal(2, row.Read());
            }
            finally { OptionalHudSettingsBridge.ResetForTests(); }
        }

        [Fact]
        public void OnlyASpawnedTurretThePortalRegistryNamesIsASentry()
        {
            Host.Load();
            var body = new UnityEngine.GameObject("Turret");
            Unity.Netcode.NetworkObject network = body.AddComponent<Unity.Netcode.NetworkObject>();
            Turret turret = body.AddComponent<Turret>();
            try
            {
                // The turret counts as a sentry only once it has spawned and only while the
                // registry holds its exact id.
                Assert.False(PortalSentryBridge.IsSentry(turret));
                network.Spawn();
                Weapons.PortalSentryRegistry.Sentry = turret.NetworkObjectId;
                Assert.True(PortalSentryBridge.IsSentry(turret));
                Weapons.PortalSentryRegistry.Sentry = turret.NetworkObjectId + 1;
                Assert.False(PortalSentryBridge.IsSentry(turret));
            }
            finally { UnityEngine.Object.Destroy(body); }
        }

        [Fact]
        public void TheReportWriterLinkWaitsOnlyForAWriterItCanAsk()
        {
            var warnings = new List<string>();
            // Each link reports the given loaded flag and presenter type, names the mod Company,
            // and adds warnings to the list.
            CompanyReportWriterLink Link(bool loaded, Type presenter) => new CompanyReportWriterLink(() => loaded, () => presenter, () => "Company", warnings.Add, _ => { });
            int frames = 2;
            // With the mod not loaded, waiting stops at once and rows go to Upgrades.
            Assert.False(Link(false, null).KeepWaiting(ref frames));
            Assert.Equal(CompanyReportWriterLink.RowWriter.Upgrades, Link(false, null).DecideRowWriter(true));

            CompanyReportWriterLink bound = Link(true, typeof(FakeReportPresenter));
            FakeReportPresenter.Pending = true;
            Assert.Equal(CompanyReportWriterLink.RowWriter.ContractedPending, bound.DecideRowWriter(true));
            Assert.Equal(CompanyReportWriterLink.RowWriter.Upgrades, bound.DecideRowWriter(false));
            // A pending write keeps the link waiting. Once it clears, waiting stops even with
            // frames left.
            Assert.True(bound.KeepWaiting(ref frames));
            FakeReportPresenter.Pending = false;
            Assert.False(bound.KeepWaiting(ref frames));
            Assert.Equal(CompanyReportWriterLink.RowWriter.Upgrades, bound.DecideRowWriter(true));
            Assert.Empty(warnings);

            CompanyReportWriterLink newer = Link(true, typeof(FakeReportPresenterV2));
            // One frame buys a single true before KeepWaiting gives up.
            frames = 1;
            Assert.True(newer.KeepWaiting(ref frames));
            Assert.False(newer.KeepWaiting(ref frames));
            Assert.Equal(CompanyReportWriterLink.RowWriter.Contracted, newer.DecideRowWriter(true));
            Assert.Contains(warnings, w => w.Contains("protocol is 2, MelvoDex supports 1"));
        }
    }
}
