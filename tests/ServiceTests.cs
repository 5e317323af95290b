/*
 * Builds a throwaway copy of the shipped folder layout under temp, then drives the service in two
 * ways: as a real process under mono-service that is stopped with SIGTERM, and in-process by
 * calling the protected OnStart and OnStop through reflection. Both tests drop an app.asar into
 * appHotUpdate and expect it copied over resources/app.asar and the folder removed. A third test
 * only inspects the installer type. Each test uses its own root folder, and deletes it only after
 * every assert has passed.
 */
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Xunit;

namespace ShareMessageService.Tests
{
    public class ServiceTests
    {
        // <temp>/resources/service/ShareMessageService.exe, the layout the service is shipped in
        private static string MakeLayout(out string resources)
        {
            // The "N" Guid gives each run its own folder, so repeated or parallel runs never share
            // files.
            string root = Path.Combine(Path.GetTempPath(), "sms-" + Guid.NewGuid().ToString("N"));
            resources = Path.Combine(root, "resources");
            string exe = Path.Combine(resources, "service", "ShareMessageService.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(exe));
            File.Copy(typeof(Service1).Assembly.Location, exe);
            // The "old" marker lets the tests tell whether an update was applied.
            File.WriteAllText(Path.Combine(resources, "app.asar"), "old");
            return root;
        }

        private static void DropUpdate(string resources)
        {
            Directory.CreateDirectory(Path.Combine(resources, "appHotUpdate"));
            File.WriteAllText(Path.Combine(resources, "appHotUpdate", "app.asar"), "new");
        }

        private static bool WaitFor(Func<bool> done, int seconds)
        {
            // Polls every 100 ms for up to seconds*10 tries, so 10 gives about 10 s. The final
            // done() call decides the result, so a condition that turns true during the last sleep
            // still passes.
            for (int i = 0; i < seconds * 10 && !done(); i++) Thread.Sleep(100);
            return done();
        }

        [Fact]
        public void StartsUnderMonoServiceAppliesDroppedUpdateAndStopsOnSigterm()
        {
            string root = MakeLayout(out string resources);
            string lockFile = Path.Combine(root, "lock");
            // --no-daemon keeps mono-service in the foreground, so host.WaitForExit follows the
            // service. The -l: lock file is later read for the pid to signal.
            var start = new ProcessStartInfo("mono-service",
                "--no-daemon -l:" + lockFile + " " + Path.Combine(resources, "service", "ShareMessageService.exe"))
            { UseShellExecute = false };
            // Sends event log entries to files under root/eventlog, so they can be read after the
            // process exits.
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(root, "eventlog");
            using (Process host = Process.Start(start))
            {
                Assert.True(WaitFor(() => File.Exists(lockFile) && File.ReadAllText(lockFile).Trim() != "", 10));
                // This is a grace period. Checking "old" afterwards shows that nothing replaces
                // app.asar while no update folder exists.
                Thread.Sleep(2000);
                Assert.Equal("old", File.ReadAllText(Path.Combine(resources, "app.asar")));

                DropUpdate(resources);
                // Removal of the folder is the sign that the update was applied.
                Assert.True(WaitFor(() => !Directory.Exists(Path.Combine(resources, "appHotUpdate")), 15));
                Assert.Equal("new", File.ReadAllText(Path.Combine(resources, "app.asar")));

                Process.Start("kill", "-TERM " + File.ReadAllText(lockFile).Trim()).WaitForExit();
                bool stopped = host.WaitForExit(20000);
                // The host is killed before the assert, so a hung host is not left running when
                // the test fails.
                if (!stopped) host.Kill();
                Assert.True(stopped);
            }
            // Joins every log file in the Application folder into one string for the Contains
            // checks.
            string log = string.Concat(Directory.GetFiles(Path.Combine(root, "eventlog", "Application"))
                .Select(f => File.ReadAllText(f, Encoding.UTF8)));
            Assert.Contains("资源路径: " + resources, log);
            Assert.Contains("已更新文件: ", log);
            Assert.Contains("已删除更新目录: ", log);
            Assert.Contains("服务已停止", log);
            Directory.Delete(root, true);
        }

        [Fact]
        public void UpdateWaitsForNewFileAndWhileAppAsarIsLockedAndAppliesAfterRelease()
        {
            string root = MakeLayout(out string resources);
            string updateDir = Path.Combine(resources, "appHotUpdate");
            Directory.CreateDirectory(updateDir);
            // The copy in the layout, so that its resources folder is <temp>/resources.
            var service = (ServiceBase)Assembly.LoadFile(Path.Combine(resources, "service", "ShareMessageService.exe"))
                .CreateInstance("ShareMessageService.Service1");
            // These methods are protected on ServiceBase, so reflection lets the test run them
            // without a service control manager.
            MethodInfo onStart = typeof(ServiceBase).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo onStop = typeof(ServiceBase).GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic);
            string asar = Path.Combine(resources, "app.asar");
            // Checks run at about 0, 10, 20 and 30 s: the folder without its file, the file still being written,
            // app.asar locked, then all released.
            onStart.Invoke(service, new object[] { new string[0] });
            Thread.Sleep(3000);
            Assert.Equal("old", File.ReadAllText(asar));
            // File.Create opens without sharing, so the new file stays unreadable to the service
            // until the using block disposes it.
            using (var writing = new StreamWriter(File.Create(Path.Combine(updateDir, "app.asar"))))
            {
                writing.Write("new");
                writing.Flush();
                Thread.Sleep(10000);
                Assert.Equal("old", File.ReadAllText(asar));
            }
            // FileShare.Read lets readers in but blocks writes and deletes, so the update cannot
            // replace app.asar yet.
            using (File.Open(asar, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Thread.Sleep(10000);
                Assert.True(Directory.Exists(updateDir));
            }
            Assert.Equal("old", File.ReadAllText(asar));
            Assert.True(WaitFor(() => !Directory.Exists(updateDir), 15));
            Assert.Equal("new", File.ReadAllText(asar));
            // OnStop runs on a background thread, so a hang fails the 20 s Join instead of
            // blocking the test run.
            var stop = new Thread(() => onStop.Invoke(service, null)) { IsBackground = true };
            stop.Start();
            Assert.True(stop.Join(20000));
            Directory.Delete(root, true);
        }

        [Fact]
        public void InstallerRegistersAlveVexAsAutomaticLocalSystemService()
        {
            // Finds the installer by RunInstaller(true), not by name. Single throws if no type, or
            // more than one, has the attribute.
            Type installerType = typeof(Service1).Assembly.GetTypes().Single(t =>
                t.GetCustomAttribute<System.ComponentModel.RunInstallerAttribute>()?.RunInstaller == true);
            var installer = (Installer)Activator.CreateInstance(installerType);
            ServiceInstaller service = installer.Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal("alveVex", service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
            Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
        }
    }
}
