/*
 * Drives the installer's MainViewModel through install and uninstall runs hosted by a
 * BundleEngine, then checks the tab it ends on, its progress text and the engine's exit code. Each
 * test first sets the engine's package sets, container or cache, then calls CreateEngine to write
 * the bundle data and Start to host the application and finish detection. InstallCommand is
 * executed twice to pass the terms and licence tabs. The click that starts the apply then goes
 * through Apply, which blocks until ApplyComplete. ExitCommand last hands the run's result to the
 * engine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using BurnEngine;
using InstallerUI;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace NORRARO.Tests
{
    public class InstallerTests
    {
        // The tab indexes of MainViewModel.Tabs.
        private const int Tos = 0, Eula = 1, Directory = 2, Progress = 3, InstallSuccess = 4, Error = 5, Canceled = 6, UninstallSuccess = 7;

        /// <summary>
        /// Three packages of 8 MiB, 4 MiB and 4 MiB make the 12MB total the progress assertions
        /// expect; only vc_redist is marked compressed.
        /// </summary>
        private const string Data =
            "<BootstrapperApplicationData xmlns='http://schemas.microsoft.com/wix/2010/BootstrapperApplicationData'>" +
            "<WixPackageProperties Package='CoreInstaller.msi' DownloadSize='8388608' Compressed='no' />" +
            "<WixPackageProperties Package='VRClientInstaller.msi' DownloadSize='4194304' Compressed='no' />" +
            "<WixPackageProperties Package='vc_redist' DownloadSize='4194304' Compressed='yes' />" +
            "</BootstrapperApplicationData>";

        /// <summary>
        /// GetUninitializedObject skips the WPF constructor, so fields it would set stay at their
        /// defaults.
        /// </summary>
        private static MainViewModel Start(BundleEngine engine, out BootstrapperApplication application)
        {
            // The class Burn creates; its constructor names WPF's Application, so it is not run.
            application = (BootstrapperApplication) FormatterServices.GetUninitializedObject(typeof(InstallerUI.InstallerUI));
            engine.Host(application);
            // The model is built before Detect, so it sees the detection results; the tab it opens
            // on depends on what the engine reports as installed.
            var model = new MainViewModel(application);
            var detected = new ManualResetEventSlim();
            // Subscribed before Detect so a completion raised during the call is not missed; the
            // wait fails the test after 5 seconds.
            application.DetectComplete += (s, e) => detected.Set();
            application.Engine.Detect();
            Assert.True(detected.Wait(5000));
            return model;
        }

        private static BundleEngine CreateEngine()
        {
            // Burn lays the bundle's data file beside the application's assembly.
            var path = Path.Combine(Path.GetDirectoryName(typeof(MainViewModel).Assembly.Location), "BootstrapperApplicationData.xml");
            // Rewritten on every call, so each test reads the same data from the shared assembly
            // folder.
            File.WriteAllText(path, Data);
            return new BundleEngine(path);
        }

        /// <summary>
        /// The handler is attached before the click runs, so a completion raised synchronously
        /// still sets the event; the wait fails the test after 10 seconds.
        /// </summary>
        private static void Apply(BootstrapperApplication application, Action click)
        {
            var applied = new ManualResetEventSlim();
            application.ApplyComplete += (s, e) => applied.Set();
            click();
            Assert.True(applied.Wait(10000));
        }

        [Fact]
        public void InstallWalksTheTabsAndReportsWeightedProgress()
        {
            var engine = CreateEngine();
            BootstrapperApplication application;
            var model = Start(engine, out application);
            Assert.Equal(Tos, model.CurrentTab);
            Assert.Equal("Accept", model.InstallButtonText);
            Assert.True(model.CanInstall && model.ContentVisible);
            // With nothing installed, the default directory comes from the engine's
            // ProgramFilesFolder variable.
            Assert.Equal(application.Engine.StringVariables["ProgramFilesFolder"], model.InstallDir);

            model.InstallCommand.Execute(null);
            Assert.Equal(Eula, model.CurrentTab);
            model.InstallCommand.Execute(null);
            Assert.Equal(Directory, model.CurrentTab);
            Assert.Equal("Install", model.InstallButtonText);

            var seen = new List<string>();
            // Each entry pairs the percentage and download text read as a callback fires, so the
            // index order follows the order of the callbacks.
            application.CacheAcquireProgress += (s, e) => seen.Add(model.ProgressPercentage + " " + model.DownloadAmount);
            application.ExecuteProgress += (s, e) => seen.Add(model.ProgressPercentage + " " + model.DownloadAmount);
            model.InstallDir = @"D:\Games";
            Apply(application, () => model.InstallCommand.Execute(null));

            // Cache is 80% of each started package at the overall cache percentage, execute 20%.
            Assert.Equal("9% 2MB / 12MB", seen[0]);
            Assert.Equal("40% 8MB / 12MB", seen[3]);
            Assert.Equal("44% 9MB / 12MB", seen[4]);
            // Once all 12MB are acquired the cache share tops out at 80%, and execute progress
            // carries it to 100% by the final callback.
            Assert.Equal("80% 12MB / 12MB", seen[11]);
            Assert.Equal("100% 12MB / 12MB", seen[seen.Count - 1]);

            Assert.Equal(InstallSuccess, model.CurrentTab);
            // The directory typed into the model reaches the engine as InstallFolder.
            Assert.Equal(@"D:\Games", application.Engine.StringVariables["InstallFolder"]);
            Assert.True(model.CanExit && !model.CanCancel);
            model.ExitCommand.Execute(null);
            Assert.Equal(0, engine.ExitCode);
        }

        /// <summary>
        /// Cancelling ends on the Canceled tab with 1602, while a failed execute or download ends
        /// on the Error tab with 1626.
        /// </summary>
        [Theory]
        [InlineData("cancel", Canceled, 1602)]
        [InlineData("execute", Error, 1626)]
        [InlineData("download", Error, 1626)]
        public void UnfinishedApplyShowsItsTabAndExitsWithItsCode(string stop, int tab, int exitCode)
        {
            var engine = CreateEngine();
            BootstrapperApplication application;
            var model = Start(engine, out application);
            if (stop == "cancel")
            {
                // The cancel fires while the second package is acquired, after CoreInstaller.msi
                // has been reported.
                application.CacheAcquireProgress += (s, e) =>
                {
                    if (e.PackageOrContainerId == "VRClientInstaller.msi")
                    {
                        model.CancelCommand.Execute(null);
                    }
                };
            }
            else if (stop == "execute")
            {
                engine.FailingPackages.Add("VRClientInstaller.msi");
            }
            else
            {
                // The same package is placed in FailingDownloads here, and in FailingPackages in
                // the execute case.
                engine.FailingDownloads.Add("VRClientInstaller.msi");
            }

            model.InstallCommand.Execute(null);
            model.InstallCommand.Execute(null);
            // The first two clicks pass the terms and licence tabs, and the third starts the
            // apply.
            Apply(application, () => model.InstallCommand.Execute(null));

            Assert.Equal(tab, model.CurrentTab);
            Assert.True(model.CanExit && !model.CanCancel);
            model.ExitCommand.Execute(null);
            Assert.Equal(exitCode, engine.ExitCode);
        }

        [Fact]
        public void InstalledCoreOffersUninstall()
        {
            var engine = CreateEngine();
            // With all three packages installed, detection opens on the Directory tab with
            // uninstall offered and the content hidden.
            engine.InstalledPackages.UnionWith(new[] { "CoreInstaller.msi", "VRClientInstaller.msi", "vc_redist" });
            BootstrapperApplication application;
            var model = Start(engine, out application);
            Assert.Equal(Directory, model.CurrentTab);
            Assert.True(model.CanUninstall && !model.CanInstall && !model.ContentVisible);

            Apply(application, () => model.UninstallCommand.Execute(null));

            Assert.Equal(UninstallSuccess, model.CurrentTab);
            Assert.Equal("100%", model.ProgressPercentage);
            // The progress text keeps reading "Uninstalling" even after the run reaches 100%.
            Assert.Equal("Uninstalling", model.ProgressInfo);
            model.ExitCommand.Execute(null);
            Assert.Equal(0, engine.ExitCode);
        }

        [Fact]
        public void FailedUninstallShowsTheErrorTab()
        {
            var engine = CreateEngine();
            engine.InstalledPackages.UnionWith(new[] { "CoreInstaller.msi", "VRClientInstaller.msi", "vc_redist" });
            // A failure of the core package during uninstall ends on the Error tab with exit code
            // 1626.
            engine.FailingPackages.Add("CoreInstaller.msi");
            BootstrapperApplication application;
            var model = Start(engine, out application);

            Apply(application, () => model.UninstallCommand.Execute(null));

            Assert.Equal(Error, model.CurrentTab);
            model.ExitCommand.Execute(null);
            Assert.Equal(1626, engine.ExitCode);
        }

        // Compressed packages acquired under their container's id, and a package already in the
        // cache that executes without being cached.
        [Theory]
        [InlineData("WixAttachedContainer", null)]
        [InlineData(null, "vc_redist")]
        public void InstallCompletesWhenAPackageIsNotCachedUnderItsOwnId(string container, string cachedPackage)
        {
            var engine = CreateEngine();
            // A non-null container makes packages report acquisition under that id rather than
            // their own.
            engine.Container = container;
            if (cachedPackage != null) engine.CachedPackages.Add(cachedPackage);
            BootstrapperApplication application;
            var model = Start(engine, out application);
            model.InstallCommand.Execute(null);
            model.InstallCommand.Execute(null);
            Apply(application, () => model.InstallCommand.Execute(null));

            Assert.Equal(InstallSuccess, model.CurrentTab);
            Assert.Equal("100%", model.ProgressPercentage);
        }
    }
}
